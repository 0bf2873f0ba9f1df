// Plain stand-in for the MT5 client library mtapi (namespace mtapi.mt5), which no package registry serves: its
// broker protocol is closed and a broker's trade server is not rebuilt. It holds only the members
// src/MetaTraderVenue.cs uses. No broker server is reachable, so Connect fails as the library does then and the
// venue runs its login-error path; everything that needs a connection throws.
namespace mtapi.mt5;

public sealed class ConnectException(string message) : Exception(message)
{
    internal static ConnectException NotConnected() => new("Not connected to a trade server.");
}

public sealed class MT5API
{
    private readonly string _server;

    public MT5API(ulong login, string password, string host, int port) => _server = host + ":" + port;

    public int ConnectTimeout { get; set; }

    public bool Connected => false;

    public void Connect() => throw new ConnectException("No broker server is reachable at " + _server + ".");

    public void Disconnect() { }

#pragma warning disable CS0067 // Without a connection no quote arrives.
    public event EventHandler<Quote>? OnQuote;
#pragma warning restore CS0067

    public int ServerTimeZoneInMinutes => throw ConnectException.NotConnected();

    public string AccountCurrency => throw ConnectException.NotConnected();

    public double AccountEquity => throw ConnectException.NotConnected();

    public bool IsInvestor => throw ConnectException.NotConnected();

    public SymbolTable Symbols { get; } = new();

    public void Subscribe(string symbol) => throw ConnectException.NotConnected();

    public Order[] GetOpenedOrders(OrderSort sort, bool ascending) => throw ConnectException.NotConnected();

    public Order OrderSend(string symbol, double lots, double price, OrderType type, double stoploss,
        double takeprofit, ulong deviation, string comment) => throw ConnectException.NotConnected();

    public Order OrderClose(long ticket, string symbol, double price, double lots, OrderType type, ulong deviation) =>
        throw ConnectException.NotConnected();
}

public sealed class SymbolTable
{
    public string[] Names => throw ConnectException.NotConnected();

    public SymbolInfo GetInfo(string symbol) => throw ConnectException.NotConnected();

    public SymbolGroup GetGroup(string symbol) => throw ConnectException.NotConnected();
}

public sealed record Quote(string Symbol, double Bid, double Ask, DateTime Time);

public sealed record SymbolInfo(string Currency, string ProfitCurrency, double ContractSize);

public sealed record SymbolGroup(ExecutionType TradeType, FillingFlags FillPolicy, TradeMode TradeMode,
    double LotsStep, double MinLots, double MaxLots);

public sealed record Order(long Ticket, OrderType OrderType, string Symbol, double Lots, double OpenPrice,
    double Profit, double Swap, double Commission, double Fee, DealInternal? DealInternalIn,
    DealInternal[] PartialFillDeals, DealInternal? DealInternalOut, DealInternal[] PartialCloseDeals);

public sealed record DealInternal(long OrderTicket, long TicketNumber, double Lots, double OpenPrice,
    double Commission, double Fee, double Profit, long OpenTimeMs);

public enum OrderType { Buy, Sell }

public enum OrderSort { OpenTime }

public enum ExecutionType { Market, Exchange }

[Flags]
public enum FillingFlags { Fok = 1 }

public enum TradeMode { Disabled, Full }

// Plain stand-in for the MT4 client library TradingAPI (namespace TradingAPI.MT4Server), which no package
// registry serves: its broker protocol is closed and a broker's trade server is not rebuilt. It holds only the
// members src/MetaTraderVenue.cs uses. No broker server is reachable, so Connect fails as the library does then
// and the venue runs its login-error path; everything that needs a connection throws.
namespace TradingAPI.MT4Server;

public sealed class ConnectException(string message) : Exception(message)
{
    internal static ConnectException NotConnected() => new("Not connected to a trade server.");
}

public sealed class QuoteClient
{
    private readonly string _server;

    public QuoteClient(int login, string password, string host, int port) => _server = host + ":" + port;

    public int ConnectTimeout { get; set; }

    public bool Connected => false;

    public void Connect() => throw new ConnectException("No broker server is reachable at " + _server + ".");

    public void Disconnect() { }

#pragma warning disable CS0067 // Without a connection no quote arrives.
    public event EventHandler<Quote>? OnQuote;
#pragma warning restore CS0067

    public int ServerTimeZone => throw ConnectException.NotConnected();

    public Account Account => throw ConnectException.NotConnected();

    public double AccountEquity => throw ConnectException.NotConnected();

    public bool IsInvestor => throw ConnectException.NotConnected();

    public string[] Symbols => throw ConnectException.NotConnected();

    public void Subscribe(string symbol) => throw ConnectException.NotConnected();

    public SymbolInfo GetSymbolInfo(string symbol) => throw ConnectException.NotConnected();

    public SymbolGroupParams GetSymbolGroupParams(string symbol) => throw ConnectException.NotConnected();

    public Order[] GetOpenedOrders() => throw ConnectException.NotConnected();
}

public sealed class OrderClient
{
    public OrderClient(QuoteClient client) { }

    public Order OrderSend(string symbol, Op op, double lots, double price, int slippage, double stoploss,
        double takeprofit, string comment) => throw ConnectException.NotConnected();

    public Order OrderClose(string symbol, int ticket, double lots, double price, int slippage) =>
        throw ConnectException.NotConnected();
}

public sealed record Quote(string Symbol, double Bid, double Ask, DateTime Time);

public sealed record Account(string currency);

public sealed record SymbolInfo(string Currency, ProfitMode ProfitMode, TradeMode TradeMode, double ContractSize);

public sealed record SymbolGroupParams(double LotStep, double MinLot, double MaxLot);

public sealed record Order(int Ticket, Op Type, string Symbol, double Lots, double OpenPrice, double ClosePrice,
    double Profit, double Swap, double Commission, DateTime OpenTime, DateTime CloseTime);

public enum Op { Buy, Sell }

public enum ProfitMode { CFD }

public enum TradeMode { Disabled, Full }

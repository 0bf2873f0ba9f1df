/*
 * Connects to an MT4 or MT5 broker account through two client libraries and exposes its quotes,
 * contract rules, positions, equity and market orders in the venue's shared types. Every broker
 * call goes through WithBrokerAsync. It takes a one-slot gate, runs the blocking call on a pool
 * thread and reconnects first when the connection is down, clearing cached books and
 * subscriptions. Quotes arrive on the client libraries' callbacks, pass PublishBook's checks and
 * land in a per-symbol cache that readers poll and streams receive through an event. Stop cancels
 * pending work and disposes the connection in the background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mt4Api=TradingAPI.MT4Server;
using Mt5Api=mtapi.mt5;

namespace bianokxnew;

internal sealed class MetaTraderVenue : IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Maps configured asset keys to broker symbols; Contracts and AssetForSymbol read it in both
    /// directions.
    /// </summary>
    private readonly MetaTraderProfile _profile;
    /// <summary>
    /// One-slot gate: only one broker call or connection replacement runs at a time, and Stop waits
    /// on it before disposing.
    /// </summary>
    private readonly SemaphoreSlim _accountGate=new(1);
    /// <summary>
    /// Latest accepted quote per symbol, written by quote callbacks and emptied whenever a new
    /// connection is made.
    /// </summary>
    private readonly ConcurrentDictionary<string,MarketBookSnapshot> _books=new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _lifetime=new();
    /// <summary>
    /// Volatile because StreamAsync's polling loop reads it without holding the gate.
    /// </summary>
    private volatile Broker? _broker;
    /// <summary>
    /// Raised only by PublishBook when a quote replaced the cached one; each StreamAsync call adds
    /// and removes its own handler.
    /// </summary>
    private event Action<string,MarketBookSnapshot>? BookReceived;
    /// <summary>
    /// Symbols already subscribed on the current connection, so each is sent to the broker once; it
    /// is changed only inside gated actions and cleared on reconnect.
    /// </summary>
    private readonly HashSet<string> _subscribed=new(StringComparer.Ordinal);

    public MetaTraderVenue(string exchange,MetaTraderProfile profile)
    {
        Exchange=exchange;
        _profile=profile;
    }

    public string Exchange{get;}
    /// <summary>
    /// Builds a new array on every access, pairing each configured key with its broker symbol.
    /// </summary>
    internal IReadOnlyList<ListedContract> Contracts=>_profile.Contracts
        .Select(item=>new ListedContract(item.Key,item.Value))
        .ToArray();

    internal async Task<IReadOnlyDictionary<string,MarketBookSnapshot>> ReadBooksAsync(
        CancellationToken token)
    {
        // Subscribing only starts the quote flow. The returned copy holds the quotes that have
        // already arrived, so newly subscribed symbols can be absent.
        await WithBrokerAsync(broker=>
        {
            // Configured symbols the broker doesn't list are skipped without error.
            foreach(var symbol in Contracts.Select(item=>item.Symbol))
                if(broker.HasSymbol(symbol)) Subscribe(broker,symbol);
            return true;
        },token);
        // A copy, so callers see a fixed view while callbacks keep updating the cache.
        return new Dictionary<string,MarketBookSnapshot>(_books,StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Connects if needed and keeps only configured contracts whose symbol the broker lists.
    /// </summary>
    internal Task<IReadOnlyList<ListedContract>> ReadListedContractsAsync(
        CancellationToken token)
        => WithBrokerAsync<IReadOnlyList<ListedContract>>(broker=>Contracts.Where(item=>broker.HasSymbol(item.Symbol))
            .ToArray(),token);

    internal async Task<MarketBookSnapshot> ReadReferenceBookAsync(
        string symbol,CancellationToken token)
    {
        await WithBrokerAsync(broker=>
        {
            if(!broker.HasSymbol(symbol))
                throw new InvalidOperationException(Exchange+" 券商账号没有品种 "+symbol+"。");
            Subscribe(broker,symbol);
            return true;
        },token);
        // Waits outside the gate, so other broker calls proceed while the first quote is awaited;
        // fails after about three seconds.
        return await WaitForBookAsync(symbol,token);
    }

    internal async Task StreamAsync(string[] symbols,
        Action<string,MarketBookSnapshot> publish,CancellationToken token)
    {
        // Links Stop's lifetime token so the stream ends when the venue stops.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);
        var requested=new HashSet<string>(symbols,StringComparer.Ordinal);
        // Filters the shared event to this call's symbols and stops publishing as soon as either
        // token is cancelled.
        void publishIfWanted(string symbol,MarketBookSnapshot quote)
        {
            if(requested.Contains(symbol)&&!linked.IsCancellationRequested)
                publish(symbol,quote);
        }
        // Attached before subscribing, so quotes arriving during the subscribe call are not lost.
        BookReceived+=publishIfWanted;
        try
        {
            await WithBrokerAsync(broker=>
            {
                // Requested symbols the broker doesn't list never receive quotes and are not
                // reported.
                foreach(var symbol in requested.Where(broker.HasSymbol))
                    Subscribe(broker,symbol);
                return true;
            },linked.Token);
            // Replays quotes cached before this stream attached, since the event fires only for
            // new ones.
            foreach(var symbol in requested)
                if(_books.TryGetValue(symbol,out var quote))
                    publishIfWanted(symbol,quote);
            // Returns normally once the connection drops or is set to null, and throws on
            // cancellation; restarting is left to the caller.
            while(_broker?.Connected==true)
                await Task.Delay(TimeSpan.FromMilliseconds(500),linked.Token);
        }
        finally
        {
            // Removed in finally so a cancelled or failed stream stops receiving the event.
            BookReceived-=publishIfWanted;
        }
    }

    /// <summary>
    /// Idempotent per connection through _subscribed; it must run under the gate because the set is
    /// not synchronized.
    /// </summary>
    private void Subscribe(Broker broker,string symbol)
    {
        if(_subscribed.Contains(symbol))return;
        broker.Subscribe(symbol);
        _subscribed.Add(symbol);
    }

    /// <summary>
    /// Called from the client libraries' quote threads.
    /// </summary>
    private void PublishBook(string symbol,double bid,double ask,DateTimeOffset time)
    {
        // The negated comparisons also reject NaN prices. The upper bound keeps the decimal
        // conversions in range, and quotes stamped more than two seconds ahead of UTC now are
        // dropped. Example: bid 1.2 with ask 1.1 fails ask>=bid and is ignored.
        if(!(bid>0)||!(ask>=bid)||!(ask<=1_000_000_000_000_000)||time>DateTimeOffset.UtcNow.AddSeconds(2))
            return;
        var quote=new MarketBookSnapshot(new PositionBook((decimal)bid,(decimal)ask),time);
        // AddOrUpdate keeps the stored quote when the new one is older; equal timestamps replace
        // it. Comparing the returned instance with the new one shows whether it was stored, and
        // only then is the event raised.
        if(ReferenceEquals(quote,_books.AddOrUpdate(symbol,quote,
            (_,previous)=>time>=previous.ObservedAt?quote:previous)))
            BookReceived?.Invoke(symbol,quote);
    }

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        // Currency and equity are read in one gated call so they come from the same account state.
        var account=await WithBrokerAsync(broker=>(broker.Currency,broker.Equity),token);
        var conversion=await PerpetualQuoteConversion.ReadAsync(account.Currency,token);
        // Throws rather than converting with an expired rate.
        if(!conversion.IsFresh(DateTimeOffset.UtcNow))
            throw new InvalidOperationException(Exchange+" 账户币种换算汇率已过期。");
        return conversion.ToUsdt(account.Equity);
    }

    /// <summary>
    /// A null symbol returns every open position; lots carry the unit 手 and profit is as Positions
    /// sums it.
    /// </summary>
    internal Task<VenueContractPosition[]> ReadPositionsAsync(
        string? symbol,CancellationToken token)
        => WithBrokerAsync(broker=>broker.Positions()
            .Where(item=>symbol is null||item.Symbol==symbol)
            .Select(item=>new VenueContractPosition(item.Symbol,new VenuePositionDisplay(item.Long,item.Lots,
                "手",item.Price,item.Profit,broker.Currency,null)))
            .ToArray(),token);

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol,CancellationToken token)
    {
        // Rule, subscription and position totals are gathered in one gated call. The tuple holds
        // the rule, long lots, short lots, position count and account currency.
        var snapshot=await WithBrokerAsync(broker=>
        {
            var asset=AssetForSymbol(symbol);
            // Throws when the symbol is missing or fails the broker's currency and lot checks.
            var rule=broker.Rule(symbol,asset);
            Subscribe(broker,symbol);
            var positions=broker.Positions().Where(position=>position.Symbol==symbol)
                .ToArray();
            return (rule,
                positions.Where(p=>p.Long).Sum(p=>p.Lots),
                positions.Where(p=>!p.Long).Sum(p=>p.Lots),
                positions.Length,
                broker.Currency);
        },token);
        // Awaited after the gate is released so other broker calls aren't held up.
        var book=await WaitForBookAsync(symbol,token);
        // Closing is reported as allowed only when the rule permits it and there is at most one
        // position, matching SubmitMarketAsync's single-position close. The quote asset is USD
        // because Rule accepts only USD-priced symbols.
        return new PerpetualTradingSnapshot(snapshot.rule.Quantity,
            book.Book,book.ObservedAt,
            _profile.FeeRate,snapshot.Item2,snapshot.Item3,null,
            snapshot.rule.Open,snapshot.rule.Close&&snapshot.Item4<=1)
        {
            QuoteAsset="USD",SettlementAsset=snapshot.Item5,TakerFeeEstimated=true
        };
    }

    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol,string clientOrderId,bool isBuy,bool reduceOnly,
        decimal orderUnits,decimal referencePrice,CancellationToken token)
    {
        // Start time for the receipt's latency, taken before waiting for the gate.
        var submitted=DateTimeOffset.UtcNow;
        var result=await WithBrokerAsync(broker=>
        {
            var rule=broker.Rule(symbol,AssetForSymbol(symbol));
            // Every check here runs before any order is sent, and each failure raises
            // ClearOrderNotSubmittedException. Reduce orders need close permission and new orders
            // need open permission.
            if(!rule.Quantity.OrderUnits.Accepts(orderUnits)||
                (reduceOnly?!rule.Close:!rule.Open)||referencePrice<=0)
                throw new ClearOrderNotSubmittedException(Exchange+
                    " 品种交易状态、手数限制或参考盘口无效。",null);
            var positions=broker.Positions().Where(item=>item.Symbol==symbol).ToArray();
            if(reduceOnly)
            {
                // A close must match exactly one position on the opposite side with the same lots:
                // selling 2 lots closes only a single 2-lot long.
                if(positions is not [{} target]||target.Long==isBuy||target.Lots!=orderUnits)
                    throw new ClearOrderNotSubmittedException(Exchange+
                        " 券商持仓方向或手数与配对记录不一致。",null);
                // Closes the whole position at the reference price.
                return (broker.Close(target,referencePrice),broker.Currency);
            }
            // Opening is refused while any position on the symbol exists, so each symbol holds at
            // most one position.
            if(positions.Length!=0)
                throw new ClearOrderNotSubmittedException(Exchange+" 当前品种已有持仓。",null);
            return (broker.Open(symbol,isBuy,orderUnits,referencePrice,clientOrderId),broker.Currency);
        },token);
        // Position side is long when buying to open or selling to reduce: isBuy false with
        // reduceOnly true gives 多仓.
        var fills=result.Item1.Select(fill=>new
            TradeFill(fill.Time,Exchange,symbol,isBuy?"买":"卖",isBuy!=reduceOnly?"多仓":"空仓",
                fill.Price,fill.Lots,"手",fill.Commission,result.Currency,fill.Profit,
                fill.OrderId,fill.Id)).ToArray();
        // fills is never empty: MT4 returns one fill and MT5 always includes the last deal. The
        // fill reader returns these confirmed fills without another broker call.
        return new OrderReceipt(Exchange,symbol,isBuy,reduceOnly,orderUnits,"手",
            result.Currency,fills[0].OrderId,referencePrice,submitted,
            DateTimeOffset.UtcNow-submitted,_=>Task.FromResult<IReadOnlyList<TradeFill>>(fills));
    }

    /// <summary>
    /// Reverse lookup from broker symbol to asset key; the first matching pair wins, and a missing
    /// symbol yields a null key that throws.
    /// </summary>
    private string AssetForSymbol(string symbol)=>_profile.Contracts
        .FirstOrDefault(pair=>pair.Value==symbol).Key??
        throw new InvalidOperationException(Exchange+" "+symbol+" 没有配置品种映射。");

    /// <summary>
    /// Polls the cache 30 times at 100 ms, about three seconds, and returns any cached quote
    /// regardless of its age.
    /// </summary>
    private async Task<MarketBookSnapshot> WaitForBookAsync(string symbol,CancellationToken token)
    {
        for(var attempt=0;attempt<30;attempt++)
        {
            if(_books.TryGetValue(symbol,out var book))return book;
            await Task.Delay(100,token);
        }
        throw new InvalidOperationException(Exchange+" "+symbol+" 暂未收到最新买卖报价。");
    }

    /// <summary>
    /// Every broker access goes through here. The action runs on a pool thread while the gate is
    /// held, so it must not call back into this method.
    /// </summary>
    private async Task<T> WithBrokerAsync<T>(Func<Broker,T> action,CancellationToken token)
    {
        // Stop's lifetime token is linked so gate waits and queued work end when the venue stops.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);
        await _accountGate.WaitAsync(linked.Token);
        try
        {
            return await Task.Run(()=>
            {
                linked.Token.ThrowIfCancellationRequested();
                // A dropped or never-made connection is replaced before the action runs.
                if(_broker is not {Connected:true})
                {
                    // Cached quotes and subscriptions belong to the old connection, so both are
                    // discarded; later calls subscribe again.
                    _broker?.Dispose();_broker=null;_books.Clear();_subscribed.Clear();
                    var broker=CreateBroker();
                    try
                    {
                        broker.Connect();
                        // A Connect that returns without connecting is treated as a failure.
                        if(!broker.Connected)throw new InvalidOperationException();
                        _broker=broker;
                    }
                    catch
                    {
                        // Any connect failure disposes the new client and surfaces one login
                        // error; the original exception is not kept.
                        broker.Dispose();
                        throw new InvalidOperationException(Exchange+
                            " 券商登录失败，请核对账号、服务器地址、端口和密码。");
                    }
                }
                // Checked again because connecting can take up to the eight-second client timeout.
                linked.Token.ThrowIfCancellationRequested();
                return action(_broker!);
            },linked.Token);
        }
        finally{_accountGate.Release();}
    }

    internal void Stop()
    {
        // Cancels first so gate waits, book waits and stream loops end.
        _lifetime.Cancel();
        // Disposal waits for the gate in the background, so an in-flight call isn't torn down and
        // Stop returns at once.
        _=Task.Run(async()=>
        {
            await _accountGate.WaitAsync();
            try{_broker?.Dispose();_broker=null;}
            finally{_accountGate.Release();}
        });
    }

    /// <summary>
    /// Only the exact name MT4 selects the MT4 client; any other name uses MT5. Both push quotes
    /// into PublishBook.
    /// </summary>
    private Broker CreateBroker()=>Exchange=="MT4"?new Mt4Broker(_profile,PublishBook):
        new Mt5Broker(_profile,PublishBook);

    /// <summary>
    /// Treats the broker's wall-clock time as being at the given offset and converts it to UTC:
    /// 12:00 with offset 120 becomes 10:00 UTC. Kind is reset because the DateTimeOffset
    /// constructor rejects a Utc or Local kind whose offset doesn't match.
    /// </summary>
    private static DateTimeOffset BrokerTime(DateTime time,int offsetMinutes)
        =>new DateTimeOffset(DateTime.SpecifyKind(time,DateTimeKind.Unspecified),
            TimeSpan.FromMinutes(offsetMinutes)).ToUniversalTime();

    /// <summary>
    /// Converts broker lot settings into the shared quantity rule and fails on invalid settings
    /// rather than trading with them.
    /// </summary>
    private static BrokerRule Quantity(string asset,double size,double step,double min,
        double max,bool open,bool close)
    {
        var quantity=new PerpetualQuantityRule(asset,(decimal)size,
            new QuantityRule((decimal)step,(decimal)min,(decimal)max),0);
        if(!quantity.IsValid)throw new InvalidOperationException("券商品种手数规则无效。");
        return new(quantity,open,close);
    }

    /// <summary>
    /// Rejects non-positive identifiers, lots or price, and timestamps before the year 2000 such as
    /// default values. Commission is stored as a cost: 3.5 and -3.5 both become -3.5.
    /// </summary>
    private static BrokerFill Confirm(long order,long ticket,double lots,double price,
        double commission,double profit,DateTimeOffset time)
    {
        if(order<=0||ticket<=0||lots<=0||price<=0||time.Year<2000)
            throw new InvalidOperationException("券商未返回完整成交信息，请核对持仓和订单。");
        return new(order.ToString(CultureInfo.InvariantCulture),
            ticket.ToString(CultureInfo.InvariantCulture),
            (decimal)lots,(decimal)price,-Math.Abs((decimal)commission),
            (decimal)profit,time);
    }

    private sealed record BrokerRule(PerpetualQuantityRule Quantity,bool Open,bool Close);
    /// <summary>
    /// Profit already includes swap and commission as each broker sums it.
    /// </summary>
    private sealed record BrokerPosition(long Ticket,string Symbol,bool Long,decimal Lots,
        decimal Price,decimal Profit);
    private sealed record BrokerFill(string OrderId,string Id,decimal Lots,decimal Price,
        decimal Commission,decimal Profit,DateTimeOffset Time);

    /// <summary>
    /// One wrapper per client library. Apart from quote callbacks and StreamAsync reading
    /// Connected, its members are used only while the gate is held.
    /// </summary>
    private abstract class Broker:IDisposable
    {
        internal abstract bool Connected{get;}
        internal abstract string Currency{get;}
        internal abstract decimal Equity{get;}
        internal abstract void Connect();
        internal abstract bool HasSymbol(string symbol);
        internal abstract void Subscribe(string symbol);
        internal abstract BrokerRule Rule(string symbol,string asset);
        internal abstract BrokerPosition[] Positions();
        internal abstract BrokerFill[] Open(string symbol,bool buy,decimal lots,
            decimal price,string comment);
        internal abstract BrokerFill[] Close(BrokerPosition position,decimal price);
        public abstract void Dispose();
    }

    private sealed class Mt4Broker:Broker
    {
        private readonly Mt4Api.QuoteClient _client;
        private readonly Mt4Api.OrderClient _orders;
        internal Mt4Broker(MetaTraderProfile profile,
            Action<string,double,double,DateTimeOffset> publish)
        {
            // The MT4 client takes the login as int; connection attempts time out after 8 seconds.
            _client=new((int)profile.Login,profile.Password,profile.Host,profile.Port)
                {ConnectTimeout=8_000};
            _orders=new(_client);
            // Registered once per client; quotes received while disconnected are ignored.
            _client.OnQuote+=(_,quote)=>
            {
                if(quote is not null&&_client.Connected)publish(quote.Symbol,quote.Bid,
                    quote.Ask,BrokerTime(quote.Time,_client.ServerTimeZone));
            };
        }
        internal override bool Connected=>_client.Connected;
        internal override string Currency=>_client.Account.currency.ToUpperInvariant();
        internal override decimal Equity=>(decimal)_client.AccountEquity;
        internal override void Connect()=>_client.Connect();
        internal override bool HasSymbol(string symbol)=>_client.Symbols.Contains(symbol,StringComparer.Ordinal);
        internal override void Subscribe(string symbol)=>_client.Subscribe(symbol);
        internal override BrokerRule Rule(string symbol,string asset)
        {
            if(!HasSymbol(symbol))throw new InvalidOperationException("券商账号没有品种 "+symbol+"。");
            var info=_client.GetSymbolInfo(symbol);
            var group=_client.GetSymbolGroupParams(symbol);
            // Only USD-priced CFDs are accepted.
            if(!string.Equals(info.Currency,"USD",StringComparison.OrdinalIgnoreCase)||
                info.ProfitMode!=Mt4Api.ProfitMode.CFD)
                throw new InvalidOperationException("MT4 "+symbol+" 需要券商提供美元计价的 CFD。");
            // Investor logins get neither right; opening needs full trade mode, and closing needs
            // any mode except Disabled.
            var open=!_client.IsInvestor&&info.TradeMode==Mt4Api.TradeMode.Full;
            var close=!_client.IsInvestor&&info.TradeMode!=Mt4Api.TradeMode.Disabled;
            return Quantity(asset,info.ContractSize,group.LotStep,group.MinLot,group.MaxLot,
                open,close);
        }
        /// <summary>
        /// Keeps only market Buy and Sell entries, leaving out pending orders.
        /// </summary>
        internal override BrokerPosition[] Positions()=>_client.GetOpenedOrders()
            .Where(p=>p.Type is Mt4Api.Op.Buy or Mt4Api.Op.Sell)
            .Select(p=>new BrokerPosition(p.Ticket,p.Symbol,p.Type==Mt4Api.Op.Buy,(decimal)p.Lots,
                (decimal)p.OpenPrice,(decimal)(p.Profit+p.Swap+p.Commission))).ToArray();
        internal override BrokerFill[] Open(string symbol,bool buy,decimal lots,
            decimal price,string comment)
        {
            // The client order id travels as the order comment, cut to at most 24 characters.
            var order=_orders.OrderSend(symbol,buy?Mt4Api.Op.Buy:Mt4Api.Op.Sell,
                (double)lots,(double)price,0,0,0,
                comment[..Math.Min(comment.Length,24)]);
            // The ticket serves as both order id and fill id; an opening fill carries no realised
            // profit.
            return [Confirm(order.Ticket,order.Ticket,order.Lots,order.OpenPrice,
                order.Commission,0,BrokerTime(order.OpenTime,_client.ServerTimeZone))];
        }
        internal override BrokerFill[] Close(BrokerPosition position,decimal price)
        {
            // Closes the full lot size; the checked cast throws if the ticket exceeds the int
            // range.
            var order=_orders.OrderClose(position.Symbol,checked((int)position.Ticket),
                (double)position.Lots,(double)price,0);
            return [Confirm(order.Ticket,order.Ticket,order.Lots,order.ClosePrice,
                order.Commission,order.Profit,BrokerTime(order.CloseTime,
                    _client.ServerTimeZone))];
        }
        public override void Dispose()=>_client.Disconnect();
    }

    /// <summary>
    /// Unlike MT4, the quote handler is attached in Connect; each connection uses a new instance,
    /// so Connect runs once per instance.
    /// </summary>
    private sealed class Mt5Broker:Broker
    {
        private readonly Action<string,double,double,DateTimeOffset> _publish;
        private readonly Mt5Api.MT5API _client;
        public Mt5Broker(MetaTraderProfile profile,
            Action<string,double,double,DateTimeOffset> publish)
        {
            _publish=publish;
            _client=new(profile.Login,profile.Password,profile.Host,profile.Port)
                {ConnectTimeout=8_000};
        }
        internal override bool Connected=>_client.Connected;
        internal override string Currency=>_client.AccountCurrency.ToUpperInvariant();
        internal override decimal Equity=>(decimal)_client.AccountEquity;
        internal override void Connect()
        {
            _client.Connect();
            _client.OnQuote+=(_,quote)=>
            {
                if(quote is not null&&_client.Connected)
                    _publish(quote.Symbol,quote.Bid,quote.Ask,
                        BrokerTime(quote.Time,_client.ServerTimeZoneInMinutes));
            };
        }
        internal override bool HasSymbol(string symbol)=>_client.Symbols.Names.Contains(symbol,StringComparer.Ordinal);
        internal override void Subscribe(string symbol)=>_client.Subscribe(symbol);
        internal override BrokerRule Rule(string symbol,string asset)
        {
            if(!HasSymbol(symbol))throw new InvalidOperationException("券商账号没有品种 "+symbol+"。");
            var info=_client.Symbols.GetInfo(symbol);
            var group=_client.Symbols.GetGroup(symbol);
            // The mapped asset must be the symbol's base currency, and profit must be in USD.
            if(!string.Equals(info.ProfitCurrency,"USD",StringComparison.OrdinalIgnoreCase)||
                !string.Equals(info.Currency,asset,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("MT5 "+symbol+" 的基础币种或盈亏币种与映射不符。");
            // Symbols with market or exchange execution must allow fill-or-kill.
            if(group.TradeType is Mt5Api.ExecutionType.Market or Mt5Api.ExecutionType.Exchange&&
                !group.FillPolicy.HasFlag(Mt5Api.FillingFlags.Fok))
                throw new InvalidOperationException("MT5 "+symbol+" 的券商不支持全量即成订单。");
            var open=!_client.IsInvestor&&group.TradeMode==Mt5Api.TradeMode.Full;
            var close=!_client.IsInvestor&&group.TradeMode!=Mt5Api.TradeMode.Disabled;
            return Quantity(asset,info.ContractSize,group.LotsStep,group.MinLots,group.MaxLots,
                open,close);
        }
        /// <summary>
        /// Sorted by open time and limited to Buy and Sell entries; profit also adds fees.
        /// </summary>
        internal override BrokerPosition[] Positions()=>_client.GetOpenedOrders(
            Mt5Api.OrderSort.OpenTime,true).Where(p=>p.OrderType is Mt5Api.OrderType.Buy or Mt5Api.OrderType.Sell)
            .Select(p=>new BrokerPosition(p.Ticket,p.Symbol,p.OrderType==Mt5Api.OrderType.Buy,
                (decimal)p.Lots,(decimal)p.OpenPrice,
                (decimal)(p.Profit+p.Swap+p.Commission+p.Fee))).ToArray();
        internal override BrokerFill[] Open(string symbol,bool buy,decimal lots,
            decimal price,string comment)
        {
            var order=_client.OrderSend(symbol,(double)lots,(double)price,
                buy?Mt5Api.OrderType.Buy:Mt5Api.OrderType.Sell,0,0,0,
                comment[..Math.Min(comment.Length,24)]);
            // Fills come from the last entry deal plus any partial-fill deals.
            return ConfirmDeals(order.DealInternalIn,order.PartialFillDeals);
        }
        internal override BrokerFill[] Close(BrokerPosition position,decimal price)
        {
            var order=_client.OrderClose(position.Ticket,position.Symbol,(double)price,
                (double)position.Lots,
                position.Long?Mt5Api.OrderType.Buy:Mt5Api.OrderType.Sell,
                0);
            return ConfirmDeals(order.DealInternalOut,order.PartialCloseDeals);
        }
        private BrokerFill[] ConfirmDeals(Mt5Api.DealInternal? last,
            Mt5Api.DealInternal[] partial)
        {
            // Without a last deal nothing can be confirmed, so the order is reported as
            // unconfirmed.
            if(last is null)
                throw new InvalidOperationException("MT5 暂未返回成交明细，请核对券商订单。");
            // Keeps deals of the same order ticket and drops duplicates by deal ticket, since the
            // last deal may also appear among the partial ones. Server milliseconds are converted
            // to UTC: with an offset of 120 minutes, 7,200,000 ms are subtracted.
            return partial.Append(last).Where(deal=>deal.OrderTicket==last.OrderTicket)
                .DistinctBy(deal=>deal.TicketNumber)
                .Select(deal=>Confirm(deal.OrderTicket,deal.TicketNumber,deal.Lots,deal.OpenPrice,
                    deal.Commission+deal.Fee,deal.Profit,DateTimeOffset.FromUnixTimeMilliseconds(
                        deal.OpenTimeMs-_client.ServerTimeZoneInMinutes*60_000L))).ToArray();
        }
        public override void Dispose()=>_client.Disconnect();
    }
}

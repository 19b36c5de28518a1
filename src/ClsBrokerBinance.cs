/*
 * Connects a worker to Binance USD-M futures and spot through Binance.Net, places and tracks
 * orders there, and can pair Binance and Coinbase BTC trade prices into one index quote. DoLogin
 * retries DoLoginKern, which checks the server time, subscribes the trade streams chosen from
 * Global settings, prints the account and opens the user data stream whose listen key DoKeepAlive
 * later refreshes. Trade, index and order-update callbacks arrive on socket threads and pass their
 * results to 執行報價 or Global.workStrategy. Every REST call builds a new BinanceClient that takes
 * its keys and addresses from the defaults set in the constructor, so a broker must be constructed
 * before any call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using SuperSocket.ClientEngine;
using WebSocket4Net;
using Coinbase.Pro;
using Coinbase.Pro.Models;
using Coinbase.Pro.WebSockets;
using Binance.Net;
using Binance.Net.Interfaces;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Sockets;

namespace arxWorker {
    public class ClsBrokerBinance : ClsBroker {
        #region == definitions ==
        private bool _testnet;
        /// <summary>
        /// Holds every Binance stream subscription of the current login. Each login attempt
        /// replaces it, and it is set to null once all its subscriptions are dropped.
        /// </summary>
        private BinanceSocketClient _socketClient;
        private WebSocket _socketCoinbase;
        /// <summary>
        /// True only while DoUnsubscribeCoinbase is closing the socket on purpose.
        /// CoinbaseCloseHandler reconnects whenever it is false.
        /// </summary>
        private bool _canCloseCoinbase;
        /// <summary>
        /// Set by RegUserDataStreams on each login or renewal; DoKeepAlive sends the latest value.
        /// </summary>
        private string _listenKey;

        /// <summary>
        /// REST base for the chosen network. The constructor puts the same testnet address on the
        /// client options.
        /// </summary>
        public string urlApi {
            get {
                return _testnet ? "https://testnet.binancefuture.com" : "https://fapi.binance.com";
            }
        }

        /// <summary>
        /// Failed attempts in the current DoLogin run. DoLoginKern reads it only to word the retry
        /// message.
        /// </summary>
        private int _retried = 0;
        /// <summary>
        /// Unpaired index halves, keyed "B" or "C" plus the second of the day. It is guarded by
        /// _index_lock and emptied each time a pair is emitted.
        /// </summary>
        private Dictionary<string, QuoteEntry> _dictQuote = new Dictionary<string, QuoteEntry>();

        #endregion

        /// <summary>
        /// Builds REST and socket options with the account's key and secret, pointing them at the
        /// testnet hosts when testnet is true.
        /// </summary>
        public ClsBrokerBinance(ClsAgent agent, ClsAccount account, bool testnet) : base(agent, account) {
            _testnet = testnet;
            var options = new BinanceClientOptions() {
                ApiCredentials =
                new ApiCredentials(account.APIKey, account.Secret),
                LogLevel = Microsoft.Extensions.Logging.LogLevel.Debug
            };
            var optionsSocket = new BinanceSocketClientOptions() {
                ApiCredentials =
                new ApiCredentials(account.APIKey, account.Secret),
                LogLevel = Microsoft.Extensions.Logging.LogLevel.Debug
            };
            if ( testnet ) {
                options.UsdFuturesApiOptions.BaseAddress = "https://testnet.binancefuture.com";
                optionsSocket.UsdFuturesStreamsOptions.BaseAddress = "wss://stream.binancefuture.com";
            }
            // These defaults are static and process-wide. Every later new BinanceClient or
            // BinanceSocketClient uses them, and a broker constructed afterwards replaces them.
            BinanceClient.SetDefaultOptions(options);
            BinanceSocketClient.SetDefaultOptions(optionsSocket);
        }

        public void AddServerInfo(string msg) {
            Global.AddInfo(msg);
        }

        /// <summary>
        /// Allows at most five attempts. _retried is reset here and counts failures, so attempts 2
        /// to 5 each wait first.
        /// </summary>
        public override async Task<bool> DoLogin() {
            bool succ = false;
            _retried = 0;
            while ( !succ && _retried < 5 ) {
                if ( _retried > 0 ) {
                    // A random wait from 15 to 20 seconds; for example, NextDouble 0.4 gives 0.4 *
                    // 5 + 15 = 17 s, so the delay is 17000 ms.
                    var wait_sec = new Random().NextDouble() * 5 + 15;
                    var msg = "Wait " + wait_sec.ToString("0.000") + " seconds to retry login again.";
                    AddServerInfo(msg);
                    await Task.Delay((int)(1000 * wait_sec));
                }
                succ = await DoLoginKern();
                if ( !succ )
                    _retried++;
            }
            // After the fifth failure the program is ended with code -1 rather than returning
            // false to the caller.
            if ( !succ ) {
                Global.AddInfo("Failed to login for 5 times. Exit it.");
                Program.ProgramExit(-1);
            }
            return succ;
        }

        private async Task<bool> DoLoginKern() {
            // Each attempt closes the socket client of the attempt before and starts a new one, so
            // subscriptions from a failed attempt neither stay open nor are reused.
            await DoUnsubscribeBinance();
            _socketClient = new BinanceSocketClient();
            // Words the attempt number from _retried: 1 gives "second", 2 "third", 3 "4th", 4
            // "5th", matching the attempt now running.
            if ( _retried > 0 ) {
                string xtimes = "second";
                switch ( _retried ) {
                case 1: xtimes = "second"; break;
                case 2: xtimes = "third"; break;
                default: xtimes = $"{_retried+1}th"; break; 
                }
                var msg = "Retry login for " + xtimes + " time.";
                AddServerInfo(msg);
            }
            try {
                DateTime serverTime = await apiServerTime();
                // Local clock minus server clock in seconds; a positive value means the local
                // clock is ahead.
                var timelap = (DateTime.Now - serverTime.ToLocalTime()).TotalSeconds;
                AddServerInfo($"Connect successfully. [timelap={timelap}s]");
            } catch ( Exception ex ) {
                AddServerInfo("Connect failed. Exception: " + ex.Message);
                return false;
            }
            try {
                // Order matters: trade streams are subscribed before the user data stream, and
                // RegUserDataStreams needs the _socketClient created above. Any throw here fails
                // the whole attempt, and the next attempt unsubscribes it.
                await DoSubscribeProducts();
                BinanceFuturesAccountInfo accountInfo = await apiAccount();
                PrintUpdateInfo(accountInfo);
                await RegUserDataStreams();
                AddServerInfo("LOGIN successfully.");
            } catch ( Exception ex ) {
                var msg = "LOGIN failed. Exception: " + ex.Message;
                AddServerInfo(msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops the Binance streams and the Coinbase socket. The user data listen key is left as
        /// it is.
        /// </summary>
        public override async Task DoLogout() {
            await DoUnsubscribeProducts();
            AddServerInfo("LOGOUT successfully.");
        }

        /// <summary>
        /// Renews the listen key stored by the last RegUserDataStreams. The call's result is not
        /// checked.
        /// </summary>
        public override async Task DoKeepAlive() {
            BinanceClient client = new BinanceClient();
            await client.UsdFuturesApi.Account.KeepAliveUserStreamAsync(_listenKey);
        }

        /// <summary>
        /// Prints totals, then only the USDT and BUSD assets, then every position with a non-zero
        /// quantity; short positions have negative quantity and are printed too.
        /// </summary>
        private void PrintUpdateInfo(BinanceFuturesAccountInfo accountInfo) {
            Global.AddInfo("Binance: ");
            AddServerInfo($"  TotalWalletBalance = {accountInfo.TotalWalletBalance}");
            AddServerInfo($"  TotalAvailableBalance = {accountInfo.AvailableBalance}");
            AddServerInfo($"  TotalUnrealizedProfit = {accountInfo.TotalUnrealizedProfit}");
            foreach ( var item in accountInfo.Assets ) {
                if(item.Asset=="USDT" || item.Asset == "BUSD") {
                    Global.AddInfo($"  {item.Asset}: ");
                    AddServerInfo($"    TotalWalletBalance = {item.WalletBalance}");
                    AddServerInfo($"    TotalAvailableBalance = {item.AvailableBalance}");
                    AddServerInfo($"    TotalUnrealizedProfit = {item.UnrealizedPnl}");
                }
            }
            Global.AddInfo("  Positions: ");
            foreach ( var item in accountInfo.Positions ) {
                if ( item.Quantity != 0 ) {
                    AddServerInfo($"    {item.Symbol} = {item.Quantity}");
                }
            }
        }

        /// <summary>
        /// Turns a failed call result into an exception. The message names the method taken from
        /// the stack frame one above, the one that called ValidateInfo, plus the error text, or
        /// nothing when err is null.
        /// </summary>
        public void ValidateInfo(bool succ, Error err) {
            if ( !succ ) {
                var st = new StackTrace();
                var sf = st.GetFrame(1);
                var mt = sf.GetMethod();
                throw new Exception($"{mt} Exception: {(err?.Message ?? "")}");
            }
        }

        /// <summary>
        /// The result is UTC-based. DoLoginKern converts it to local time before comparing.
        /// </summary>
        public async Task<DateTime> apiServerTime() {
            var client = new BinanceClient();
            var info = await client.UsdFuturesApi.ExchangeData.GetServerTimeAsync();
            ValidateInfo(info.Success, info.Error);
            return info.Data;
        }

        public async Task<BinanceFuturesAccountInfo> apiAccount() {
            var client = new BinanceClient();
            var info = await client.UsdFuturesApi.Account.GetAccountInfoAsync();
            this.ValidateInfo(info.Success, info.Error);
            return info.Data;
        }

        /// <summary>
        /// Requests one-minute klines for the range and returns one QuoteEntry per kline, holding
        /// its open time and open price. Failures are logged, not thrown, and the list returned is
        /// empty when the query fails.
        /// </summary>
        public override async Task<List<QuoteEntry>> apiKlineChunk(string symbol, DateTime dt1, DateTime dt2) {
            var client = new BinanceClient();
            var quotes = new List<QuoteEntry>();
            try {
                var start = ClsUtil.DateTimeToTimestamp(dt1);
                var end = ClsUtil.DateTimeToTimestamp(dt2);
                var info = await client.SpotApi.ExchangeData.GetKlinesAsync(symbol, Binance.Net.Enums.KlineInterval.OneMinute, dt1, dt2, null);
                this.ValidateInfo(info.Success, info.Error);
                foreach ( var kx in info.Data ) {
                    var qe = new QuoteEntry();
                    qe.symbol = symbol;
                    qe.timestamp = kx.OpenTime;
                    qe.price = kx.OpenPrice;
                    quotes.Add(qe);
                }
            } catch (Exception ex ) {
                Global.AddInfo("API GetKlinesAsync failed. Exception: " + ex.Message);
            }
            return quotes;
        }

        /// <summary>
        /// Shared by the futures and spot trade subscriptions. Each aggregated trade becomes a
        /// quote with trade time and price and goes straight to 執行報價.
        /// </summary>
        private void AggregateTradeHandler(DataEvent<Binance.Net.Objects.Models.Spot.Socket.BinanceStreamAggregatedTrade> data) {
            var quote = new QuoteEntry();
            quote.symbol = data.Data.Symbol;
            quote.timestamp = data.Data.TradeTime;
            quote.price = data.Data.Price;
            執行報價(quote);
        }

        /// <summary>
        /// Only limit GTC orders pass the two checks below, which are the kind DoLimitOrder and
        /// DoSmartLimitOrder place. Market orders are ignored here.
        /// </summary>
        private void OrderUpdateHandler(DataEvent<BinanceFuturesStreamOrderUpdate> order) {
            var odata = order.Data.UpdateData;
            if ( odata.Type != Binance.Net.Enums.FuturesOrderType.Limit ) return;
            if ( odata.TimeInForce != Binance.Net.Enums.TimeInForce.GoodTillCanceled ) return;
            var orderId = odata.OrderId;
            var status = odata.Status;
            if ( status != OrderStatus.New ) {
                Global.AddInfo($"=== {status} ===");
                Global.AddInfo($"  type = {odata.Type}");
                Global.AddInfo($"  orderId = {orderId}");
                if ( status == OrderStatus.New)
                    Global.AddInfo($"  limit = {odata.Price}");
            }
            // Fills and partial fills are logged and passed to the strategy while holding
            // _lock執行報價. The status goes as its enum name. Exceptions are logged and swallowed so
            // the socket callback does not fail.
            if (status == OrderStatus.Filled || status == OrderStatus.PartiallyFilled) {
                lock(_lock執行報價) {
                    try {
                        var filledPrice = odata.AveragePrice;
                        var filledQty = odata.AccumulatedQuantityOfFilledTrades;
                        Global.AddInfo($"  bs = {odata.Side}");
                        Global.AddInfo($"  price = {odata.Price}");
                        Global.AddInfo($"  origQty = {odata.Quantity}");
                        Global.AddInfo($"  filledPrice = {filledPrice}");
                        Global.AddInfo($"  filledQty = {filledQty}");
                        Global.AddInfo($"  symbol = " + odata.Symbol);
                        Global.AddInfo($"  orderId = {odata.OrderId}");
                        Global.workStrategy.ApplyOrderUpdate(orderId,status.ToString(),filledPrice,filledQty);
                    } catch ( Exception ex ) {
                        Global.AddInfo("OrderUpdateHandler exception: "+ex.Message);
                    }
                }
            }
        }

        // A new listen key is started and subscribed, so order updates go on.
        async void onListenKeyExpired(DataEvent<Binance.Net.Objects.Models.BinanceStreamEvent> obj) {
            // Exceptions are caught here because this method is async void, so nothing can await
            // it or see its failure.
            try {
                await RegUserDataStreams();
                AddServerInfo("Listen key expired. User data stream is renewed.");
            } catch ( Exception ex ) {
                var msg = "onListenKeyExpired exception: " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
            }
        }


        /// <summary>
        /// Starts a user stream over REST, keeps its listen key, then subscribes on the current
        /// _socketClient with only the order-update and key-expired handlers. Either step failing
        /// throws through ValidateInfo.
        /// </summary>
        private async Task RegUserDataStreams() {
            var client = new BinanceClient();
            var info = await client.UsdFuturesApi.Account.StartUserStreamAsync();
            this.ValidateInfo(info.Success, info.Error);
            this._listenKey = info.Data;
            var info2 = await _socketClient.UsdFuturesStreams.SubscribeToUserDataUpdatesAsync(_listenKey, null, null, null, OrderUpdateHandler, onListenKeyExpired);
            this.ValidateInfo(info2.Success, info2.Error);
        }
        /// <summary>
        /// Picks the streams from Global.tradeCoin and fills Global.quoteSymbols with the symbols
        /// that will be quoted.
        /// </summary>
        private async Task DoSubscribeProducts() {
            AddServerInfo("BaseCoin = " + Global.account.BaseCoin);
            // A six-letter trade coin is read as two three-letter coins, each quoted as a spot
            // pair against the base coin; for example, "ETHBTC" with base "USDT" gives "ETHUSDT"
            // and "BTCUSDT". Any other length gives one futures symbol, such as "BTC" + "USDT" =
            // "BTCUSDT".
            if ( Global.tradeCoin.Length == 6 ) {
                var sym1 = Global.tradeCoin.Substring(0, 3) + Global.baseCoin;
                var sym2 = Global.tradeCoin.Substring(3, 3) + Global.baseCoin;
                await DoSubscribeSpotSymbol(sym1);
                await DoSubscribeSpotSymbol(sym2);
                Global.quoteSymbols = new string[] { sym1, sym2 };
            } else {
                var sym1 = Global.tradeCoin + Global.baseCoin;
                await DoSubscribeFuturesSymbol(sym1);
                Global.quoteSymbols = new string[] { sym1 };

                // With premiumIndex on, BTCUSDT spot trades feed the index pairing, and the
                // Coinbase feed is connected. Since it is awaited, login waits through
                // DoCoinbaseConnect's own retry loop.
                if ( Global.premiumIndex ) {
                    var sym="BTC";
                    await DoSubscribeBinanceIndex(sym);
                    await DoCoinbaseConnect();
                }
            }
        }
        /// <summary>
        /// Every subscription is made on _socketClient, so UnsubscribeAllAsync in
        /// DoUnsubscribeBinance drops them all together.
        /// </summary>
        private async Task DoSubscribeFuturesSymbol(string symbol) {
            var info = await _socketClient.UsdFuturesStreams.SubscribeToAggregatedTradeUpdatesAsync(symbol, AggregateTradeHandler);
            this.ValidateInfo(info.Success, info.Error);
            AddServerInfo("Futures " + symbol + " is registered.");
        }
        private async Task DoSubscribeSpotSymbol(string symbol) {
            var info = await _socketClient.SpotStreams.SubscribeToAggregatedTradeUpdatesAsync(symbol, AggregateTradeHandler);
            this.ValidateInfo(info.Success, info.Error);
            AddServerInfo("Spot " + symbol + " is registered.");
        }

        /// <summary>
        /// Spot trades of sym + "USDT" go to BinanceIndexHandler rather than AggregateTradeHandler,
        /// so they only feed the index pairing.
        /// </summary>
        private async Task DoSubscribeBinanceIndex(string sym) {
            var symbol = sym + "USDT";
            var info = await _socketClient.SpotStreams.SubscribeToAggregatedTradeUpdatesAsync(symbol, BinanceIndexHandler);
            this.ValidateInfo(info.Success, info.Error);
            AddServerInfo("Binance Index " + symbol + " is registered.");
        }

        private async Task DoUnsubscribeProducts() {
            await DoUnsubscribeBinance();
            await DoUnsubscribeCoinbase();
        }

        /// <summary>
        /// Tries up to five times, 1001 ms apart, to drop all subscriptions and dispose the client.
        /// On success _socketClient becomes null and the loop ends.
        /// </summary>
        private async Task DoUnsubscribeBinance() {
            int retry = 0;
            while ( _socketClient != null ) {
                try {
                    await _socketClient.UnsubscribeAllAsync();
                    _socketClient.Dispose();
                    _socketClient = null;
                    AddServerInfo($"Binance symbols are unregistered.");
                    break;
                } catch ( Exception ex ) {
                    retry += 1;
                    var msg = "DoUnsubscribeProducts exeception: " + ex.Message;
                    // After the fifth failure it stops and leaves _socketClient set. DoLoginKern
                    // then replaces it with a new client anyway.
                    if ( retry < 5 ) {
                        msg += $" -- retry {retry}";
                        AddServerInfo(msg);
                        _ = Global.monitor.SendMessage(msg);
                        await Task.Delay(1001);
                    } else {
                        AddServerInfo(msg);
                        _ = Global.monitor.SendMessage(msg);
                        _ = ClsUtil.TeleString(msg);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the local websocket feed only when none exists. It wires message, error and close
        /// handlers before Open so no event is missed. The sym argument is not used.
        /// </summary>
        private async Task DoSubscribeCoinbaseIndex(string sym) {
            if ( _socketCoinbase == null ) {
                var url = "ws://localhost:6789";
                _socketCoinbase = new WebSocket(url);
                _socketCoinbase.MessageReceived += CoinbaseIndexHandler;
                _socketCoinbase.Error += CoinbaseErrorHandler;
                _socketCoinbase.Closed += CoinbaseCloseHandler;
                // Cleared before opening, so a later unexpected close makes CoinbaseCloseHandler
                // reconnect.
                _canCloseCoinbase = false;
                _socketCoinbase.Open();
                await Task.Delay(0);
                // Logged without waiting for the connection. Success is known only when
                // CoinbaseIndexHandler sees a ticker and sets _coinbaseConnectedSuccess.
                AddServerInfo("Coinbase Index BTC-USD is registered.");
            }
        }

        /// <summary>
        /// Reconnects only on a close that DoUnsubscribeCoinbase did not ask for.
        /// </summary>
        async void CoinbaseCloseHandler(object sender, EventArgs e) {
            AddServerInfo($"Coinbse closed with canclose={_canCloseCoinbase}");
            if ( !_canCloseCoinbase )
                await DoCoinbaseConnect();
        }
        /// <summary>
        /// Any socket error triggers a reconnect. The hint names the local feed program the socket
        /// expects.
        /// </summary>
        async void CoinbaseErrorHandler(object sender, SuperSocket.ClientEngine.ErrorEventArgs e) {
            AddServerInfo($"Coinbse error with msg={e.Exception}");
            AddServerInfo("Try to run 'python CoinbaseSocket.py' locally first.");
            await DoCoinbaseConnect();
        }

        /// <summary>
        /// Set by CoinbaseIndexHandler when a ticker arrives. It is the only signal that ends
        /// DoCoinbaseConnect's loop early.
        /// </summary>
        bool _coinbaseConnectedSuccess = false;
        /// <summary>
        /// Guards against overlapping reconnects. Disposing the socket inside _CoinbaseConnectImp,
        /// or an error, can call DoCoinbaseConnect again, and those calls return at once while this
        /// is true.
        /// </summary>
        bool _coinbaseConnecting = false;
        public override async Task DoCoinbaseConnect() {
            if ( _coinbaseConnecting )
                return;
            try {
                _coinbaseConnecting = true;
                _coinbaseConnectedSuccess = false;
                int tryCount = 0;
                // Up to 10 attempts. Each takes at least 15 s, 5 s inside _CoinbaseConnectImp plus
                // 10 s here, so a working feed is confirmed after about 15 s and a dead one is
                // given up on after about 150 s.
                while ( !_coinbaseConnectedSuccess && tryCount < 10 ) {
                    tryCount += 1;
                    await _CoinbaseConnectImp();
                    await Task.Delay(10000);
                }
                if ( !_coinbaseConnectedSuccess ) {
                    AddServerInfo($"Failed to connnect coinbase server with {tryCount} times.");
                }
            } finally {
                _coinbaseConnecting = false;
            }
        }
        /// <summary>
        /// Tears down any current socket, which marks the close as intended, waits 5 s, then opens
        /// a fresh one.
        /// </summary>
        private async Task _CoinbaseConnectImp() {
            var sym = "BTC";
            await DoUnsubscribeCoinbase();
            await Task.Delay(5000);
            await DoSubscribeCoinbaseIndex(sym);
        }

        private async Task DoUnsubscribeCoinbase() {
            if ( _socketCoinbase != null ) {
                // Set before Dispose so the Closed event raised by disposing does not start a
                // reconnect.
                _canCloseCoinbase = true;
                _socketCoinbase.Dispose();
                _socketCoinbase = null;
                AddServerInfo($"Coinbase symbols are unregistered.");
                await Task.Delay(0);
            }
        }

        /// <summary>
        /// Minute of the day of the last emitted index quote, or of the first tick seen; -1 until
        /// then. Both index handlers read and write it under _index_lock.
        /// </summary>
        int _quoted_ts = -1;
        /// <summary>
        /// Static, so one lock is shared by every instance, while the state it guards is per
        /// instance.
        /// </summary>
        private static readonly object _index_lock = new ();

        /// <summary>
        /// Second of the day of the last Binance index trade taken. Only the first trade of each
        /// second goes on.
        /// </summary>
        int _last_binance = -1;
        private void BinanceIndexHandler(DataEvent<Binance.Net.Objects.Models.Spot.Socket.BinanceStreamAggregatedTrade> data) {
            var ts = data.Data.TradeTime;
            // Minute and second of the day; for example, 13:05:42 gives hm = 785 and hms = 47142,
            // so the keys are "B47142" and "C47142".
            int hm = ts.Hour * 60 + ts.Minute;
            int hms = hm * 60 + ts.Second;
            if ( hms == _last_binance )
                return;
            _last_binance = hms;
            // The first tick of each run, and every tick in the same minute as the last emitted
            // index, only records the minute. An index quote is built at most once per minute, on
            // the first second that has both a Binance and a Coinbase trade. The gate is kept under
            // the same lock as the pairing, as the Coinbase handler runs on another thread.
            QuoteEntry? qe = null;
            bool q_ok = false;
            lock ( _index_lock ) {
                if ( _quoted_ts == -1 || _quoted_ts == hm ) {
                    _quoted_ts = hm;
                    return;
                }
                // Example: after a first tick at 13:05:42 sets _quoted_ts to 785, a Binance trade
                // at 13:06:00 stores "B47160". A Coinbase ticker in that same second finds it,
                // adds price2, and emits one PINDEX quote, and minute 786 is then closed.
                var key_b = $"B{hms}";
                var key_c = $"C{hms}";
                if ( _dictQuote.ContainsKey(key_c) ) {
                    qe = _dictQuote[key_c];
                    qe.price = data.Data.Price;
                    // Clearing also drops every unmatched half left from earlier seconds. The
                    // halves pile up only until a pair is found.
                    _dictQuote.Clear();
                    _quoted_ts = hm;
                    q_ok = true;
                } else {
                    qe = new QuoteEntry();
                    qe.symbol = "PINDEX";
                    qe.timestamp = ts;
                    qe.price = data.Data.Price;
                    _dictQuote[key_b] = qe;
                }
            }
            if ( q_ok && qe != null )
                執行報價(qe);
        }

        /// <summary>
        /// Second of the day of the last Coinbase ticker taken, used like _last_binance.
        /// </summary>
        int _last_coinbase = -1;
        private void CoinbaseIndexHandler(object sender, MessageReceivedEventArgs e) {
            if ( WebSocketHelper.TryParse(e.Message, out object o) ) {
                if ( o is TickerEvent ) {
                    var data = o as TickerEvent;
                    // Any ticker counts as a working connection; messages that do not parse or are
                    // not tickers are ignored.
                    _coinbaseConnectedSuccess = true;
                    // Keys compare raw hour, minute and second, so pairing needs this time and the
                    // Binance trade time to be on the same time base.
                    var ts = data.Time.DateTime;
                    int hm = ts.Hour * 60 + ts.Minute;
                    int hms = hm * 60 + ts.Second;
                    if ( hms == _last_coinbase )
                        return;
                    _last_coinbase = hms;
                    // Same minute gate as BinanceIndexHandler. Both handlers share _quoted_ts and
                    // _dictQuote, so they must keep the same key scheme ("B"/"C" plus second of
                    // day), and the same lock.
                    QuoteEntry? qe = null;
                    bool q_ok = false;
                    lock ( _index_lock ) {
                        if ( _quoted_ts == -1 || _quoted_ts == hm ) {
                            _quoted_ts = hm;
                            return;
                        }
                        var key_b = $"B{hms}";
                        var key_c = $"C{hms}";
                        if ( _dictQuote.ContainsKey(key_b) ) {
                            qe = _dictQuote[key_b];
                            qe.price2 = data.Price;
                            _dictQuote.Clear();
                            _quoted_ts = hm;
                            q_ok = true;
                        } else {
                            qe = new QuoteEntry();
                            qe.symbol = "PINDEX";
                            qe.timestamp = ts;
                            qe.price2 = data.Price;
                            _dictQuote[key_c] = qe;
                        }
                    }
                    if (q_ok && qe!=null)
                        執行報價(qe);
                }
            }
        }

        /// <summary>
        /// A zero qty places nothing and returns "". The sign of qty gives the side; for example,
        /// -0.5 is a sell of 0.5. It returns the exchange order id as a string, or "" on failure.
        /// </summary>
        public override async Task<string> DoMarketOrder(ClsOrder order) {
            if ( order.qty == 0 )
                return "";
            var coin = order.coin;
            var basecoin = order.basecoin;
            var symbol = coin + basecoin;
            var bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
            var qty = Math.Abs(order.qty);
            // Client order id suffix from day, hour, minute, second and ten-thousandths; for
            // example, day 7 at 13:05:42.1234 gives "071305421234".
            var tstr = DateTime.Now.ToString("ddHHmmssffff");
            var brokerId = $"x-BROKER_ID-{Global.auth.workerId}-{tstr}";
            var client = new BinanceClient();
            try {
                int retried = 0;
                while ( true ) {
                    try {
                        var info = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, bs, Binance.Net.Enums.FuturesOrderType.Market, qty, null, null, null, null, brokerId);
                        this.ValidateInfo(info.Success, info.Error);
                        this.AddServerInfo($"Market Order: {info.Data.Id} {info.Data.ClientOrderId}");
                        return info.Data.Id.ToString();
                    } catch ( Exception ex ) {
                        // Errors are matched by text in the ValidateInfo message. Timestamp and
                        // internal errors retry after 100 ms, and "Too many new orders" after 5 s.
                        // Both share one counter, so there are at most five placement attempts.
                        var msg1 = "Timestamp for this request";
                        var msg2 = "Internal error;";
                        var msg3 = "Too many new orders";
                        if ( ex.Message.Contains(msg1) 
                            || ex.Message.Contains(msg2) 
                            ) {
                            retried += 1;
                            if ( retried < 5 ) {
                                await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {ex.Message}");
                                await Task.Delay(100);
                                continue;
                            }
                        } else if ( ex.Message.Contains(msg3) ) {
                            retried += 1;
                            if ( retried < 5 ) {
                                await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {ex.Message}");
                                await Task.Delay(5000);
                                continue;
                            }
                        }
                        // Any other error, or the fifth matching one, reaches the outer catch,
                        // which logs, notifies and returns "".
                        throw;
                    }
                }
            }
            catch ( Exception ex ) {
                var msg = "DoMarketOrder exception: " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                return "";
            }
        }
        /// <summary>
        /// Places a GTC limit order at the best price on its own side, then polls and moves it with
        /// the book until it fills. It returns the order id on a fill and "" on any failure.
        /// </summary>
        public override async Task<string> DoSmartLimitOrder(ClsOrder order) {
            if ( order.qty == 0 )
                return "";
            var coin = order.coin;
            var basecoin = order.basecoin;
            var symbol = coin + basecoin;
            var bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
            var qty = Math.Abs(order.qty);
            var tstr = DateTime.Now.ToString("ddHHmmssffff");
            var brokerId = $"x-BROKER_ID-{Global.auth.workerId}-{tstr}";
            StgBase stgBase = Global.workStrategy;
            // The 等單時間 value is compared against the pass count i below, and each pass is about
            // one second.
            decimal minutes = stgBase.等單時間;
            // Price step used once the wait is exceeded; for example, an order price of 30250
            // gives floor(30.25) = 30.
            decimal additionalPrice = Math.Floor(order.price / 1000);
            var client = new BinanceClient();
            try {
                var info = await client.UsdFuturesApi.ExchangeData.GetOrderBookAsync(symbol, 5);
                if ( !info.Success ) {
                    SmartLimitOrderError($"GetOrderBookAsync code={info.Error?.Code} msg={info.Error?.Message}");
                    return "";
                }
                // A buy joins the best bid and a sell the best ask, so the order rests on the book
                // rather than crossing.
                var price = (bs == OrderSide.Buy) ? info.Data.Bids.First().Price : info.Data.Asks.First().Price;
                var priceOld = price;
                DateTime tmOld = DateTime.Now;

                var info2 = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, bs, Binance.Net.Enums.FuturesOrderType.Limit, qty, price, null, Binance.Net.Enums.TimeInForce.GoodTillCanceled, null, brokerId);
                if ( !info2.Success ) {
                    SmartLimitOrderError($"PlaceOrderAsync code={info2.Error?.Code} msg={info2.Error?.Message}");
                    return "";
                }
                var orderId = info2.Data.Id;

                var filled = false;
                // Polls about once per second until the order is filled. This loop has no count
                // limit, so it only ends on a fill, an order cancelled, expired or rejected outside
                // this code, an edit failure or an exception.
                for ( int i = 1; !filled; i++ ) {
                    Thread.Sleep(1000);
                    var info3 = await client.UsdFuturesApi.Trading.GetOrderAsync(symbol, orderId);
                    // A failed status or order book query is reported and retried on the next pass.
                    // It does not abandon the order.
                    if ( !info3.Success ) {
                        SmartLimitOrderError($"GetOrderAsync code={info3.Error?.Code} msg={info3.Error?.Message}");
                        continue;
                    }
                    if ( info3.Data.Status == OrderStatus.Filled ) {
                        var tmCur = DateTime.Now;
                        var tsp = tmCur - tmOld;
                        Global.AddInfo($"SmartLimitOrder filled with id = {orderId} after {tsp.TotalSeconds:0.00} seconds.");
                        filled = true;
                        return orderId.ToString(); //Filled
                    }
                    if ( info3.Data.Status == OrderStatus.Canceled || info3.Data.Status == OrderStatus.Expired || info3.Data.Status == OrderStatus.Rejected ) {
                        SmartLimitOrderError($"Order {orderId} is {info3.Data.Status}.");
                        return "";
                    }
                    var info4 = await client.UsdFuturesApi.ExchangeData.GetOrderBookAsync(symbol, 5);
                    if ( !info4.Success ) {
                        SmartLimitOrderError($"GetOrderBookAsync code={info4.Error?.Code} msg={info4.Error?.Message}");
                        continue;
                    }
                    decimal price2 = (bs == OrderSide.Buy) ? info4.Data.Bids.First().Price : info4.Data.Asks.First().Price;
                    // After more than 等單時間 passes, the fresh best price is shifted by
                    // additionalPrice toward the other side, +30 for a buy and -30 for a sell in
                    // the example. A value of 0 or less turns this off.
                    if ( minutes > 0 && i > minutes ) {
                        Global.AddInfo($"SmartLimitOrder has wait {minutes} seconds. Change to trade by market order.");
                        price2 += additionalPrice * (bs == OrderSide.Buy? 1: -1);
                    }
                    // The order is edited only when the target differs from its current price.
                    // priceOld stays the first price, for the log.
                    if ( price2 != price ) {
                        var info5 = await client.UsdFuturesApi.Trading.EditOrderAsync(symbol, orderId, bs, qty, price2);
                        if ( info5.Success ) {
                            var str = (bs == OrderSide.Buy) ? "Buy" : "Sell";
                            Global.AddInfo($"{str} order {info5.Data.Id} modified {symbol} from {priceOld}/{price} -> {price2}.");
                            price = price2;
                        } else if ( info5.Error?.Code != -2013 ) {
                            Global.AddInfo($"Failed to move price {price} -> {price2}");
                            SmartLimitOrderError($"EditOrderAsync code={info5.Error?.Code} msg={info5.Error?.Message}");
                            return "";
                        }
                    }
                }
                return "";
            } catch ( Exception ex ) {
                SmartLimitOrderError("exception=" + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Every SmartLimitOrder failure is logged, and sent to the monitor and TeleString without
        /// waiting for either.
        /// </summary>
        private void SmartLimitOrderError(string msg) {
            msg = "SmartLimitOrder Error: " + msg;
            AddServerInfo(msg);
            _ = Global.monitor.SendMessage(msg);
            _ = ClsUtil.TeleString(msg);
        }
        /// <summary>
        /// Same qty, side, id and retry rules as DoMarketOrder, but places a GTC limit at
        /// order.price. Its fills reach OrderUpdateHandler.
        /// </summary>
        public override async Task<string> DoLimitOrder(ClsOrder order) {
            if ( order.qty == 0 )
                return "";
            var coin = order.coin;
            var basecoin = order.basecoin;
            var symbol = coin + basecoin;
            var bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
            var qty = Math.Abs(order.qty);
            var price = order.price;
            var tstr = DateTime.Now.ToString("ddHHmmssffff");
            var brokerId = $"x-BROKER_ID-{Global.auth.workerId}-{tstr}";
            var client = new BinanceClient();
            try {
                int retried = 0;
                while ( true ) {
                    try {
                        var info = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, bs, Binance.Net.Enums.FuturesOrderType.Limit, qty, price, null, Binance.Net.Enums.TimeInForce.GoodTillCanceled, null, brokerId);
                        this.ValidateInfo(info.Success, info.Error);
                        this.AddServerInfo($"Limit Order: {info.Data.Id} {info.Data.ClientOrderId}");
                        return info.Data.Id.ToString();
                    } catch ( Exception ex ) {
                        var msg1 = "Timestamp for this request";
                        var msg2 = "Internal error;";
                        var msg3 = "Too many new orders";
                        if ( ex.Message.Contains(msg1)
                            || ex.Message.Contains(msg2)
                            ) {
                            retried += 1;
                            if ( retried < 5 ) {
                                await Global.monitor.SendMessage($"DoLimitOrder retry {retried}. {ex.Message}");
                                await Task.Delay(100);
                                continue;
                            }
                        } else if ( ex.Message.Contains(msg3) ) {
                            retried += 1;
                            if ( retried < 5 ) {
                                await Global.monitor.SendMessage($"DoLimitOrder retry {retried}. {ex.Message}");
                                await Task.Delay(5000);
                                continue;
                            }
                        }
                        throw;
                    }
                }
            } catch ( Exception ex ) {
                var msg = "DoLimitOrder exception: " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                return "";
            }
        }
        public override async Task DoCancelOrder(string symbol, string orderId) {
            var client = new BinanceClient();
            try {
                // orderId must be a numeric exchange id. An empty or non-numeric string throws in
                // long.Parse and is only logged, like a failed cancel.
                var info = await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, long.Parse(orderId));
                this.ValidateInfo(info.Success, info.Error);
                this.AddServerInfo($"Cancel Order: {info.Data.Id}");
            } catch ( Exception ex ) {
                var msg = "DoCancelOrder exception: " + ex.Message;
                AddServerInfo(msg);
            }
        }
    }
}

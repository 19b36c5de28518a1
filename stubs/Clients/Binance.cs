// Stand-in for the parts of Binance.Net that arxWorker calls (the package is not served here). Every call
// goes to stubs/Exchange on this machine: REST calls as POST http://localhost:6790/api/<call> with the
// arguments as JSON, streams as WebSockets on ws://localhost:6790/ws/. Own code, written from the callers
// in src/.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Sockets;

namespace Binance.Net
{
    internal static class Exchange
    {
        internal const string Address = "localhost:6790";
        internal static string ApiKey;
        static readonly HttpClient _http = new HttpClient();

        /// <summary>A refused connection or an answer of the exchange's own error is a failed result.</summary>
        internal static async Task<WebCallResult<T>> Call<T>(string call, object args)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"http://{Address}/api/{call}");
                request.Content = new StringContent(JsonConvert.SerializeObject(args, new StringEnumConverter()), Encoding.UTF8, "application/json");
                request.Headers.Add("X-MBX-APIKEY", ApiKey ?? "");
                var response = await _http.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return new WebCallResult<T>(default, JsonConvert.DeserializeObject<Error>(text));
                return new WebCallResult<T>(JsonConvert.DeserializeObject<T>(text), null);
            }
            catch (Exception ex)
            {
                return new WebCallResult<T>(default, new Error { Message = ex.Message });
            }
        }
    }
}

namespace Binance.Net.Interfaces
{
    // src/ names this namespace only; a namespace is seen by other assemblies through a type in it.
    internal static class Namespace
    {
    }
}

namespace Binance.Net.Enums
{
    public enum OrderSide { Buy, Sell }
    public enum FuturesOrderType { Limit, Market }
    public enum TimeInForce { GoodTillCanceled }
    public enum OrderStatus { New, PartiallyFilled, Filled, Canceled, Rejected, Expired }
    public enum KlineInterval { OneMinute }
}

namespace Binance.Net.Objects
{
    public class BinanceApiOptions
    {
        public string BaseAddress { get; set; }
    }

    public class BinanceClientOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
        public LogLevel LogLevel { get; set; }
        public BinanceApiOptions UsdFuturesApiOptions { get; } = new BinanceApiOptions();
    }

    public class BinanceSocketClientOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
        public LogLevel LogLevel { get; set; }
        public BinanceApiOptions UsdFuturesStreamsOptions { get; } = new BinanceApiOptions();
    }
}

namespace Binance.Net.Objects.Models
{
    public class BinanceStreamEvent
    {
    }

    public class BinanceKline
    {
        public DateTime OpenTime { get; set; }
        public decimal OpenPrice { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Futures
{
    public class BinanceFuturesAccountInfo
    {
        public decimal TotalWalletBalance { get; set; }
        public decimal AvailableBalance { get; set; }
        public decimal TotalUnrealizedProfit { get; set; }
        public List<BinanceFuturesAccountAsset> Assets { get; set; }
        public List<BinancePositionDetailsUsdt> Positions { get; set; }
    }

    public class BinanceFuturesAccountAsset
    {
        public string Asset { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal AvailableBalance { get; set; }
        public decimal UnrealizedPnl { get; set; }
    }

    public class BinancePositionDetailsUsdt
    {
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
    }

    public class BinanceFuturesOrder
    {
        public long Id { get; set; }
        public string ClientOrderId { get; set; }
        public OrderStatus Status { get; set; }
    }

    public class BinanceOrderBookEntry
    {
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
    }

    public class BinanceFuturesOrderBook
    {
        public List<BinanceOrderBookEntry> Bids { get; set; }
        public List<BinanceOrderBookEntry> Asks { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Futures.Socket
{
    public class BinanceFuturesStreamOrderUpdate
    {
        public BinanceFuturesStreamOrderUpdateData UpdateData { get; set; }
    }

    public class BinanceFuturesStreamOrderUpdateData
    {
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public FuturesOrderType Type { get; set; }
        public TimeInForce TimeInForce { get; set; }
        public long OrderId { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal AveragePrice { get; set; }
        public decimal AccumulatedQuantityOfFilledTrades { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Spot.Socket
{
    public class BinanceStreamAggregatedTrade
    {
        public string Symbol { get; set; }
        public decimal Price { get; set; }
        public DateTime TradeTime { get; set; }
    }
}

namespace Binance.Net.Clients
{
    public class BinanceClient
    {
        /// <summary>
        /// Only the API key is kept and sent as X-MBX-APIKEY. Binance.Net signs requests with the
        /// secret and uses UsdFuturesApiOptions.BaseAddress; this stub ignores both.
        /// </summary>
        public static void SetDefaultOptions(Binance.Net.Objects.BinanceClientOptions options)
        {
            Exchange.ApiKey = options.ApiCredentials?.Key;
        }

        public UsdFuturesApi UsdFuturesApi { get; } = new UsdFuturesApi();
        public SpotApi SpotApi { get; } = new SpotApi();
    }

    public class UsdFuturesApi
    {
        public UsdFuturesAccount Account { get; } = new UsdFuturesAccount();
        public UsdFuturesExchangeData ExchangeData { get; } = new UsdFuturesExchangeData();
        public UsdFuturesTrading Trading { get; } = new UsdFuturesTrading();
    }

    public class UsdFuturesAccount
    {
        public Task<WebCallResult<BinanceFuturesAccountInfo>> GetAccountInfoAsync() =>
            Exchange.Call<BinanceFuturesAccountInfo>("AccountInfo", new { });
        public Task<WebCallResult<string>> StartUserStreamAsync() =>
            Exchange.Call<string>("StartUserStream", new { });
        public Task<WebCallResult<object>> KeepAliveUserStreamAsync(string listenKey) =>
            Exchange.Call<object>("KeepAliveUserStream", new { listenKey });
    }

    public class UsdFuturesExchangeData
    {
        public Task<WebCallResult<DateTime>> GetServerTimeAsync() =>
            Exchange.Call<DateTime>("ServerTime", new { });
        public Task<WebCallResult<BinanceFuturesOrderBook>> GetOrderBookAsync(string symbol, int? limit = null) =>
            Exchange.Call<BinanceFuturesOrderBook>("OrderBook", new { symbol, limit });
    }

    public class UsdFuturesTrading
    {
        /// <summary>
        /// positionSide and reduceOnly are accepted but not sent, unlike Binance.Net, which passes
        /// them to the exchange.
        /// </summary>
        public Task<WebCallResult<BinanceFuturesOrder>> PlaceOrderAsync(string symbol, OrderSide side, FuturesOrderType type, decimal? quantity, decimal? price = null,
            string positionSide = null, TimeInForce? timeInForce = null, bool? reduceOnly = null, string newClientOrderId = null) =>
            Exchange.Call<BinanceFuturesOrder>("PlaceOrder", new { symbol, side, type, quantity, price, timeInForce, newClientOrderId });
        public Task<WebCallResult<BinanceFuturesOrder>> GetOrderAsync(string symbol, long? orderId = null) =>
            Exchange.Call<BinanceFuturesOrder>("GetOrder", new { symbol, orderId });
        public Task<WebCallResult<BinanceFuturesOrder>> EditOrderAsync(string symbol, long? orderId, OrderSide side, decimal quantity, decimal price) =>
            Exchange.Call<BinanceFuturesOrder>("EditOrder", new { symbol, orderId, side, quantity, price });
        public Task<WebCallResult<BinanceFuturesOrder>> CancelOrderAsync(string symbol, long? orderId = null) =>
            Exchange.Call<BinanceFuturesOrder>("CancelOrder", new { symbol, orderId });
    }

    public class SpotApi
    {
        public SpotExchangeData ExchangeData { get; } = new SpotExchangeData();
    }

    public class SpotExchangeData
    {
        public Task<WebCallResult<List<BinanceKline>>> GetKlinesAsync(string symbol, KlineInterval interval, DateTime? startTime = null, DateTime? endTime = null, int? limit = null) =>
            Exchange.Call<List<BinanceKline>>("Klines", new { symbol, interval, startTime, endTime, limit });
    }

    public class BinanceSocketClient : IDisposable
    {
        readonly List<ClientWebSocket> _sockets = new List<ClientWebSocket>();

        /// <summary>
        /// An empty body: the options are dropped, unlike Binance.Net, where they become the
        /// defaults of socket clients created later.
        /// </summary>
        public static void SetDefaultOptions(Binance.Net.Objects.BinanceSocketClientOptions options)
        {
        }

        public BinanceSocketClient()
        {
            SpotStreams = new SpotStreams(this);
            UsdFuturesStreams = new UsdFuturesStreams(this);
        }

        public SpotStreams SpotStreams { get; }
        public UsdFuturesStreams UsdFuturesStreams { get; }

        /// <summary>Connects a stream of the exchange and hands each message to the handler until it closes.</summary>
        internal async Task<WebCallResult<bool>> Subscribe<T>(string path, Action<DataEvent<T>> handler)
        {
            var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri($"ws://{Exchange.Address}/ws/{path}"), CancellationToken.None);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                return new WebCallResult<bool>(false, new Error { Message = ex.Message });
            }
            lock (_sockets) _sockets.Add(socket);
            // The loop ends for good when the socket closes or fails, whereas Binance.Net
            // reconnects a dropped stream on its own.
            _ = Task.Run(async () =>
            {
                var buffer = new byte[8192];
                var message = new StringBuilder();
                try
                {
                    while (true)
                    {
                        var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (part.MessageType == WebSocketMessageType.Close)
                            return;
                        message.Append(Encoding.UTF8.GetString(buffer, 0, part.Count));
                        if (!part.EndOfMessage)
                            continue;
                        var data = JsonConvert.DeserializeObject<T>(message.ToString());
                        message.Clear();
                        try
                        {
                            handler?.Invoke(new DataEvent<T>(data));
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine($"Stream {path} handler exception: {ex.Message}");
                        }
                    }
                }
                catch (Exception)
                {
                    // The socket was closed or disposed.
                }
            });
            return new WebCallResult<bool>(true, null);
        }

        public async Task UnsubscribeAllAsync()
        {
            ClientWebSocket[] sockets;
            lock (_sockets) sockets = _sockets.ToArray();
            foreach (var socket in sockets)
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        public void Dispose()
        {
            lock (_sockets)
            {
                foreach (var socket in _sockets)
                    socket.Dispose();
                _sockets.Clear();
            }
        }
    }

    public class SpotStreams
    {
        readonly BinanceSocketClient _client;
        internal SpotStreams(BinanceSocketClient client) { _client = client; }

        public Task<WebCallResult<bool>> SubscribeToAggregatedTradeUpdatesAsync(string symbol, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage) =>
            _client.Subscribe("trade/" + symbol, onMessage);
    }

    public class UsdFuturesStreams
    {
        readonly BinanceSocketClient _client;
        internal UsdFuturesStreams(BinanceSocketClient client) { _client = client; }

        /// <summary>
        /// Spot and futures trades share one stream path in this stub, where Binance.Net subscribes
        /// to separate spot and futures endpoints.
        /// </summary>
        public Task<WebCallResult<bool>> SubscribeToAggregatedTradeUpdatesAsync(string symbol, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage) =>
            _client.Subscribe("trade/" + symbol, onMessage);

        /// <summary>The stand-in exchange sends order updates and the listen key's expiry; the other handlers are never called.</summary>
        public Task<WebCallResult<bool>> SubscribeToUserDataUpdatesAsync(string listenKey,
            Action<DataEvent<BinanceStreamEvent>> onLeverageUpdate, Action<DataEvent<BinanceStreamEvent>> onMarginUpdate,
            Action<DataEvent<BinanceStreamEvent>> onAccountUpdate, Action<DataEvent<BinanceFuturesStreamOrderUpdate>> onOrderUpdate,
            Action<DataEvent<BinanceStreamEvent>> onListenKeyExpired) =>
            _client.Subscribe<JObject>("user/" + listenKey, e =>
            {
                // Any event other than listenKeyExpired is read as an order update, while
                // Binance.Net picks the handler by the event type.
                if ((string)e.Data["e"] == "listenKeyExpired")
                    onListenKeyExpired?.Invoke(new DataEvent<BinanceStreamEvent>(new BinanceStreamEvent()));
                else
                    onOrderUpdate?.Invoke(new DataEvent<BinanceFuturesStreamOrderUpdate>(e.Data.ToObject<BinanceFuturesStreamOrderUpdate>()));
            });
    }
}

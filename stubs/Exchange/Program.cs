// Stand-in, on this machine, for Binance USDT futures (REST calls, aggregated trades and the user-data
// stream of stubs/Clients), for the local Coinbase BTC-USD relay (ws://localhost:6789) and for the Telegram
// Bot API's sendMessage. Not the real services: it replays a CSV of trades and keeps one USDT account.
//   dotnet run --project stubs/Exchange -- FEED.csv [wallet] [speed]
// Feed lines are `seconds,SYMBOL,price`, seconds counted from the start; negative lines are history.
// A listen key lives 60 minutes of feed time from its start or last keep-alive; then its stream gets
// listenKeyExpired and no more order updates.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

// Replays a CSV feed of trades as a local exchange. History lines, with negative seconds, only set
// last prices and the trade list. Live lines wait for their time scaled by speed, are pushed to
// the websocket streams and match resting limit orders. REST calls, streams and the listen-key
// expiry timer all take the one lock on gate.
var inv = CultureInfo.InvariantCulture;
var feed = File.ReadLines(args[0]).Select(l => l.Split(',')).Where(f => f.Length == 3 && double.TryParse(f[0], inv, out _))
    .Select(f => (sec: double.Parse(f[0], inv), sym: f[1].Trim(), price: decimal.Parse(f[2], inv))).OrderBy(f => f.sec).ToList();
decimal wallet = args.Length > 1 ? decimal.Parse(args[1], inv) : 10000;
double speed = args.Length > 2 ? double.Parse(args[2], inv) : 1;

var gate = new object();
var last = new Dictionary<string, decimal>();
var trades = new List<(DateTime time, string sym, decimal price)>();
var positions = new Dictionary<string, (decimal qty, decimal entry)>();
var orders = new Dictionary<long, Order>();
var listenKeys = new Dictionary<string, DateTime>();
var keyLife = TimeSpan.FromMinutes(60 / speed);
var streams = new List<(string key, Channel<string> queue)>();
long nextId = 1000;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add("http://localhost:6790");
app.Urls.Add("http://localhost:6789");
app.UseWebSockets();

void Push(string key, object message)
{
    var text = JsonSerializer.Serialize(message);
    foreach (var s in streams.Where(s => s.key == key))
        s.queue.Writer.TryWrite(text);
}

IResult Fail(int code, string message) => Results.Json(new { code, message }, statusCode: 400);

// A quantity bought (+) or sold (-) at price: realized profit goes to the wallet.
void Book(string sym, decimal q, decimal price)
{
    var (held, entry) = positions.GetValueOrDefault(sym);
    if (held * q < 0)
        wallet += Math.Min(Math.Abs(q), Math.Abs(held)) * (price - entry) * Math.Sign(held);
    var now = held + q;
    entry = now == 0 ? 0 : held * q >= 0 ? (held * entry + q * price) / now : Math.Sign(now) == Math.Sign(held) ? entry : price;
    positions[sym] = (now, entry);
}

void Update(Order o, string status)
{
    o.Status = status;
    Console.WriteLine($"{status} {o.Type} {o.Side} {o.Symbol} {o.Quantity}" + (o.Type == "Limit" ? $" @{o.Price}" : "") + $" id={o.Id}" + (status == "Filled" ? $" filled @{o.AveragePrice}" : ""));
    foreach (var key in listenKeys.Keys)
        Push("user/" + key, new { UpdateData = o });
}

void Fill(Order o, decimal price)
{
    o.AveragePrice = price;
    o.AccumulatedQuantityOfFilledTrades = o.Quantity;
    Book(o.Symbol, o.Side == "Buy" ? o.Quantity : -o.Quantity, price);
    Update(o, "Filled");
}

// A resting limit order fills when the last price reaches it.
void Match(Order o)
{
    if (o.Status == "New" && last.TryGetValue(o.Symbol, out var p) && (o.Side == "Buy" ? p <= o.Price : p >= o.Price))
        Fill(o, o.Price);
}

void Trade(DateTime time, string sym, decimal price, bool live)
{
    lock (gate)
    {
        last[sym] = price;
        trades.Add((time, sym, price));
        if (!live) return;
        if (sym == "BTC-USD")
            Push("relay", new { type = "ticker", product_id = sym, price = price.ToString(inv), time = time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
        else
            Push("trade/" + sym, new { Symbol = sym, Price = price, TradeTime = time });
        foreach (var o in orders.Values.Where(o => o.Symbol == sym).ToList())
            Match(o);
    }
}

IResult Api(string call, JsonNode a)
{
    decimal Dec(string name) => a[name]?.GetValue<decimal>() ?? 0;
    var sym = (string)a["symbol"];
    Order Open() => orders.GetValueOrDefault((long?)a["orderId"] ?? 0) is { Status: "New" } o && o.Symbol == sym ? o : null;
    switch (call)
    {
        case "ServerTime":
            return Results.Json(DateTime.UtcNow);
        case "AccountInfo":
            var pnl = positions.Sum(p => p.Value.qty * (last[p.Key] - p.Value.entry));
            return Results.Json(new
            {
                TotalWalletBalance = wallet, AvailableBalance = wallet + pnl, TotalUnrealizedProfit = pnl,
                Assets = new[] { new { Asset = "USDT", WalletBalance = wallet, AvailableBalance = wallet + pnl, UnrealizedPnl = pnl } },
                Positions = positions.Where(p => p.Value.qty != 0).Select(p => new { Symbol = p.Key, Quantity = p.Value.qty }),
            });
        case "StartUserStream":
            var key = Guid.NewGuid().ToString("N");
            listenKeys[key] = DateTime.UtcNow + keyLife;
            return Results.Json(key);
        case "KeepAliveUserStream":
            if (!listenKeys.ContainsKey((string)a["listenKey"]))
                return Fail(-1125, "This listenKey does not exist.");
            listenKeys[(string)a["listenKey"]] = DateTime.UtcNow + keyLife;
            return Results.Json(new { });
        case "Klines":
            var start = a["startTime"]?.GetValue<DateTime>() ?? DateTime.MinValue;
            var end = a["endTime"]?.GetValue<DateTime>() ?? DateTime.MaxValue;
            // Klines carry only the open time and open price of each minute that had trades, while
            // Binance klines also give high, low, close and volume.
            return Results.Json(trades.Where(t => t.sym == sym).GroupBy(t => t.time.AddTicks(-(t.time.Ticks % TimeSpan.TicksPerMinute)))
                .Where(g => g.Key >= start && g.Key <= end).Select(g => new { OpenTime = g.Key, OpenPrice = g.First().price }));
    }
    if (!last.TryGetValue(sym ?? "", out var price))
        return Fail(-1121, "Invalid symbol.");
    switch (call)
    {
        case "OrderBook":
            // The book has one level on each side, 0.1 from the last price with quantity 1, unlike
            // Binance, which returns the real depth.
            return Results.Json(new { Bids = new[] { new { Price = price - 0.1m, Quantity = 1m } }, Asks = new[] { new { Price = price + 0.1m, Quantity = 1m } } });
        case "PlaceOrder":
            if (Dec("quantity") <= 0)
                return Fail(-4003, "Quantity less than or equal to zero.");
            var order = new Order
            {
                Id = nextId++, ClientOrderId = (string)a["newClientOrderId"], Symbol = sym, Side = (string)a["side"], Type = (string)a["type"],
                TimeInForce = (string)a["timeInForce"] ?? "GoodTillCanceled", Quantity = Dec("quantity"), Price = Dec("price"),
            };
            orders[order.Id] = order;
            if (order.Type == "Market")
                Fill(order, price);
            else
            {
                Update(order, "New");
                Match(order);
            }
            return Results.Json(order);
        case "GetOrder":
            return orders.TryGetValue((long?)a["orderId"] ?? 0, out var known) ? Results.Json(known) : Fail(-2013, "Order does not exist.");
        case "EditOrder":
            if (Open() is not { } edited)
                return Fail(-2013, "Order does not exist.");
            edited.Price = Dec("price");
            edited.Quantity = Dec("quantity");
            Console.WriteLine($"Edited {edited.Side} {sym} {edited.Quantity} @{edited.Price} id={edited.Id}");
            Match(edited);
            return Results.Json(edited);
        case "CancelOrder":
            if (Open() is not { } cancelled)
                return Fail(-2013, "Order does not exist.");
            Update(cancelled, "Canceled");
            return Results.Json(cancelled);
    }
    return Fail(-1000, "Unknown call " + call);
}

app.MapPost("/api/{call}", async (string call, HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body) ?? new JsonObject();
    // Only a non-empty API-key header is needed here; Binance also checks the key itself and the
    // request signature.
    if (string.IsNullOrEmpty(ctx.Request.Headers["X-MBX-APIKEY"]))
        return Fail(-2015, "Invalid API-key, IP, or permissions for action.");
    lock (gate) return Api(call, body);
});

// Each stream sends what is pushed to its key until the client closes it.
async Task Serve(HttpContext ctx, string key)
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var stream = (key, queue: Channel.CreateUnbounded<string>());
    lock (gate) streams.Add(stream);
    var closed = ws.ReceiveAsync(new byte[256], CancellationToken.None);
    try
    {
        while (await Task.WhenAny(stream.queue.Reader.WaitToReadAsync().AsTask(), closed) != closed)
            while (stream.queue.Reader.TryRead(out var text))
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    catch (Exception)
    {
        // The client went away.
    }
    lock (gate) streams.Remove(stream);
}

app.Map("/ws/trade/{symbol}", (string symbol, HttpContext ctx) => Serve(ctx, "trade/" + symbol));
app.Map("/ws/user/{listenKey}", (string listenKey, HttpContext ctx) =>
{
    bool known;
    lock (gate) known = listenKeys.ContainsKey(listenKey);
    if (known) return Serve(ctx, "user/" + listenKey);
    ctx.Response.StatusCode = 401;
    return Task.CompletedTask;
});
app.Map("/", (HttpContext ctx) => Serve(ctx, "relay"));

app.MapPost("/bot{token}/sendMessage", async (HttpContext ctx) =>
{
    var m = await JsonNode.ParseAsync(ctx.Request.Body);
    Console.WriteLine($"Telegram to {m["chat_id"]}: {m["text"]}");
    return Results.Json(new
    {
        ok = true,
        result = new { message_id = 1, date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), chat = new { id = m["chat_id"], type = "private" }, text = (string)m["text"] },
    });
});

await app.StartAsync();
using var expiry = new Timer(_ =>
{
    lock (gate)
        foreach (var key in listenKeys.Where(k => k.Value < DateTime.UtcNow).Select(k => k.Key).ToList())
        {
            listenKeys.Remove(key);
            Console.WriteLine($"Listen key {key} expired");
            Push("user/" + key, new { e = "listenKeyExpired" });
        }
}, null, 1000, 1000);
var begin = DateTime.UtcNow;
Console.WriteLine($"Exchange started at {begin:yyyy-MM-dd HH:mm:ss}Z with {feed.Count} feed lines, wallet {wallet}, speed {speed}.");
foreach (var (sec, sym, price) in feed)
{
    if (sec >= 0)
    {
        var wait = begin.AddSeconds(sec / speed) - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait);
    }
    Trade(begin.AddSeconds(sec), sym, price, sec >= 0);
}
Console.WriteLine("Feed done.");
await app.WaitForShutdownAsync();

class Order
{
    public long Id { get; set; }
    public long OrderId => Id;
    public string ClientOrderId { get; set; }
    public string Symbol { get; set; }
    public string Side { get; set; }
    public string Type { get; set; }
    public string TimeInForce { get; set; }
    public string Status { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public decimal AveragePrice { get; set; }
    public decimal AccumulatedQuantityOfFilledTrades { get; set; }
}

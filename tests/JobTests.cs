/*
 * Runs the worker end to end against a local exchange started from feed lines, with Binance and
 * the Coinbase relay replaced by it. Each test configures a strategy through Configure, starts a
 * StandInExchange, and then either logs in through Broker so that quotes arrive from the streams,
 * or hands quotes straight to ExecQuote. It then checks item state and the exchange position.
 * Global.workStrategy, Global.agent and Global.quoteSymbols are shared static state, so a test
 * sets them before use. A Recorder takes the strategy's place where only the quotes matter. Feed
 * seconds count from the exchange start, so tests that need a wall-clock minute compute the offset
 * from DateTime.UtcNow.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using arxWorker;
using Xunit;
using static arxWorker.Tests.Worker;

namespace arxWorker.Tests
{
    // One test for each thing the worker does, through the program's own classes against stubs/Exchange.
    public class JobTests
    {
        /// <summary>
        /// This is a fixed UTC day for quotes given straight to a strategy, so minute marks in the
        /// assertions do not depend on when the test runs.
        /// </summary>
        static readonly DateTime Day = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public async Task LoginQuotesAndLogout()
        {
            // Prices tell the line: BTCUSDT 1000 + second, ETHUSDT 2000 + second.
            var feed = Enumerable.Range(6, 120).SelectMany(i => new[] { $"{i * 10},BTCUSDT,{1000 + i * 10}", $"{i * 10},ETHUSDT,{2000 + i * 10}" });
            // i runs from 6 to 125, so a BTC and ETH pair trades every 10 feed seconds, from
            // second 60 to second 1250.
            using var exchange = new StandInExchange(feed, 30);

            Configure("StgJustTrade", new { 交易貨幣 = "BTC" });
            var recorder = new Recorder();
            Global.workStrategy = recorder;
            Assert.True(await Broker.DoLogin());
            Assert.Equal(new[] { "BTCUSDT" }, Global.quoteSymbols);
            await Until(() => recorder.Quotes("BTCUSDT").Length >= 3);
            await Broker.DoLogout();
            var quotes = recorder.Quotes("BTCUSDT");
            // There is one quote per minute: the number of distinct minute numbers (ticks divided
            // by ticks per minute) must equal the quote count.
            Assert.Equal(quotes.Length, quotes.Select(q => q.timestamp.Ticks / TimeSpan.TicksPerMinute).Distinct().Count());
            // After the first, each is the first trade of its minute.
            Assert.All(quotes.Skip(1), q => Assert.True(q.timestamp.Second < 10));
            // Trades keep flowing, so finding no new quotes 2.5 s after logout shows that the
            // streams were closed.
            await Task.Delay(2500);
            Assert.Equal(quotes.Length, recorder.Quotes("BTCUSDT").Length);

            Configure("StgJustTrade", new { 交易貨幣 = "ETHBTC" });
            recorder = new Recorder();
            Global.workStrategy = recorder;
            await Broker.DoLogin();
            // ETHBTC is built from two legs, so login subscribes both of them, ETHUSDT first.
            Assert.Equal(new[] { "ETHUSDT", "BTCUSDT" }, Global.quoteSymbols);
            await Until(() => recorder.Quotes("ETHBTC").Length >= 3);
            await Broker.DoLogout();
            // The recorder sees only the derived ETHBTC quotes, never the USDT legs.
            Assert.DoesNotContain(recorder.quotes, q => q.symbol != "ETHBTC");
            // After the first, both halves are the first trades of the same minute.
            Assert.All(recorder.Quotes("ETHBTC").Skip(1), q => Assert.Equal(q.price - 2000, q.price2 - 1000));
        }

        [Fact]
        public async Task PremiumIndexPairsBinanceAndCoinbase()
        {
            var feed = Enumerable.Range(6, 90).SelectMany(i => new[] { $"{i * 10},BTCUSDT,{30000 + i}", $"{i * 10},BTC-USD,{29993 + i}" });
            using var exchange = new StandInExchange(feed, 10);

            Configure("StgPIndex", new { 交易貨幣 = "BTC" });
            var recorder = new Recorder();
            Global.workStrategy = recorder;
            await Broker.DoLogin();
            await Until(() => recorder.Quotes("PINDEX").Length >= 1);
            await Broker.DoLogout();
            var index = recorder.Quotes("PINDEX")[0];
            // price is the BTCUSDT leg (30000 + i) and price2 the BTC-USD leg (29993 + i). A gap
            // of exactly 7 shows that both come from the same step i.
            Assert.Equal(7, index.price - index.price2);
        }

        [Fact]
        public async Task BreakoutLinesEnterStopAndTakeProfitAtTheExchange()
        {
            // One live trade, at half a minute that draws no line, fills the take-profit order. It
            // comes 10 s after the start but 1.5 hours of feed time later, after the user stream's
            // listen key has expired once (60 minutes of feed time).
            var now = DateTime.UtcNow;
            // With s as now's second, the added seconds are 90 - s + 30 = 120 - s. That brings
            // fill to second 0 of a minute, keeping the fraction, between 91 and 92 minutes ahead.
            var fill = now.AddMinutes(90).AddSeconds(90 - now.Second + 30);
            // With BD線每n分 = 5, a minute whose count from midnight is a multiple of 5 is moved one
            // minute on, e.g. 10:15 becomes 10:16.
            if ((fill.Hour * 60 + fill.Minute) % 5 == 0) fill = fill.AddMinutes(1);
            var sec = (int)(fill - now).TotalSeconds;
            // The -60 history line gives BTCUSDT a last price of 100 before anything goes live.
            using var exchange = new StandInExchange(new[] { "-60,BTCUSDT,100", $"{sec},BTCUSDT,120" }, sec / 10.0);

            var stg = (StgBDS)Configure("StgBDS", new
            {
                交易貨幣 = "BTC", BD線畫線日 = "每n分", BD線每n分 = 5, 固定口數 = 1, 停損比 = "2%", 最多停損次數 = 1, 限價停利單 = true,
            });
            await Broker.DoLogin();
            // The quote of 100 at 10:00 draws the line. The quote of 101 at 10:01 reaches the long
            // target, 100 + 1%, and opens one lot with an exchange order id.
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10), 100));
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10).AddMinutes(1), 101));
            var first = (StgItemBDS)stg.listStgItem[0];
            Assert.Equal(1, first.部位);
            Assert.NotEqual(0, first.orderId);
            // The drop to 98 at 10:02 takes the long out at its 2% stop. With 最多停損次數 = 1 the item
            // stops and its order id is cleared.
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10).AddMinutes(2), 98));
            Assert.Equal((enum狀態.停止, 1, "多停損", 0L), (first.狀態, first.停損次數, first.出場, first.orderId));

            // 10:05 is the next 5-minute mark, so a second item is drawn. Entering at 101 puts its
            // take-profit at 101 × 1.1 = 111.1, the rule that RuleTests checks.
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10).AddMinutes(5), 100));
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10).AddMinutes(6), 101));
            Assert.Equal(2, stg.listStgItem.Count);
            var second = (StgItemBDS)stg.listStgItem[1];
            Assert.Equal(111.1m, second.直接停利價);
            // The take-profit rests at the exchange, where a sell limit fills once the last price
            // reaches 111.1. The live trade at 120 does that, and the item stops only when that
            // fill reaches the worker.
            await Until(() => second.狀態 == enum狀態.停止);
            await Broker.DoLogout();
            Assert.Equal(("多直停", 0), (second.出場, second.部位));
            // One lot was bought on entry and sold at the take-profit, so the net BTCUSDT position
            // is flat.
            Assert.Equal(0, await Position("BTCUSDT"));
        }

        [Fact]
        public async Task JustTradeHoldsTheFixedCount()
        {
            // The history line gives BTCUSDT a last price without any live trade, so market orders
            // have a price to fill at.
            using var exchange = new StandInExchange(new[] { "-60,BTCUSDT,30000" });
            var stg = Configure("StgJustTrade", new { 交易貨幣 = "BTC", 固定口數 = 2 });
            await stg.ExecQuote(Q("BTCUSDT", DateTime.UtcNow, 30000));
            // Two fixed lots are 0.002 BTC, so one lot is 0.001.
            Assert.Equal(0.002m, await Position("BTCUSDT"));
            stg.固定口數 = -1;
            await stg.ExecQuote(Q("BTCUSDT", DateTime.UtcNow, 30000));
            // Setting the count to -1 takes the position from +0.002 to -0.001.
            Assert.Equal(-0.001m, await Position("BTCUSDT"));
        }

        [Fact]
        public async Task MovingAveragesFromKlinesThenChangePositionAtTheEntryTime()
        {
            // ETH 2000 + 10d and BTC 30000 + 100d at 16:00:30 of each of the days d before today.
            var now = DateTime.UtcNow;
            var feed = Enumerable.Range(1, 4).SelectMany(d =>
            {
                // These times lie before now, so every line is negative and loaded as history,
                // which is what klines are built from.
                var sec = (int)(now.Date.AddDays(-d).AddHours(16).AddSeconds(30) - now).TotalSeconds;
                return new[] { $"{sec},ETHUSDT,{2000 + 10 * d}", $"{sec},BTCUSDT,{30000 + 100 * d}" };
            });
            using var exchange = new StandInExchange(feed);

            var stg = Configure("StgMA", new { 交易貨幣 = "ETHBTC", 進場時間 = 1600, 貨幣均線M日 = 2, 相對均線N日 = 2, 固定口數 = 1 });
            await Broker.DoLogin();
            // PreData reads the daily prices from klines. With both day counts at 2, the averages
            // cover days 1 and 2: ETH (2010 + 2020) / 2 = 2015 and BTC (30100 + 30200) / 2 =
            // 30150.
            await stg.PreData();
            await Broker.DoLogout();
            var sti = (StgItemMA)stg.listStgItem[0];
            Assert.Equal((2015m, 30150m), (sti.均線ETH, sti.均線BTC));

            // At the entry time 16:00, ETH at 3000 stands above its 2015 average and BTC at 20000
            // below its 30150 one. The item moves to ETH and one lot, 0.001 ETHUSDT, is bought.
            await stg.ExecQuote(Q("ETHBTC", now.Date.AddHours(16), 3000, 20000));
            Assert.Equal(enum貨幣2.ETH, sti.幣別);
            Assert.Equal(0.001m, await Position("ETHUSDT"));
        }

        [Fact]
        public async Task PremiumIndexTradesOnTheSpread()
        {
            using var exchange = new StandInExchange(new[] { "-60,BTCUSDT,30000" });
            var stg = (StgPIndex)Configure("StgPIndex", new { 交易貨幣 = "BTC", 每N分 = 1, 正價差空 = "20", 策略方向 = "多空都作", 固定口數 = 1, 現金部位 = 1000 });
            var t = Day.AddHours(10);
            await stg.ExecQuote(Q("BTCUSDT", t, 30000));
            // The spread is 30030 - 30000 = 30, past 正價差空 = 20, so one lot is sold short.
            await stg.ExecQuote(Q("PINDEX", t.AddSeconds(1), 30030, 30000));
            Assert.Equal(-0.001m, await Position("BTCUSDT"));

            stg.策略方向 = enum策略方向.只作多;
            // With longs only, the same spread of 30 cannot hold a short, so the short is closed
            // and the item ends empty.
            await stg.ExecQuote(Q("BTCUSDT", t.AddMinutes(1), 30000));
            await stg.ExecQuote(Q("PINDEX", t.AddMinutes(1).AddSeconds(1), 30030, 30000));
            Assert.Equal(0, await Position("BTCUSDT"));
            Assert.Equal(enum狀態.空手, stg.listStgItem[0].狀態);
        }

        [Fact]
        public async Task SmartLimitChasesTheBookAndRefusedMarketOrderReturnsEmpty()
        {
            // A rising market: a resting buy at the best bid never fills by itself.
            using var exchange = new StandInExchange(new[] { "-10,BTCUSDT,30000" }.Concat(Enumerable.Range(1, 30).Select(i => $"{i},BTCUSDT,{30000 + i}")));
            // Prices rise by 1 each second and the bid is last - 0.1, so a buy resting at the bid
            // never meets a trade at or below its price.
            var stg = Configure("StgJustTrade", new { 交易貨幣 = "BTC", 等單時間 = 2 });
            var log = new StringWriter();
            var stdout = Console.Out;
            // The captured writer is synchronized because log lines may come from other threads.
            // The finally block restores the console for later tests.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                var id = await Global.agent.DoSmartLimitOrder(new ClsOrder { coin = "BTC", basecoin = "USDT", qty = 0.001m, price = 30000 });
                Assert.NotEqual("", id);
                Assert.Equal(0.001m, await Position("BTCUSDT"));
                // The log shows that the order was modified while it chased the rising price.
                Assert.Contains("modified BTCUSDT", log.ToString());

                // XRPUSDT has no last price, so the exchange rejects it as an invalid symbol
                // before numbering it. The agent then returns "" and logs the exception.
                Assert.Equal("", await Global.agent.DoMarketOrder(new ClsOrder { coin = "XRP", basecoin = "USDT", qty = 1 }));
                Assert.Contains("DoMarketOrder exception", log.ToString());

                // Cancelled outside while it chases: the exchange numbers orders from 1000.
                stg.等單時間 = 0;
                // The refused XRP order took no number, so after the first chase's order 1000 this
                // chase's order is expected to be 1001.
                var chase = Global.agent.DoSmartLimitOrder(new ClsOrder { coin = "BTC", basecoin = "USDT", qty = 0.001m, price = 30000 });
                // The 1.5 s delay lets the order reach the exchange before it is cancelled from
                // outside.
                await Task.Delay(1500);
                await Global.agent.DoCancelOrder("BTCUSDT", "1001");
                // Racing against a 10 s delay makes a chase that never ends fail the test instead
                // of hanging it. A cancelled chase must return "".
                Assert.Same(chase, await Task.WhenAny(chase, Task.Delay(10000)));
                Assert.Equal("", await chase);
            }
            finally
            {
                Console.SetOut(stdout);
            }
        }

        [Fact]
        public async Task SavedStateReloadsAtTheNextStart()
        {
            // No exchange: the order fails, the trade is still recorded.
            var parameters = new { 交易貨幣 = "BTC", BD線畫線日 = "每n分", 固定口數 = 1, 現金部位 = 1000 };
            var stg = Configure("StgBDS", parameters);
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10), 100));
            // The quote of 101 at 10:01 reaches the long target above the base of 100 and records
            // a BUY of one lot, 0.001 BTC at 101.
            await stg.ExecQuote(Q("BTCUSDT", Day.AddHours(10).AddMinutes(1), 101));

            // With fresh: false, a second strategy is built from what the first one saved instead
            // of starting empty.
            var loaded = Configure("StgBDS", parameters, fresh: false);
            Assert.NotSame(stg, loaded);
            var sti = Assert.IsType<StgItemBDS>(Assert.Single(loaded.listStgItem));
            Assert.Equal((100m, 1, 101m), (sti.基準價, sti.部位, sti.目標多));
            Assert.Equal("BUY", Assert.Single(loaded.listTrade).動作);
            // Cash falls by 0.001 × 101 = 0.101.
            Assert.Equal(1000 - 0.101m, loaded.現金部位);
        }
    }
}

/*
 * Checks the rules the jobs rest on by giving quotes straight to strategies or to the broker's
 * quote gate, with no exchange running. Each test builds its strategy through Configure and drives
 * it with hand-made times on a fixed Monday. It then reads item levels, positions and order sizes.
 * Settings are changed between steps to show which rule decides the outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using arxWorker;
using Xunit;
using static arxWorker.Tests.Worker;

namespace arxWorker.Tests
{
    // The rules that the jobs rest on; no exchange runs, so orders fail and are only recorded.
    public class RuleTests
    {
        static readonly DateTime Monday = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void QuoteGateTakesTheMinuteAfterTheOffset()
        {
            Configure("StgJustTrade", new { 交易貨幣 = "BTC" });
            Global.quoteSymbols = new[] { "BTCUSDT" };
            var recorder = new Recorder { requiredOffset = 30 };
            Global.workStrategy = recorder;
            var t = Monday.AddHours(10);
            foreach (var s in new[] { 10, 20, 40, 80, 95 })
                Global.agent.broker.執行報價(Q("BTCUSDT", t.AddSeconds(s), s));
            // With an offset of 30 s, a quote passes when its time less 30 s falls in a new
            // minute. 10 s and 20 s both map into 9:59, so only 10 passes. 40 maps to 10:00:10 and
            // passes, 80 maps to 10:00:50 in the same minute, and 95 maps to 10:01:05 and passes.
            Assert.Equal(new decimal[] { 10, 40, 95 }, recorder.quotes.Select(q => q.price));
        }

        [Fact]
        public async Task BreakoutLineDayRuleAndFilterDistance()
        {
            var stg = (StgBDS)Configure("StgBDS", new { 交易貨幣 = "BTC", BD線畫線日 = "星期一", BD線開盤時間 = 1000, BD線濾網點 = 5 });
            async Task<int> Open(DateTime day, decimal price)
            {
                stg.Start();
                await stg.ExecQuote(Q("BTCUSDT", day.AddHours(10), price));
                return stg.listStgItem.Count;
            }
            // Tuesday is not the line day, so nothing opens. Monday then opens the first item at
            // 100.
            Assert.Equal(0, await Open(Monday.AddDays(1), 100));
            Assert.Equal(1, await Open(Monday, 100));
            // A week on, 100.5 is within 5 points of the line at 100, so no item opens. At 106,
            // two weeks on, the price is 6 away and a second one opens.
            Assert.Equal(1, await Open(Monday.AddDays(7), 100.5m));
            Assert.Equal(2, await Open(Monday.AddDays(14), 106));
            stg.BD線畫線日 = enum日周期.星期日;
            // Monday plus 6 days is the Sunday that the new rule picks.
            Assert.Equal(3, await Open(Monday.AddDays(6), 200));
        }

        [Fact]
        public async Task PremiumIndexQuoteTimeAndLeverageSizing()
        {
            var stg = (StgPIndex)Configure("StgPIndex", new
            {
                交易貨幣 = "BTC", 每N分 = 15, 分偏移 = -2, 策略方向 = "多空都作", 正價差空 = "20",
                部位管理 = "槓桿", 槓桿倍數 = 5, 現金部位 = 1000, 最大金額 = 3000,
            });
            var sti = stg.listStgItem[0];
            async Task Minute(int minute, decimal spread)
            {
                var t = Monday.AddHours(10).AddMinutes(minute);
                await stg.ExecQuote(Q("BTCUSDT", t, 30000));
                await stg.ExecQuote(Q("PINDEX", t.AddSeconds(1), 30000 + spread, 30000));
            }
            await Minute(5, 30);
            Assert.Equal(0, sti.部位);
            // 10:13 with 15 minutes less 2: capital 1000 × 5 capped at 3000 buys 3000 / 30 lots.
            await Minute(13, 30);
            Assert.Equal((-1, 100m), (sti.部位, sti.下單數));
            // Minute 28 is the next slot (13 + 15), and a zero spread leaves the short open.
            await Minute(28, 0);
            Assert.Equal(-1, sti.部位);

            stg.策略方向 = enum策略方向.只作多;
            // In long-only mode, the spread of 30 at minute 43 closes the short instead of keeping
            // it.
            await Minute(43, 30);
            Assert.Equal(0, sti.部位);
            // The minimum amount wins over leverage.
            stg.策略方向 = enum策略方向.多空都作;
            stg.最大金額 = 0;
            stg.最小金額 = 9000;
            // Leverage gives 1000 × 5 = 5000, below the 9000 minimum, so the order is 9000 / 30 =
            // 300 lots.
            await Minute(58, 30);
            Assert.Equal((-1, 300m), (sti.部位, sti.下單數));
        }

        [Fact]
        public void BreakoutLevelsInPercentOrPoints()
        {
            var stg = (StgBDS)Configure("StgBDS", new { 交易貨幣 = "BTC", 停損比 = "20", 移停拉回比 = "1%" });
            var sti = (StgItemBDS)stg.CreateStgItem(Monday, 100);
            sti.基準價 = 100;
            sti.極值 = 200;
            sti.部位 = 1;
            // "20" without % counts points and "1%" a percentage. The long target is 101 = 100 +
            // 1%, the take-profit 111.1 = 101 × 1.1, the stop 81 = 101 - 20, the trailing start
            // 106.05 = 101 × 1.05 and the pullback 198 = 200 × 0.99.
            Assert.Equal((101m, 111.1m, 81m, 106.05m, 198m), (sti.目標多, sti.直接停利價, sti.停損價, sti.啟動移停價, sti.移停拉回價));
            sti.部位 = -1;
            // The short mirrors the long: 99, then 99 × 0.9 = 89.1, 99 + 20 = 119, 99 × 0.95 =
            // 94.05 and 200 × 1.01 = 202.
            Assert.Equal((99m, 89.1m, 119m, 94.05m, 202m), (sti.目標空, sti.直接停利價, sti.停損價, sti.啟動移停價, sti.移停拉回價));
        }
    }
}

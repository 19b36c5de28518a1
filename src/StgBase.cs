/*
 * Turns a strategy's position changes into recorded, charged and sent trades. DoBuyOrder,
 * DoSellOrder, DoSquare and DoChangePosition set an item's 部位 and pass a signed lot count to 交易.
 * 交易 adds a ClsTradeRecord through PrepareTrade口數, moves 現金部位 by the trade's value and cost, then
 * sends the order with DoExecTrade. Lot sizes come from 計算口數, either fixed or leveraged on the
 * equity from 計算浮動淨值.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace arxWorker
{
    /// <summary>
    /// Base of every strategy: the parameters the settings set, the items and trades, the orders
    /// they send through Global.agent, and the state saved to &lt;strategy class&gt;.json.
    /// </summary>
    public class StgBase
    {
        public string 版本 { get; set; }
        public string 交易貨幣 { get; set; }
        public string 基礎貨幣 { get; set; }
        public string 模式 { get; set; }
        public decimal 現金部位 { get; set; }
        public decimal 資金淨值 { get; set; }
        public decimal 固定口數 { get; set; }
        public enum部位管理 部位管理 { get; set; }
        public decimal 槓桿倍數 { get; set; }
        public decimal 交易成本 { get; set; }  // percent of each trade's value
        public decimal 等單時間 { get; set; }  // seconds a smart limit order waits; 0 trades by market
        public int 部位即時調整 { get; set; }  // countdown of re-sizing trades

        public List<StgItemBase> listStgItem { get; set; } = new List<StgItemBase>();
        public List<ClsTradeRecord> listTrade { get; set; } = new List<ClsTradeRecord>();
        public List<int> requiredTicks { get; set; } = new List<int>();  // hhmm
        public decimal requiredOffset { get; set; }                     // seconds

        public virtual bool PremiumIndex => false;

        /// <summary>
        /// Auto writes a $type only where an item's class differs from the declared StgItemBase, so
        /// saved items reload as their own class; Replace makes loading swap in new lists instead
        /// of adding to the existing ones.
        /// </summary>
        static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented,
        };
        readonly object _storeLock = new object();

        /// <summary>
        /// Links each item back to this strategy, since xStg is JsonIgnore'd and is null on loaded
        /// items; an override needs the base call for that.
        /// </summary>
        public virtual void Start()
        {
            if (string.IsNullOrEmpty(基礎貨幣))
                基礎貨幣 = Global.baseCoin;
            foreach (var sti in listStgItem)
                sti.xStg = this;
        }

        public virtual Task PreData()
        {
            return Task.CompletedTask;
        }

        public virtual Task ExecQuote(QuoteEntry qe)
        {
            return Task.CompletedTask;
        }

        public virtual bool IsLimitEnabled()
        {
            return false;
        }

        public virtual void ApplyOrderUpdate(long orderId, string state, decimal price, decimal filled)
        {
        }

        public void AddRequiredTick(int hhmm)
        {
            requiredTicks.Add(hhmm);
        }

        // The item class is named after the strategy: StgXxx -> StgItemXxx.
        public StgItemBase CreateStgItem(DateTime ts, decimal price)
        {
            // Every "Stg" in the full name is replaced; when no class has the resulting name, type
            // is null and CreateInstance throws.
            var type = Type.GetType(GetType().FullName.Replace("Stg", "StgItem"));
            var sti = (StgItemBase)Activator.CreateInstance(type);
            sti.xStg = this;
            sti.編號 = listStgItem.Count + 1;
            sti.啟動 = true;
            sti.狀態 = enum狀態.空手;
            sti.部位 = 0;
            sti.啟動時間 = ts.ToString("yyyy-MM-dd HH:mm:ss");
            // The size comes from equity at this price, counted before the new item joins the
            // list.
            sti.下單數 = 計算口數(計算浮動淨值(price), price);
            listStgItem.Add(sti);
            return sti;
        }

        public void AddStgInfo(StgItemBase sti, string msg)
        {
            Global.AddInfo($"[{GetType().Name}-{sti.編號}] {msg}");
        }

        public Task StopStgItem(StgItemBase sti, DateTime ts)
        {
            sti.啟動 = false;
            sti.狀態 = enum狀態.停止;
            AddStgInfo(sti, $"策略停止 {ts:yyyy-MM-dd HH:mm:ss}");
            return Task.CompletedTask;
        }

        public async Task DoBuyOrder(StgItemBase sti, int n, QuoteEntry qe, string 狀態)
        {
            sti.部位 = n;
            sti.狀態 = enum狀態.作多;
            // Trades n × 下單數 lots whatever the item held before, so n = 1 with 下單數 4 buys 4;
            // DoSellOrder does the same with the sign turned.
            await 交易(sti, 交易貨幣, n * sti.下單數, qe, 狀態);
        }

        public async Task DoSellOrder(StgItemBase sti, int n, QuoteEntry qe, string 狀態)
        {
            sti.部位 = -n;
            sti.狀態 = enum狀態.作空;
            await 交易(sti, 交易貨幣, -n * sti.下單數, qe, 狀態);
        }

        // Cancels a resting order and trades the position back to flat.
        public async Task DoSquare(StgItemBase sti, QuoteEntry qe, string 狀態)
        {
            if (sti.orderId != 0)
            {
                await Global.agent.DoCancelOrder(交易貨幣 + 基礎貨幣, sti.orderId.ToString());
                sti.orderId = 0;
            }
            // The opposite of what is held: long 1 with 下單數 4 gives -4, a sell of 4; flat gives 0,
            // and 交易 then sends nothing.
            decimal 口數 = -sti.部位 * sti.下單數;
            sti.部位 = 0;
            sti.狀態 = enum狀態.空手;
            sti.出場 = 狀態;
            await 交易(sti, 交易貨幣, 口數, qe, 狀態);
        }

        // Sells the held coin and buys the new one; ETH trades at price, BTC at price2, and USDT
        // holds nothing.
        public async Task DoChangePosition(StgItemBase sti, QuoteEntry qe, enum貨幣2 from, enum貨幣2 to)
        {
            // Leaving USDT sells nothing; otherwise the sale is 部位 × 下單數 lots of the old coin at
            // its price from 幣價.
            if (from != enum貨幣2.USDT)
                await 交易(sti, from.ToString(), -sti.部位 * sti.下單數, 幣價(qe, from), "賣出");
            sti.部位 = 0;
            sti.下單數 = 0;
            if (to != enum貨幣2.USDT)
            {
                var q = 幣價(qe, to);
                // The new size uses the cash left after the sale: in leverage mode, 10000 at 2500
                // with 槓桿倍數 1 and unitSize 1 buys 4 lots.
                sti.下單數 = 計算口數(現金部位, q.price);
                sti.部位 = 1;
                await 交易(sti, to.ToString(), sti.下單數, q, "買入");
            }
        }

        QuoteEntry 幣價(QuoteEntry qe, enum貨幣2 coin)
        {
            // BTC with base USDT gives BTCUSDT at price2; any other coin takes price.
            return new QuoteEntry { symbol = coin + 基礎貨幣, timestamp = qe.timestamp, price = coin == enum貨幣2.BTC ? qe.price2 : qe.price };
        }

        // Records and sends one trade, paid out of 現金部位 with its cost.
        async Task 交易(StgItemBase sti, string coin, decimal 口數, QuoteEntry qe, string 狀態)
        {
            ClsTradeRecord tr = PrepareTrade口數(sti, coin, 口數, qe, 狀態);
            if (tr == null) return;
            // A positive 口數 buys and lowers cash by its value, and a negative one sells and raises
            // it; the cost is charged on either side, so 2 lots at 100 with 交易成本 0.1 and unitSize
            // 1 cost 0.2.
            現金部位 -= 口數 * qe.price * Global.unitSize;
            現金部位 -= Math.Abs(口數) * qe.price * Global.unitSize * 交易成本 * 0.01M;
            await DoExecTrade(tr);
        }

        public ClsTradeRecord PrepareTrade口數(StgItemBase sti, string coin, decimal 口數, QuoteEntry qe, string 狀態)
        {
            if (口數 == 0) return null;
            var tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            tr.子策略 = sti.編號;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = 口數 > 0 ? "BUY" : "SELL";
            tr.口數 = Math.Abs(口數);
            tr.幣別 = coin;
            tr.基礎貨幣 = 基礎貨幣;
            // This is the coin amount: 3 lots with unitSize 0.01 give 0.03.
            tr.數量 = Math.Abs(口數) * Global.unitSize;
            tr.價格 = qe.price;
            tr.狀態 = 狀態;
            listTrade.Add(tr);
            tr.AddInfo();
            return tr;
        }

        // A smart limit order when 等單時間 is set, else a market order.
        public async Task DoExecTrade(ClsTradeRecord tr)
        {
            var order = new ClsOrder();
            order.coin = tr.幣別;
            order.basecoin = tr.基礎貨幣;
            // Turned back into a signed amount, so SELL 0.03 becomes -0.03; the price is the quote
            // the trade was decided on.
            order.qty = tr.動作 == "BUY" ? tr.數量 : -tr.數量;
            order.price = tr.價格;
            tr.OrderId = 等單時間 > 0 ? await Global.agent.DoSmartLimitOrder(order) : await Global.agent.DoMarketOrder(order);
        }

        protected virtual decimal 計算口數(decimal capital, decimal price)
        {
            // Fixed mode ignores capital and price. Leverage mode with capital 10000, 槓桿倍數 2,
            // price 2500 and unitSize 1 gives Floor(20000 / 2500) = 8 lots; a zero price throws
            // DivideByZeroException.
            if (部位管理 == enum部位管理.固定口數)
                return Math.Abs(固定口數);
            return Math.Floor(capital * 槓桿倍數 / (price * Global.unitSize));
        }

        public decimal 計算浮動淨值(decimal price)
        {
            // Cash plus every item's signed holding at one price: cash 1000 and one item long 1 ×
            // 4 lots at 2500, with unitSize 1, give 11000.
            return 現金部位 + listStgItem.Sum(sti => sti.部位 * sti.下單數 * price * Global.unitSize);
        }

        public decimal 更新資金淨值(decimal price)
        {
            資金淨值 = 計算浮動淨值(price);
            return 資金淨值;
        }

        // "1%" is a percent of price, "20" is 20 points.
        public decimal PctOrPt(decimal price, string text)
        {
            // Price 2000 with "1.5%" gives 30, while "20" gives 20 at any price; parsing uses the
            // invariant culture, and other text throws FormatException.
            if (text.EndsWith("%"))
                return price * decimal.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture) / 100;
            return decimal.Parse(text, CultureInfo.InvariantCulture);
        }

        // The one-minute bar at hh:mm of each of the ndays days before today (UTC), newest first:
        // price from the first quote symbol, price2 from the second. A day with no bar is left out.
        public async Task<List<QuoteEntry>> ReadQuoteData(int hhmm, int ndays)
        {
            var list = new List<QuoteEntry>();
            for (int d = 1; d <= ndays; ++d)
            {
                // hhmm 930 gives 09:30 (930 / 100 = 9 hours and 930 % 100 = 30 minutes) on the UTC
                // date d days back.
                DateTime t = DateTime.UtcNow.Date.AddDays(-d).AddHours(hhmm / 100).AddMinutes(hhmm % 100);
                var bars = new List<QuoteEntry>();
                foreach (var symbol in Global.quoteSymbols)
                    bars.AddRange(await Global.agent.apiKlineChunk(symbol, t, t));
                // The day is skipped unless the bars from all symbols together number exactly as
                // many as the symbols.
                if (bars.Count != Global.quoteSymbols.Length) continue;
                list.Add(new QuoteEntry { symbol = Global.tradeCoin, timestamp = t, price = bars[0].price, price2 = bars.Count > 1 ? bars[1].price : 0 });
            }
            return list;
        }

        string 狀態檔 => GetType().Name + ".json";

        public Task StoreItemsAndTrades()
        {
            lock (_storeLock)
            {
                // Only state is saved, because the parameters come from the settings again on each
                // start; the file is rewritten whole each time.
                File.WriteAllText(狀態檔, JsonConvert.SerializeObject(new { listStgItem, listTrade, 現金部位, 資金淨值 }, _jsonSettings));
            }
            return Task.CompletedTask;
        }

        public void LoadItemsAndTrades()
        {
            // With no file the strategy keeps what its parameters gave; a file that fails to parse
            // throws, which Main reports as a failed start.
            if (File.Exists(狀態檔))
                JsonConvert.PopulateObject(File.ReadAllText(狀態檔), this, _jsonSettings);
        }
    }
}

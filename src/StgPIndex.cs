/*
 * Trades one item against a premium index: quotes tagged PINDEX carry the two prices whose
 * difference is the spread, while other quotes supply the traded price. Each PINDEX quote is
 * paired with the latest market quote, floating net value is checked for stop-loss or take-profit,
 * and on scheduled minutes the spread is mapped to a target of long, short or flat, sized from net
 * value, and the difference traded. Size can also be readjusted without a direction change while
 * the inherited 部位即時調整 counter is positive.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace arxWorker
{
    public class StgItemPIndex : StgItemBase
    {
        [Browsable(false)]
        [JsonIgnore]
        public StgPIndex stg { get { return xStg as StgPIndex; } }

        public StgItemPIndex() : base()
        {
            幣別 = enum貨幣2.USDT;
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }

    public class StgPIndex : StgBase
    {
        public enum交易周期 交易周期 { get; set; }
        public int 進場小時 { get; set; }     // 哪個小時要進場
        public int 每N分 { get; set; }      // 幾分鐘進場一次

        public int 分偏移 { get; set; } //相對於0秒，進場分鐘的偏移值 

        public enum策略方向 策略方向 { get; set; }
        /// <summary>
        /// Thresholds kept as text and converted relative to price2 through PctOrPt.
        /// </summary>
        public string 正價差空 { get; set; }
        public string 逆價差多 { get; set; }
        public enum中線原則 中線原則 { get; set; }
        public decimal 最大金額 { get; set; }
        public decimal 最小金額 { get; set; }
        public decimal 停利金額 { get; set; }
        public decimal 部位調整門檻 { get; set; }

        public override bool PremiumIndex => true;

        StgItemPIndex sti
        {
            get
            {
                if (listStgItem.Count == 0)
                    return null;
                return listStgItem[0] as StgItemPIndex;
            }
        }

        // Private
        QuoteEntry _last_qe = null;
        /// <summary>
        /// Consecutive non-PINDEX quotes since the last index quote.
        /// </summary>
        int _no_index = 0;

        public StgPIndex() : base()
        {
            版本 = "v24.07.05";
            交易周期 = enum交易周期.分;
            進場小時 = 0;
            每N分 = 15;
            分偏移 = 0; 
            策略方向 = enum策略方向.只作多;
            正價差空 = "20";
            逆價差多 = "5";
            中線原則 = enum中線原則.遇中線不出場;
            停利金額 = 0;    // 沒有停利金額
            部位調整門檻 = 0.1M; // 10% 
        }
        public override void Start()
        {
            base.Start();

            if (listStgItem.Count == 0)
            {
                CreateStgItem(DateTime.Now, 0);
            }
            else if (listStgItem.Count > 1)
            {
                listStgItem.RemoveRange(1, listStgItem.Count - 1);
            }

            _last_qe = null;
            _no_index = 0;
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            if (qe.symbol != "PINDEX")
            {
                _last_qe = qe;
                ++_no_index;

                // From the fourth missing index quote on, every further market quote logs,
                // notifies and reconnects until a PINDEX quote resets the count.
                if (_no_index >= 4)
                {
                    String msg = $"No PINDEX(n={_no_index}), Reconnect...";
                    Global.AddInfo(msg);
                    await Global.monitor.SendMessage(msg);
                    await ClsUtil.TeleString(msg);
                    await Global.agent.DoCoinbaseReconnect();
                }
                
                return;
            }
            _no_index = 0;

            // Base processing and the strategy take prices from the latest market quote; the index
            // quote supplies the spread and schedule time.
            if (_last_qe != null)
            {
                await base.ExecQuote(_last_qe);

                await 執行單一策略(qe, _last_qe);
            }
        }

        private async Task 執行單一策略(QuoteEntry qref, QuoteEntry qe)
        {
            if (sti.狀態 == enum狀態.停止) return;

            // 用浮動淨值撿查是否停損或停利
            decimal capital = 計算浮動淨值(qe.price);
            // Only with an open position: net value at or below zero stops the item as stop-loss,
            // and reaching 停利金額 when it is positive stops it as take-profit.
            if (sti.部位 != 0)
            {
                if (capital <= 0)
                {
                    Global.AddInfo($"({qe.timestamp:yyyy-MM-dd HH:mm:ss}) 停損 capital={capital}");
                    sti.狀態 = enum狀態.停止;
                    sti.出場 = "停損";
                }
                else if (停利金額 > 0M && capital >= 停利金額)
                {
                    Global.AddInfo($"({qe.timestamp:yyyy-MM-dd HH:mm:ss}) 停利 capital={capital} >= {停利金額}");
                    sti.狀態 = enum狀態.停止;
                    sti.出場 = "停利";
                }
            }

            // A stopped item bypasses the schedule so its position is closed at once.
            if (!IsQuoteTime(qref.timestamp) && sti.狀態 != enum狀態.停止)
                return;

            Global.AddInfo($"({qref.timestamp:yyyy-MM-dd HH:mm:ss}) <{qref.symbol}>={qref.price - qref.price2} ({qref.price}, {qref.price2})");
            decimal 價差 = qref.price - qref.price2;            
            decimal v正價差空 = PctOrPt(qref.price2, 正價差空);
            // The lower bound is negated, e.g. points 20 and 5 give a band of -5 to 20; a spread
            // of 25 signals short (flat when only long is allowed) and -8 signals long.
            decimal v逆價差多 = -PctOrPt(qref.price2, 逆價差多);
            int pos = sti.部位;
            int new_pos = pos;
            bool trig = false;

            // 判斷部位
            if (sti.狀態 == enum狀態.停止)
            {
                new_pos = 0;
            }
            else if (價差 > v正價差空)
            {
                trig = true;
                new_pos = 策略方向 == enum策略方向.只作多 ? 0 : -1;
            }
            else if (價差 < v逆價差多)
            {
                trig = true;
                new_pos = 策略方向 == enum策略方向.只作空 ? 0 : 1;
            }
            else if (中線原則 == enum中線原則.遇中線出場)
            {
                // Inside the band, reaching the midline closes a long at spread 0 or above and a
                // short at 0 or below.
                if (價差 >= 0 && pos > 0) new_pos = 0;
                if (價差 <= 0 && pos < 0) new_pos = 0;
            }

            // An unchanged direction only goes on to trade while 部位即時調整 is positive.
            if (pos == new_pos && 部位即時調整 == 0)
                return;

            decimal 原下單量 = sti.下單數 * pos;
            decimal 新下單口數 = 計算口數(capital, qe.price);
            decimal 新下單量 = 新下單口數 * new_pos;
            decimal 新交易價格 = qe.price;
            decimal 口數 = 新下單量 - 原下單量;
            Global.AddInfo($"浮動淨值: {capital}, 下單口數: {口數}, {原下單量} -> {新下單量}");

            if (口數 == 0) return;

            // 部位加減碼
            if (pos == new_pos && 部位即時調整 > 1)
            {
                if (Math.Abs(新下單量) < Math.Abs(原下單量))
                {
                    // 減碼
                    decimal 門檻口數 = Math.Abs(原下單量) * 部位調整門檻;
                    // E.g. 10 lots held with threshold 0.1 gives 1, so a reduction of 0.5 lots is
                    // skipped.
                    if (Math.Abs(口數) < 門檻口數)
                    {
                        Global.AddInfo($"口數({Math.Abs(口數)}) < 門檻口數({門檻口數})，不減碼");
                        return; // 不用減碼
                    }
                }
                else
                {
                    // 加碼
                    if (!trig)
                    {
                        Global.AddInfo("沒有價差訊號，不加碼");
                        return; // 沒有價差訊號，不加碼
                    }
                }
            }

            // Each trade consumes one adjustment from the counter.
            if (部位即時調整 > 0) 部位即時調整 -= 1;

            sti.下單數 = 新下單口數;
            sti.部位 = new_pos;

            ClsTradeRecord tr = PrepareTrade口數(sti, 交易貨幣, 口數, qe, 新下單量 == 0 ? "平" : 口數 > 0 ? "作多" : "作空");
            if (tr != null)
            {
                var task = DoExecTrade(tr);

                // Buying (positive 口數) spends cash and selling adds it; the fee is 交易成本 percent of
                // the traded notional.
                現金部位 -= 口數 * 新交易價格 * Global.unitSize;
                現金部位 -= Math.Abs(口數) * 新交易價格 * Global.unitSize * 交易成本 * 0.01M;
                更新資金淨值(新交易價格);

                // When the index quote and market quote fall in different minutes, waits 3 seconds
                // and reprices the trade record with the newest market quote.
                if (qref.timestamp.Minute != qe.timestamp.Minute)
                {
                    await Task.Delay(3000);
                    qe = _last_qe;
                    decimal old_price = tr.價格;
                    tr.價格 = qe.price;
                    tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
                    Global.AddInfo($"price delay adjust: {old_price} -> {qe.price}");
                }

                // A stopped item keeps its stopped state after its final trade.
                if (sti.狀態 != enum狀態.停止)
                {
                    sti.狀態 = sti.部位 > 0 ? enum狀態.作多 : sti.部位 < 0 ? enum狀態.作空 : enum狀態.空手;
                }
                if (sti.部位 != 0)
                    sti.進場價 = qe.price;
                
                await StoreItemsAndTrades();
                await task;
                await StoreItemsAndTrades();

                Global.AddInfo($"Change position from {原下單量} to {新下單量}");
            }
        }

        bool IsQuoteTime(DateTime ts)
        {
            // Normalizes the schedule: interval at least 1 and offset wrapped, e.g. -2 with 15
            // becomes 13.
            每N分 = Math.Max(1, 每N分);
            分偏移 = (分偏移 + 每N分) % 每N分;

            switch (交易周期)
            {
                case enum交易周期.日:
                    // Daily mode fires at minute 0 of 進場小時.
                    return ts.Hour == 進場小時 && ts.Minute == 0;
                case enum交易周期.分:
                    // E.g. every 15 with offset 0 fires at minutes 0, 15, 30 and 45 of each hour,
                    // counted from midnight.
                    return (ts.Hour * 60 + ts.Minute) % 每N分 == 分偏移;
            }
            return false;
        }

        /// <summary>
        /// Leverage sizing: capital 1000 at 3x gives 3000, capped by 最大金額 when positive and raised
        /// to at least 最小金額, then divided by price*unitSize and rounded down, e.g. price 50000 and
        /// unitSize 0.001 give 60 lots.
        /// </summary>
        protected override decimal 計算口數(decimal capital, decimal price)
        {
            if (部位管理 != enum部位管理.槓桿)
                return base.計算口數(capital, price);

            // A zero price returns one lot rather than dividing by zero.
            if (price == 0.0M) return 1;
            decimal size = Global.unitSize;
            var max_amount = capital * 槓桿倍數;
            if (最大金額 > 0)
                max_amount = Math.Min(max_amount, 最大金額);
            max_amount = Math.Max(max_amount, 最小金額);

            return (int)Math.Floor(max_amount / (price * size));
        }
    }
}

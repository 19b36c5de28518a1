/*
 * Runs a set of BD-line sub-strategies on each quote: new items are created either every n minutes
 * or once at the configured open time, and each item enters long or short when price crosses its
 * targets, then exits by direct take-profit, trailing stop or stop-loss. ExecQuote creates items,
 * sums the signed position of started items into _全部部位, then walks the items newest first through
 * the per-state handlers, which keep that total current. When limit take-profit is enabled, an
 * exchange limit order is placed at entry and ApplyOrderUpdate closes the item once the exchange
 * reports it filled.
 */
using System;
using System.Threading.Tasks;

namespace arxWorker
{
    public class StgBDS : StgBase
    {
        /// <summary>
        /// Either a weekday, 每n分 for periodic creation, or 任一日 for any day; for weekdays the enum's
        /// integer value modulo 7 is compared with DayOfWeek, where Sunday is 0.
        /// </summary>
        public enum日周期 BD線畫線日 { get; set; }
        public int BD線每n分 { get; set; }
        /// <summary>
        /// Compared against hour*100+minute of the offset quote time, so the default 10 means
        /// 00:10.
        /// </summary>
        public int BD線開盤時間 { get; set; }
        /// <summary>
        /// Seconds subtracted from the quote timestamp before the open-time comparison; also handed
        /// to the base as requiredOffset.
        /// </summary>
        public decimal BD線畫線偏移 { get; set; }
        /// <summary>
        /// An existing item whose base price is within this distance of the current price blocks a
        /// new item; zero never blocks because no distance is below zero.
        /// </summary>
        public decimal BD線濾網點 { get; set; }

        public string 多進場 { get; set; }
        public string 空進場 { get; set; }
        public int 最多停損次數 { get; set; }
        /// <summary>
        /// Cap on the summed signed position of started items; zero or less disables the cap.
        /// </summary>
        public int 全部進場口數 { get; set; }

        public string 停損比 { get; set; }
        public string 啟動移停比 { get; set; }
        public string 移停拉回比 { get; set; }
        public string 直接停利比 { get; set; }
        public bool 限價停利單 { get; set; }

        // private
        bool _已開盤 = false;
        /// <summary>
        /// Signed sum of 部位 over started items, rebuilt on each quote and adjusted as items enter
        /// or exit during the loop.
        /// </summary>
        int _全部部位 = 0;
        /// <summary>
        /// Last minute of day seen in 每n分 mode, so each minute triggers at most one creation.
        /// </summary>
        int _last_min = 0;

        public StgBDS() : base()
        {
            版本 = "v22.02.27";
            BD線畫線日 = enum日周期.星期一;
            BD線每n分 = 5;
            BD線開盤時間 = 10;
            BD線畫線偏移 = decimal.Zero;
            BD線濾網點 = decimal.Zero;

            多進場 = "1%";
            空進場 = "1%";
            最多停損次數 = 3;
            全部進場口數 = 10;

            停損比 = "5%";
            啟動移停比 = "5%";
            移停拉回比 = "2%";
            直接停利比 = "10%";
        }

        public override void Start()
        {
            base.Start();

            //  add BDS parameters
            requiredOffset = BD線畫線偏移;
            // Only the open-time tick is registered, replacing whatever ticks the base start left.
            requiredTicks.Clear();
            AddRequiredTick(BD線開盤時間);

            // Re-arms the single creation attempt at the open time.
            _已開盤 = false;
            _全部部位 = 0;
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            await base.ExecQuote(qe);

            var slist = listStgItem;

            var needCreate = false;
            if (BD線畫線日 == enum日周期.每n分)
            {
                // Minute of day, e.g. 10:15 gives 615, and 615 % 5 == 0 creates an item with the
                // default 5; minute 0 (midnight) never creates.
                int min = qe.timestamp.Hour * 60 + qe.timestamp.Minute;
                if (min != 0 && min != _last_min)
                {
                    _last_min = min;
                    needCreate = (min % BD線每n分 == 0);
                }
            }
            else if (!_已開盤)
            {
                // E.g. with an offset of 30 seconds, a quote at 00:10:30 maps to 00:10 and matches
                // the default open time 10.
                DateTime t = qe.timestamp - TimeSpan.FromSeconds((double)BD線畫線偏移);
                int ts = t.Hour * 100 + t.Minute;
                if (ts == BD線開盤時間)
                {
                    // Set on the first matching quote even when the filter or weekday check then
                    // cancels creation, so at most one attempt happens per Start.
                    _已開盤 = true;
                    needCreate = true;

                    foreach (StgItemBDS sti in slist)
                    {
                        if (Math.Abs(sti.基準價 - qe.price) < BD線濾網點)
                            needCreate = false;
                    }

                    if (needCreate && BD線畫線日 != enum日周期.任一日)
                    {
                        int dayOfWeek = (int)qe.timestamp.DayOfWeek;
                        int 畫線日 = (int)BD線畫線日 % 7;
                        needCreate = (dayOfWeek == 畫線日);
                    }
                }
            }

            if (needCreate)
            {
                var sti = CreateStgItem(qe.timestamp, qe.price) as StgItemBDS;
                sti.基準價 = qe.price;
                AddStgInfo(sti, $"新增策略 @{qe.price}");

                // 把目前記錄寫檔
                await StoreItemsAndTrades();
            }

            // 計算目前策略總部位
            _全部部位 = 0;
            foreach (StgItemBDS sti in slist)
                if (sti.啟動) _全部部位 += sti.部位;

            // 由後往前看
            for (int i = slist.Count - 1; i >= 0; --i)
            {
                var sti = slist[i] as StgItemBDS;
                if (sti != null && sti.啟動)
                {
                    await 執行單一策略(sti, qe);
                }
            }
        }

        // 執行單一 BD 線策略
        private async Task 執行單一策略(StgItemBDS sti, QuoteEntry qe)
        {
            // The handlers may change 部位; the difference is folded into _全部部位 so the cap check of
            // later items in the same loop sees it.
            int oldPos = sti.部位;

            if (sti.狀態 == enum狀態.作多)
            {
                await 執行多單策略(sti, qe);
            }
            else if (sti.狀態 == enum狀態.作空)
            {
                await 執行空單策略(sti, qe);
            }

            // Checked separately rather than as an else, so an item the handlers leave 空手 also
            // runs the flat handler on this quote.
            if (sti.狀態 == enum狀態.空手)
            {
                await 執行空手策略(sti, qe);
            }

            _全部部位 += sti.部位 - oldPos;
        }

        private async Task DoLimitProfitOrder(StgItemBDS sti)
        {
            // Places a resting limit order at the item's direct take-profit price on the opposite
            // side: quantity is -部位*下單數*unitSize, e.g. 部位 1, 下單數 2, unitSize 0.01 gives -0.02, a
            // sell.
            decimal price = sti.直接停利價;
            // Cleared first so a placement that returns no id leaves 0, which lets the market
            // direct take-profit check in the long and short handlers act instead.
            sti.orderId = 0;
            sti.filled = 0;
            ClsOrder cOrder = new ClsOrder();
            cOrder.coin = 交易貨幣;
            cOrder.basecoin = string.IsNullOrEmpty(Global.account.BaseCoin) ? "USDT" : Global.account.BaseCoin;
            cOrder.price = price;
            cOrder.qty = -sti.部位 * sti.下單數 * Global.unitSize;
            var oid = await Global.agent.DoLimitOrder(cOrder);
            if (!string.IsNullOrEmpty(oid))
            {
                sti.orderId = Int64.Parse(oid);
            }
        }

        // 執行無持有部位
        private async Task 執行空手策略(StgItemBDS sti, QuoteEntry qe)
        {
            if (qe.price >= sti.目標多)
            {
                // E.g. with a cap of 10 and the total long position already at 10, the item is
                // stopped instead of entering.
                if (全部進場口數 > 0 && _全部部位 >= 全部進場口數)
                {
                    AddStgInfo(sti, $"策略口數已達{_全部部位}口");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
                decimal enter_price = qe.price;
                // The base price is shifted by the overshoot past the target, e.g. target 100 and
                // fill 103 move the base up by 3.
                decimal delta = enter_price - sti.目標多;
                sti.基準價 += delta;
                sti.進場價 = enter_price;
                await DoBuyOrder(sti, 1, qe, "多進");
                if (IsLimitEnabled()) await DoLimitProfitOrder(sti);
                await StoreItemsAndTrades();
                return;
            }
            if (qe.price <= sti.目標空)
            {
                // Short side mirrors the cap with the total at or below minus the cap.
                if (全部進場口數 > 0 && _全部部位 <= -全部進場口數)
                {
                    AddStgInfo(sti, $"策略口數已達{_全部部位}口");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }

                decimal enter_price = qe.price;
                decimal delta = enter_price - sti.目標空;
                sti.基準價 += delta;
                sti.進場價 = enter_price;
                await DoSellOrder(sti, 1, qe, "空進");
                if (IsLimitEnabled()) await DoLimitProfitOrder(sti);
                await StoreItemsAndTrades();
                return;
            }
        }

        // 執行作多部位
        private async Task 執行多單策略(StgItemBDS sti, QuoteEntry qe)
        {
            // Direct take-profit by market only when no limit take-profit order is resting
            // (orderId 0).
            if (qe.price >= sti.直接停利價 && sti.orderId == 0)
            {
                AddStgInfo(sti, $"多單直停出場 @{qe.price}");
                await DoSquare(sti, qe, "多直停");
                await StopStgItem(sti, qe.timestamp);
                await StoreItemsAndTrades();
                return;
            }

            // A nonzero extreme means the trailing stop is armed; until then only the fixed
            // stop-loss applies.
            if (sti.極值 > decimal.Zero)
            {
                // 啟動移動停損機制，檢查是否出場
                if (qe.price <= sti.移停拉回價)
                {
                    AddStgInfo(sti, $"多單移停出場 @{qe.price}");
                    await DoSquare(sti, qe, "多移停");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
            }
            else
            {
                // 檢查是否為停損出場
                if (qe.price <= sti.停損價)
                {
                    AddStgInfo(sti, $"多單停損出場 @{qe.price}");
                    await DoSquare(sti, qe, "多停損");
                    // Below the limit the item is not stopped and keeps being processed on later
                    // quotes.
                    sti.停損次數++;
                    if (sti.停損次數 >= 最多停損次數)
                    {
                        AddStgInfo(sti, $"停損次數已{sti.停損次數}次，策略停止。");
                        await StopStgItem(sti, qe.timestamp);
                    }
                    await StoreItemsAndTrades();
                    return;
                }
            }

            // 調整極端值
            decimal extreme = (sti.極值 == decimal.Zero) ?
                sti.啟動移停價 : sti.極值;
            // Before arming, a high must reach 啟動移停價; afterwards each high at or above the stored
            // extreme raises it, e.g. armed at 110, then 112 replaces 110.
            if (qe.price >= extreme)
            {
                sti.極值 = qe.price;
                await StoreItemsAndTrades();
            }
        }

        // 執行作空部位
        private async Task 執行空單策略(StgItemBDS sti, QuoteEntry qe)
        {
            // Mirror of the long handler with comparisons reversed, since lower prices are
            // favourable to a short.
            if (qe.price <= sti.直接停利價 && sti.orderId == 0)
            {
                AddStgInfo(sti, $"空單直停出場 @{qe.price}");
                await DoSquare(sti, qe, "空直停");
                await StopStgItem(sti, qe.timestamp);
                await StoreItemsAndTrades();
                return;
            }

            if (sti.極值 > decimal.Zero)
            {
                // 啟動移動停損機制，檢查是否出場
                if (qe.price >= sti.移停拉回價)
                {
                    AddStgInfo(sti, $"空單移停出場 @{qe.price}");
                    await DoSquare(sti, qe, "空移停");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
            }
            else
            {
                // 檢查是否為停損出場
                if (qe.price >= sti.停損價)
                {
                    AddStgInfo(sti, $"空單停損出場 @{qe.price}");
                    await DoSquare(sti, qe, "空停損");
                    sti.停損次數++;
                    if (sti.停損次數 >= 最多停損次數)
                    {
                        AddStgInfo(sti, $"停損次數已{sti.停損次數}次，策略停止。");
                        await StopStgItem(sti, qe.timestamp);
                    }
                    await StoreItemsAndTrades();
                    return;
                }
            }

            // 調整極端值
            decimal extreme = (sti.極值 == decimal.Zero) ?
                sti.啟動移停價 : sti.極值;
            // Lower quotes push the extreme down, arming the trailing stop once price reaches
            // 啟動移停價.
            if (qe.price <= extreme)
            {
                sti.極值 = qe.price;
                await StoreItemsAndTrades();
            }
        }
        public override bool IsLimitEnabled()
        {
            return 限價停利單;
        }

        /// <summary>
        /// Routes an exchange order update to the newest started item whose limit order id matches;
        /// only that first match is updated.
        /// </summary>
        public override void ApplyOrderUpdate(long orderId, string state, decimal price, decimal partial_filled)
        {
            var slist = listStgItem;

            // 由後往前看
            for (int i = slist.Count - 1; i >= 0; --i)
            {
                var sti = slist[i] as StgItemBDS;
                if (sti != null && sti.啟動 && sti.orderId == orderId)
                {
                    ApplyStopProfit(sti, state, price, partial_filled);
                    return;
                }
            }
        }

        private void ApplyStopProfit(StgItemBDS sti, String state, decimal price, decimal filled)
        {
            // A partial fill only records the filled amount; the item stays open.
            if (state == "PartiallyFilled")
            {
                sti.filled = filled;
            }
            else if (state == "Filled")
            {                
                // Trade time is the current UTC clock, not a quote timestamp.
                var ts = DateTime.Now.ToUniversalTime();
                // Closing quantity has the opposite sign of the position, so a short (部位 -1)
                // yields a positive quantity and a BUY record.
                var qty = -sti.下單數 * sti.部位;
                var p = sti.部位 > 0 ? "多" : "空";

                var tr = new ClsTradeRecord();
                tr.編號 = listTrade.Count + 1;
                tr.模式 = 模式;
                tr.子策略 = sti.編號;
                tr.時間 = ts.ToString("yyyy/MM/dd HH:mm:ss");
                tr.動作 = qty > decimal.Zero ? "BUY" : "SELL";
                tr.口數 = sti.下單數;
                tr.幣別 = 交易貨幣;
                tr.基礎貨幣 = 基礎貨幣;
                tr.數量 = filled;
                tr.價格 = price;
                tr.狀態 = p + "直停";
                tr.OrderId = sti.orderId.ToString();
                tr.部分成交量 = filled;
                tr.AddInfo();
                listTrade.Add(tr);

                sti.部位 = 0;
                // Cash rises by price*filled on a SELL and falls by it on a BUY.
                現金部位 += price * filled * (tr.動作 == "SELL" ? 1 : -1);

                AddStgInfo(sti, $"{p}直停出場 @{price}");
                sti.狀態 = enum狀態.空手;
                sti.出場 = p + "直停";
                // The item's order size is recalculated from the net value updated at the fill
                // price before the item is stopped.
                var capital = 更新資金淨值(price);
                sti.下單數 = 計算口數(capital, price);
                sti.orderId = 0;
                sti.filled = 0;

                StopStgItem(sti, ts);
                StoreItemsAndTrades();
            }            
        }
    }
}

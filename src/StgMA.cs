/*
 * Rotates a single holding among USDT, ETH and BTC once per Start at the configured entry time.
 * PreData reads past quotes at that time of day, averages both coin prices over M entries and
 * their ratio over N entries, and stores the averages on the item; ExecQuote then compares the
 * current prices with those averages and switches the holding through DoChangePosition when the
 * chosen currency differs from the held one.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace arxWorker
{
    public class StgItemMA : StgItemBase
    {
        [Browsable(false)]
        [JsonIgnore]
        public StgMA stg { get { return xStg as StgMA; } }

        public decimal 均線ETH { get; set; }
        public decimal 均線BTC { get; set; }
        public decimal 均線ETHBTC { get; set; }

        public StgItemMA() : base()
        {
            幣別 = enum貨幣2.USDT;
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }
    public class StgMA : StgBase
    {
        public int 進場時間 { get; set; }
        public int 貨幣均線M日 { get; set; }
        public int 相對均線N日 { get; set; }

        /// <summary>
        /// Past quotes at the entry time; price feeds the ETH average and price2 the BTC average.
        /// </summary>
        List<QuoteEntry> predata;

        StgItemMA sti
        {
            get
            {
                if (listStgItem.Count == 0)
                    return null;
                return listStgItem[0] as StgItemMA;
            }
        }

        // private
        bool _已開盤 = false;

        public StgMA() : base()
        {
            版本 = "v23.03.28";
            進場時間 = 1600;
            貨幣均線M日 = 15;
            相對均線N日 = 10;
        }
        public override void Start()
        {
            base.Start();

            requiredTicks.Clear();
            AddRequiredTick(進場時間);

            _已開盤 = false;
        }

        public override async Task PreData()
        {
            // Reads two more entries than the larger window, while only the first M and N entries
            // are averaged.
            int ndays = Math.Max(貨幣均線M日, 相對均線N日) + 2;
            predata = await ReadQuoteData(進場時間, ndays);
            foreach(QuoteEntry qe in predata)
            {
                Global.AddInfo($"DATA {qe.timestamp:yyyy-MM-dd HH:mm:ss}, {qe.price}, {qe.price2}");
            }
            if (sti == null)
            {
                // A new item goes to index 0 of the empty list, so the sti property returns it
                // below.
                StgItemMA sti = new StgItemMA();
                listStgItem.Add(sti);
            }

            decimal eth = 0;
            decimal btc = 0;
            decimal ethbtc = 0;
            for (int i=0; i<貨幣均線M日; ++i)
            {
                eth += predata[i].price;
                btc += predata[i].price2;
            }
            for (int i=0; i<相對均線N日; ++i)
            {
                // Ratio average over N entries, e.g. ratios 0.06 and 0.07 average to 0.065.
                ethbtc += predata[i].price / predata[i].price2;
            }
            sti.均線ETH = eth / 貨幣均線M日;
            sti.均線BTC = btc / 貨幣均線M日;
            sti.均線ETHBTC = ethbtc / 相對均線N日;

            await StoreItemsAndTrades();
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            await base.ExecQuote(qe);

            // Runs once per Start, on the first quote whose hour*100+minute equals 進場時間, so 1600
            // means 16:00.
            if (!_已開盤)
            {
                DateTime t = qe.timestamp;
                int ts = t.Hour * 100 + t.Minute;
                if (ts == 進場時間)
                {
                    _已開盤 = true;
                    Global.AddInfo($"Do MA Strategy @{qe.price},{qe.price2}");
                    await 執行單一策略(qe);
                }
            }
        }
        private async Task 執行單一策略(QuoteEntry qe)
        {
            enum貨幣2 pos = enum貨幣2.USDT;
            // Both above average picks the coin whose ratio beats its average; only one above
            // picks that coin; neither stays in USDT. E.g. ratio 0.07 against 0.065 picks ETH.
            if (qe.price >= sti.均線ETH && qe.price2 >= sti.均線BTC)
                pos = (qe.price / qe.price2) >= sti.均線ETHBTC ? enum貨幣2.ETH : enum貨幣2.BTC;
            else if (qe.price >= sti.均線ETH)
            {
                pos = enum貨幣2.ETH;
            }
            else if (qe.price2 >= sti.均線BTC)
            {
                pos = enum貨幣2.BTC;
            }

            // No trade when the chosen currency is already held.
            if (pos == sti.幣別)
            {
                Global.AddInfo($"Keep position {pos}");
                return;
            }

            Global.AddInfo($"Change position from {sti.幣別} to {pos}");

            await DoChangePosition(sti, qe, sti.幣別, pos);
            sti.幣別 = pos;

            await StoreItemsAndTrades();
        }
    }
}

/*
 * Keeps a single item whose signed holding is driven to 固定口數: each quote computes the difference
 * between that target and the current holding and, if nonzero, prepares and executes one trade,
 * saving the item before and after the trade completes.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace arxWorker
{
    public class StgItemJustTrade : StgItemBase
    {
        [Browsable(false)]
        [JsonIgnore]
        public StgJustTrade stg { get { return xStg as StgJustTrade; } }

        public StgItemJustTrade() : base()
        {
            幣別 = enum貨幣2.USDT;
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }

    public class StgJustTrade : StgBase
    {
        /// <summary>
        /// The single item; null until Start creates it.
        /// </summary>
        StgItemJustTrade sti
        {
            get
            {
                if (listStgItem.Count == 0)
                    return null;
                return listStgItem[0] as StgItemJustTrade;
            }
        }

        public StgJustTrade() : base()
        {
            版本 = "v24.08.14";
            固定口數 = 0;
        }

        public override void Start()
        {
            base.Start();

            // Start ensures exactly one item, creating it or dropping extras.
            if (listStgItem.Count == 0)
            {
                CreateStgItem(DateTime.Now, 0);
            }
            else if (listStgItem.Count > 1)
            {
                listStgItem.RemoveRange(1, listStgItem.Count - 1);
            }
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            await base.ExecQuote(qe);

            await 執行單一策略(qe);
        }

        private async Task 執行單一策略(QuoteEntry qe)
        {
            // E.g. target 3 with 部位 -1 and 下單數 2 gives 3 - (-2) = 5 lots to buy; 0 means the
            // holding already matches.
            decimal 口數 = 固定口數 - sti.部位 * sti.下單數;
            if (口數 == 0) return;

            sti.下單數 = Math.Abs(固定口數);
            sti.部位 = Math.Sign(固定口數);

            ClsTradeRecord tr = PrepareTrade口數(sti, 交易貨幣, 口數, qe, 口數 > 0 ? "買入" : "賣出");
            if (tr != null)
            {
                // The trade runs while the item's new state is stored, then is awaited and the
                // item stored again.
                var task = DoExecTrade(tr);
                if (sti.部位 != 0)
                    sti.進場價 = qe.price;
                sti.狀態 = (sti.部位 > 0 ? enum狀態.作多 : sti.部位 < 0 ? enum狀態.作空 : enum狀態.空手);
                await StoreItemsAndTrades();
                await task;
                await StoreItemsAndTrades();

                string action = 口數 > 0 ? "買入" : "賣出";
                Global.AddInfo($"{action} {Math.Abs(口數)} 口 {交易貨幣}");
            }
        }
    }
}

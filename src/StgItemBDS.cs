using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace arxWorker
{
    /// <summary>
    /// One breakout line: the levels are measured, in percent or points of StgBDS, from the entry
    /// target of the position's side (目標多 for a long, 目標空 otherwise) and the trailing extreme.
    /// </summary>
    public class StgItemBDS : StgItemBase
    {
        [Browsable(false)]
        [JsonIgnore]
        public StgBDS stg { get { return xStg as StgBDS; } }

        public decimal 基準價 { get; set; }
        public decimal 極值 { get; set; }
        public int 停損次數 { get; set; }

        public decimal 目標多 { get { return 基準價 + stg.PctOrPt(基準價, stg.多進場); } }
        public decimal 目標空 { get { return 基準價 - stg.PctOrPt(基準價, stg.空進場); } }
        public decimal 停損價 { get { return 進場目標 - 方向 * stg.PctOrPt(進場目標, stg.停損比); } }
        public decimal 啟動移停價 { get { return 進場目標 + 方向 * stg.PctOrPt(進場目標, stg.啟動移停比); } }
        public decimal 直接停利價 { get { return 進場目標 + 方向 * stg.PctOrPt(進場目標, stg.直接停利比); } }
        public decimal 移停拉回價 { get { return 極值 - 方向 * stg.PctOrPt(極值, stg.移停拉回比); } }

        decimal 進場目標 { get { return 部位 > 0 ? 目標多 : 目標空; } }
        int 方向 { get { return 部位 > 0 ? 1 : -1; } }

        public StgItemBDS() : base()
        {
            幣別 = enum貨幣2.USDT;
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }
}

using Newtonsoft.Json;
using System.ComponentModel;

namespace arxWorker
{
    /// <summary>
    /// One sub-strategy of a strategy: its state, position and exit.
    /// </summary>
    public class StgItemBase
    {
        [Browsable(false)]
        [JsonIgnore]
        public StgBase xStg { get; set; }

        public int 編號 { get; set; }
        public bool 啟動 { get; set; }
        public enum狀態 狀態 { get; set; }
        public enum貨幣2 幣別 { get; set; }
        public string 啟動時間 { get; set; }
        public int 部位 { get; set; }       // 1 long, -1 short, 0 flat
        public decimal 下單數 { get; set; }  // lots
        public decimal 進場價 { get; set; }
        public string 出場 { get; set; }     // exit reason
        public long orderId { get; set; }    // resting take-profit order, 0 when none
        public decimal filled { get; set; }
    }
}

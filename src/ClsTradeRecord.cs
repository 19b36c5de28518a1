/*
 * One trade as StgBase.PrepareTrade口數 records it: numbered in listTrade, saved with the strategy's
 * state, and given the broker's OrderId once the order is sent.
 */
namespace arxWorker
{
    public class ClsTradeRecord
    {
        public int 編號 { get; set; }
        public string 模式 { get; set; }
        public int 子策略 { get; set; }
        public string 時間 { get; set; }
        public string 動作 { get; set; }      // BUY or SELL
        public decimal 口數 { get; set; }
        public string 幣別 { get; set; }
        public string 基礎貨幣 { get; set; }
        public decimal 數量 { get; set; }     // 口數 × unitSize
        public decimal 價格 { get; set; }
        public string 狀態 { get; set; }
        public string OrderId { get; set; }
        public decimal 部分成交量 { get; set; }

        public void AddInfo()
        {
            // 口數 and 數量 arrive unsigned, and the side is in 動作.
            Global.AddInfo($"#{編號} {時間} [{子策略}] {動作} {口數} 口 {數量} {幣別}/{基礎貨幣} @{價格} {狀態} {OrderId}");
        }
    }
}

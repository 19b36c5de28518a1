/*
 * Holds per-item state for the SMS strategy, momentum and average or low values for two coins,
 * starting flat in USDT with zero order size.
 */
using System;
using System.ComponentModel;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace arxWorker
{
    public class StgItemSMS : StgItemBase
    {
        [Browsable(false)]
        [JsonIgnore]
        public StgSMS stg { get { return xStg as StgSMS; } }

        public decimal 動能ETH { get; internal set; }
        public decimal 動能BTC { get; internal set; }

        public decimal M日均價 { get; internal set; }
        public decimal N日低價 { get; internal set; }

        public StgItemSMS() : base()
        {
            幣別 = enum貨幣2.USDT;
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }
}

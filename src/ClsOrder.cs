/*
 * One order as StgBase.DoExecTrade builds it for the agent's order methods.
 */
namespace arxWorker {
    public class ClsOrder {
        public string coin { get; set; }
        public string basecoin { get; set; }
        // Signed: + buys, - sells.
        public decimal qty { get; set; }
        public decimal price { get; set; }
    }
}

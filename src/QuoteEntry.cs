using System;

namespace arxWorker {
    public class QuoteEntry {
        public string symbol { get; set; }
        // UTC
        public DateTime timestamp { get; set; }
        public decimal price { get; set; }
        // The second symbol's price of a merged quote, or Coinbase's of a PINDEX quote.
        public decimal price2 { get; set; }
    }
}

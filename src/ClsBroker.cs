using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace arxWorker {
    public abstract class ClsBroker {
        protected ClsAgent _agent;
        protected ClsAccount _account;
        // Taken for each quote and each order fill, so they never reach the strategy at once.
        protected readonly object _lock執行報價 = new object();
        // Minute of the last quote passed on, per symbol.
        private Dictionary<string, long> _lastMinute = new Dictionary<string, long>();
        // The first quotes of the two quote symbols in their minute, until both have come.
        private QuoteEntry[] _pair = new QuoteEntry[2];

        public ClsBroker(ClsAgent agent, ClsAccount account) {
            _agent = agent;
            _account = account;
        }

        public abstract Task<bool> DoLogin();
        public abstract Task DoLogout();
        public abstract Task DoKeepAlive();
        public abstract Task<List<QuoteEntry>> apiKlineChunk(string symbol, DateTime dt1, DateTime dt2);
        public abstract Task DoCoinbaseConnect();
        public abstract Task<string> DoMarketOrder(ClsOrder order);
        public abstract Task<string> DoSmartLimitOrder(ClsOrder order);
        public abstract Task<string> DoLimitOrder(ClsOrder order);
        public abstract Task DoCancelOrder(string symbol, string orderId);

        // Passes on the first quote of each symbol in each minute, the minute taken after the
        // strategy's offset. With two quote symbols, their first quotes of one minute become one
        // quote of the trade coin: price from the first symbol, price2 from the second.
        public void 執行報價(QuoteEntry qe) {
            lock ( _lock執行報價 ) {
                var t = qe.timestamp.AddSeconds(-(double)Global.workStrategy.requiredOffset);
                long minute = t.Ticks / TimeSpan.TicksPerMinute;
                if ( _lastMinute.TryGetValue(qe.symbol, out var last) && last == minute )
                    return;
                _lastMinute[qe.symbol] = minute;
                var symbols = Global.quoteSymbols;
                int i = Array.IndexOf(symbols, qe.symbol);
                if ( symbols.Length == 2 && i >= 0 ) {
                    _pair[i] = qe;
                    if ( _pair[1 - i] == null || _lastMinute[symbols[1 - i]] != minute )
                        return;
                    qe = new QuoteEntry() { symbol = Global.tradeCoin, timestamp = qe.timestamp, price = _pair[0].price, price2 = _pair[1].price };
                    _pair = new QuoteEntry[2];
                }
            }
            啟動策略(qe);
        }

        // Not awaited by the quote handlers: StgPIndex waits inside a quote for a newer one.
        private async void 啟動策略(QuoteEntry qe) {
            try {
                await Global.workStrategy.ExecQuote(qe);
            } catch ( Exception ex ) {
                Global.AddInfo("ExecQuote exception: " + ex.Message);
            }
        }
    }
}

/*
 * Owns the broker, always a ClsBrokerBinance, and drives the worker's lifetime through Run. The
 * order, cancel and kline methods only forward to the broker, and strategies reach the exchange
 * through them via Global.agent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace arxWorker {
    public class ClsAgent {
        public ClsBroker broker;

        public ClsAgent(ClsAccount account, bool testnet) {
            broker = new ClsBrokerBinance(this, account, testnet);
        }

        // Logs in, prepares the strategy and keeps the user stream alive every 30 minutes until
        // Ctrl+C or SIGTERM; then logs out and saves.
        public async Task Run() {
            await broker.DoLogin();
            await Global.workStrategy.PreData();
            var stop = new TaskCompletionSource();
            // Setting Cancel keeps the process from ending at once, so Run can still log out and
            // save; TrySetResult lets a repeated signal pass without throwing.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
            // When stop finishes first, WhenAny returns it and the loop ends without one more
            // keep-alive.
            while ( await Task.WhenAny(stop.Task, Task.Delay(TimeSpan.FromMinutes(30))) != stop.Task ) {
                await broker.DoKeepAlive();
            }
            await broker.DoLogout();
            await Global.workStrategy.StoreItemsAndTrades();
        }

        public Task<string> DoMarketOrder(ClsOrder order) => broker.DoMarketOrder(order);
        public Task<string> DoSmartLimitOrder(ClsOrder order) => broker.DoSmartLimitOrder(order);
        public Task<string> DoLimitOrder(ClsOrder order) => broker.DoLimitOrder(order);
        public Task DoCancelOrder(string symbol, string orderId) => broker.DoCancelOrder(symbol, orderId);
        public Task<List<QuoteEntry>> apiKlineChunk(string symbol, DateTime dt1, DateTime dt2) => broker.apiKlineChunk(symbol, dt1, dt2);
        public Task DoCoinbaseReconnect() => broker.DoCoinbaseConnect();
    }
}

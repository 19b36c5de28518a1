/*
 * Process-wide state that Program.Configure fills at start and that the agent, broker and
 * strategies read; AddInfo writes timestamped log lines to standard output.
 */
using System;

namespace arxWorker {
    public static class Global {
        public static ClsAccount account;
        public static ClsAuth auth;
        public static ClsTelegram telegram;
        public static ClsMonitor monitor;
        public static ClsAgent agent;
        public static StgBase workStrategy;
        public static string tradeCoin;
        public static string baseCoin = "USDT";
        /// <summary>
        /// With two symbols, ClsBroker.執行報價 merges their quotes into one.
        /// </summary>
        public static string[] quoteSymbols = new string[0];
        public static bool premiumIndex;
        public static decimal unitSize = 1;

        public static void AddInfo(string msg) {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}");
        }
    }
}

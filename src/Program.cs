/*
 * Starts the worker from the JSON settings file named by the first argument, or worker.json if
 * there is none. Configure builds Global and the strategy from that file. Any exception while
 * reading or configuring prints a message to standard error and exits with 1. Otherwise the agent
 * runs until stopped and Main returns 0.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace arxWorker {
    public class Program {
        public static async Task<int> Main(string[] args) {
            var path = args.Length > 0 ? args[0] : "worker.json";
            try {
                Configure(JObject.Parse(File.ReadAllText(path)));
            } catch ( Exception ex ) {
                Console.Error.WriteLine($"Cannot start with the settings {path}: {ex.Message}");
                return 1;
            }
            await Global.agent.Run();
            return 0;
        }

        // Fills Global from the settings, creates the strategy they name with its parameters,
        // reloads its saved state, starts it and creates the agent.
        public static void Configure(JObject settings) {
            Global.account = settings["account"]?.ToObject<ClsAccount>() ?? new ClsAccount();
            Global.auth = settings["auth"]?.ToObject<ClsAuth>() ?? new ClsAuth();
            Global.telegram = settings["telegram"]?.ToObject<ClsTelegram>() ?? new ClsTelegram();
            // A missing unitSize counts as 1, the coin amount of one lot.
            Global.unitSize = (decimal?)settings["unitSize"] ?? 1;
            Global.baseCoin = string.IsNullOrEmpty(Global.account.BaseCoin) ? "USDT" : Global.account.BaseCoin;
            Global.monitor = new ClsMonitor();
            var name = (string)settings["strategy"];
            // The settings name only the class, so StgSMS is looked up as arxWorker.StgSMS; an
            // unknown or missing name throws.
            var type = Type.GetType("arxWorker." + name) ?? throw new Exception($"no strategy {name}");
            var stg = (StgBase)Activator.CreateInstance(type);
            JsonConvert.PopulateObject(settings["parameters"]?.ToString() ?? "{}", stg);
            // Parameters are set first, then the saved state replaces the items, trades, 現金部位 and
            // 資金淨值, so a restart resumes them; Start runs after both.
            stg.LoadItemsAndTrades();
            Global.workStrategy = stg;
            Global.tradeCoin = stg.交易貨幣;
            Global.premiumIndex = stg.PremiumIndex;
            stg.Start();
            Global.agent = new ClsAgent(Global.account, (bool?)settings["testnet"] ?? false);
        }

        public static void ProgramExit(int code) {
            Global.AddInfo($"Program exits with code {code}.");
            Environment.Exit(code);
        }
    }
}

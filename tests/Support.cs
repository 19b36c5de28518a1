/*
 * Test support that starts the Exchange stub as a child process on a temporary feed file,
 * configures the worker through Program.Configure and reads its state back. Configure must run
 * first: it fills Global.workStrategy and Global.agent, which Broker and Position read. Recorder
 * is a strategy whose recorded quotes tests inspect, and Until polls for conditions that arrive
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using arxWorker;
using Newtonsoft.Json.Linq;
using Xunit;

// Global is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace arxWorker.Tests
{
    /// <summary>stubs/Exchange started on a feed of the test's own, stopped on Dispose.</summary>
    sealed class StandInExchange : IDisposable
    {
        readonly Process _process;

        public StandInExchange(IEnumerable<string> feed, double speed = 1)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, feed);
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // BaseDirectory is the build output folder (bin, configuration, framework under the
            // test project), so four parents up is the folder holding stubs, and the stub's DLL is
            // taken from the same configuration and framework folders.
            var dll = Path.Combine(dir.Parent.Parent.Parent.Parent.FullName, "stubs", "Exchange", "bin", dir.Parent.Name, dir.Name, "Exchange.dll");
            var started = new TaskCompletionSource();
            _process = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" \"{path}\" 10000 {speed}") { RedirectStandardOutput = true } };
            // Startup is detected only from the stub's stdout, and TrySetResult lets later
            // matching lines pass harmlessly.
            _process.OutputDataReceived += (s, e) => { if (e.Data?.StartsWith("Exchange started") == true) started.TrySetResult(); };
            _process.Start();
            _process.BeginOutputReadLine();
            // Blocks the constructor for up to 30 seconds, then fails the test if no startup line
            // came.
            Assert.True(started.Task.Wait(TimeSpan.FromSeconds(30)), "the stand-in exchange did not start");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and waiting for exit means the next test
            // starts only after the stub is gone.
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    /// <summary>A strategy that keeps the quotes it gets.</summary>
    class Recorder : StgPIndex
    {
        public List<QuoteEntry> quotes = new List<QuoteEntry>();

        public override Task ExecQuote(QuoteEntry qe)
        {
            // Shares the lock with Quotes, so a read never sees the list mid-add.
            lock (quotes) quotes.Add(qe);
            return Task.CompletedTask;
        }

        public QuoteEntry[] Quotes(string symbol)
        {
            // ToArray returns a snapshot, so callers can use it outside the lock.
            lock (quotes) return quotes.Where(q => q.symbol == symbol).ToArray();
        }
    }

    static class Worker
    {
        // As Program.Main does with a settings file; a fresh start has no saved state.
        public static StgBase Configure(string strategy, object parameters, bool fresh = true)
        {
            // Removes the strategy's saved state file; File.Delete does nothing if it is absent.
            if (fresh) File.Delete(strategy + ".json");
            Program.Configure(JObject.FromObject(new
            {
                account = new { APIKey = "test-key", Secret = "test-secret" },
                auth = new { workerId = "t1" },
                unitSize = 0.001,
                strategy,
                parameters,
            }));
            return Global.workStrategy;
        }

        public static ClsBrokerBinance Broker => (ClsBrokerBinance)Global.agent.broker;

        public static async Task<decimal> Position(string symbol)
        {
            var info = await Broker.apiAccount();
            // Adds up every position entry for the symbol, giving 0 when there is none.
            return info.Positions.Where(p => p.Symbol == symbol).Sum(p => p.Quantity);
        }

        public static async Task Until(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before any delay, so a condition already true returns at
            // once; otherwise it is polled every 100 ms.
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                await Task.Delay(100);
            }
        }

        public static QuoteEntry Q(string symbol, DateTime ts, decimal price, decimal price2 = 0)
        {
            return new QuoteEntry { symbol = symbol, timestamp = ts, price = price, price2 = price2 };
        }
    }
}

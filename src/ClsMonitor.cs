using System;
using System.Threading.Tasks;

namespace arxWorker {
    public class ClsMonitor {
        // Alerts go to standard error, apart from the log on standard output.
        public async Task SendMessage(string msg) {
            await Console.Error.WriteLineAsync($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Global.auth?.workerId}] {msg}");
        }
    }
}

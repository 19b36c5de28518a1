/*
 * Helpers: a DateTime to Unix milliseconds conversion, and a Telegram send that does nothing
 * without a token and only logs its failures.
 */
using System;
using System.Threading.Tasks;
using Telegram.Bot;

namespace arxWorker {
    public static class ClsUtil {
        /// <summary>
        /// A DateTime of Kind Utc is taken as it is; Local and Unspecified are read as local time
        /// before the conversion.
        /// </summary>
        public static long DateTimeToTimestamp(DateTime dt) {
            return new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        // Never throws: StgPIndex awaits it inside a quote.
        public static async Task TeleString(string msg) {
            var tg = Global.telegram;
            if ( string.IsNullOrEmpty(tg?.token) )
                return;
            try {
                var bot = new TelegramBotClient(new TelegramBotClientOptions(tg.token, string.IsNullOrEmpty(tg.apiUrl) ? null : tg.apiUrl));
                await bot.SendMessage(tg.chatId, msg);
            } catch ( Exception ex ) {
                Global.AddInfo("Telegram failed: " + ex.Message);
            }
        }
    }
}

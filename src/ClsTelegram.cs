namespace arxWorker {
    public class ClsTelegram {
        public string token { get; set; }
        public string chatId { get; set; }
        // Empty for Telegram's own servers.
        public string apiUrl { get; set; }
    }
}

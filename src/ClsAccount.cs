/*
 * Account settings from the settings file: API key, secret and base coin.
 */
namespace arxWorker {
    public class ClsAccount {
        public string APIKey { get; set; }
        public string Secret { get; set; }
        public string BaseCoin { get; set; }
    }
}

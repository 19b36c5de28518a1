// Stand-in for the parts of CryptoExchange.Net that arxWorker calls (the package is not served here):
// credentials, call results and stream events. Own code, written from the callers in src/.
namespace CryptoExchange.Net.Authentication
{
    public class ApiCredentials
    {
        public ApiCredentials(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; }
        public string Secret { get; }
    }
}

namespace CryptoExchange.Net.Objects
{
    /// <summary>The exchange's own error code and message.</summary>
    public class Error
    {
        public int? Code { get; set; }
        public string Message { get; set; }
    }

    public class WebCallResult<T>
    {
        public WebCallResult(T data, Error error)
        {
            Data = data;
            Error = error;
        }

        public bool Success => Error == null;
        public Error Error { get; }
        public T Data { get; }
    }
}

namespace CryptoExchange.Net.Sockets
{
    public class DataEvent<T>
    {
        public DataEvent(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}

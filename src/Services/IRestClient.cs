/*
 * Thin JSON-over-HTTP client. Each verb takes a URL, an optional body or query parameters and an
 * optional IAuthentication, and it returns a Newtonsoft JsonReader over the response.
 */
using Newtonsoft.Json;

namespace synchronizer.Services
{
    public interface IRestClient
    {
        /// <summary>
        /// The returned JsonReader is IDisposable, and it is handed to the caller.
        /// </summary>
        JsonReader Get(string url, IAuthentication authentication = null);
        JsonReader Get(string url, System.Collections.Generic.Dictionary<string, object> queryParams, IAuthentication authentication = null);
        JsonReader Post(string url, object requestData = null, IAuthentication authentication = null);
        JsonReader Put(string url, object requestData = null, IAuthentication authentication = null);
        JsonReader Delete(string url, object requestData = null, IAuthentication authentication = null);
    }
}

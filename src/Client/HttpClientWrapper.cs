/*
 * Posts a string body to a URL using one HttpClient held per wrapper, throwing
 * HttpRequestException when the response status is not 2xx.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace synchronizer.Client
{
    public class HttpClientWrapper : IHttpClientWrapper
    {
        private readonly HttpClient _httpClient = new HttpClient();

        public async Task PostAsync(string url, string data)
        {
            var postParameters = new StringContent(data);
            (await _httpClient.PostAsync(url, postParameters).ConfigureAwait(false)).EnsureSuccessStatusCode();
        }
    }
}

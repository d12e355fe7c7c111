using System.Net.Http;

namespace synchronizer.Client
{
    public class HttpClientWrapper : IHttpClientWrapper
    {
        private readonly HttpClient _httpClient = new HttpClient();

        public void PostAsync(string url, string data)
        {
            var postParameters = new StringContent(data);
            _httpClient.PostAsync(url, postParameters);
        }
    }
}

using System.Net.Http;

namespace synchronizer.Client
{
    public interface IHttpClientWrapper
    {
        void PostAsync(string url, string data);
    }

}

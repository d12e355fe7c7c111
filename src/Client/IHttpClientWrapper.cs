/*
 * Abstracts posting string data to a URL as an awaitable task.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace synchronizer.Client
{
    public interface IHttpClientWrapper
    {
        Task PostAsync(string url, string data);
    }

}

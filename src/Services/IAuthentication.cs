/*
 * Hook that adds credentials to an outgoing WebRequest; IRestClient methods accept one optionally.
 */
using System.Net;

namespace synchronizer.Services
{
    public interface IAuthentication
    {
        /// <summary>
        /// Mutates the request in place, so it has to run before the request is sent.
        /// </summary>
        void SetAuthentication(WebRequest req);
    }
}

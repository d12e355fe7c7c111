using System;
using System.Net;
using System.Text;

namespace synchronizer.Services
{
    public class BasicAuth : IAuthentication
    {
        private readonly string _header;

        private BasicAuth(string credentials)
        {
            // The header is built once. For example, "u:p" becomes "Basic dTpw".
            _header = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
        }

        public static IAuthentication Create(string user, string password)
        {
            return Create(user, password, null);
        }

        public static IAuthentication Create(string user, string password, string domain)
        {
            var login = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            return new BasicAuth(login + ":" + password);
        }

        public void SetAuthentication(WebRequest req)
        {
            req.Headers[HttpRequestHeader.Authorization] = _header;
        }
    }
}

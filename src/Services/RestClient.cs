/*
 * Get, Post, Put and Delete all go through Request, accepting 200, 201 and 204, and return the
 * buffered response body wrapped in a JsonTextReader. Request is public for callers that need
 * other accepted codes or the raw stream. A non-null body is sent as JSON. The response is copied
 * into memory so the HTTP response can be disposed before returning. Any other status throws an
 * exception typed for 401, 403, 404 or the general case, carrying the method, URL, status and
 * response text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using synchronizer.Exceptions;

namespace synchronizer.Services
{
    public class RestClient : IRestClient
    {
        public enum HttpMethod
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        private static readonly List<HttpStatusCode> Success = new List<HttpStatusCode>
        {
            HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.NoContent
        };

        public JsonReader Get(string url, IAuthentication authentication = null)
        {
            return Reader(HttpMethod.GET, url, null, authentication);
        }

        /// <summary>
        /// Keys and values are URL-encoded and appended after ? or, if the URL already has a query,
        /// after &amp;. So a = 1 and b = "x y" turn /search into /search?a=1&amp;b=x+y.
        /// </summary>
        public JsonReader Get(string url, Dictionary<string, object> queryParams, IAuthentication authentication = null)
        {
            var query = string.Join("&", queryParams.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(Convert.ToString(p.Value))));
            return Get(url + (url.Contains("?") ? "&" : "?") + query, authentication);
        }

        public JsonReader Post(string url, object requestData = null, IAuthentication authentication = null)
        {
            return Reader(HttpMethod.POST, url, requestData, authentication);
        }

        public JsonReader Put(string url, object requestData = null, IAuthentication authentication = null)
        {
            return Reader(HttpMethod.PUT, url, requestData, authentication);
        }

        public JsonReader Delete(string url, object requestData = null, IAuthentication authentication = null)
        {
            return Reader(HttpMethod.DELETE, url, requestData, authentication);
        }

        private static JsonReader Reader(HttpMethod method, string url, object json, IAuthentication auth)
        {
            return new JsonTextReader(new StreamReader(Request(method, url, json, Success, auth)));
        }

        public static Stream Request(HttpMethod method, string url, object json, List<HttpStatusCode> expectedCodes, IAuthentication auth)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.ToString();
            request.Accept = "application/json";
            if (auth != null)
            {
                auth.SetAuthentication(request);
            }
            // With no body object, no content type or length is set and nothing is written.
            if (json != null)
            {
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                request.ContentType = "application/json";
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // A WebException that carries a response, as error statuses do, is handled like a
                // normal response so the status check below decides the outcome. Failures with no
                // response, such as timeouts, are rethrown.
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }

            using (response)
            {
                var content = new MemoryStream();
                using (var stream = response.GetResponseStream())
                {
                    if (stream != null)
                    {
                        stream.CopyTo(content);
                    }
                }
                // The stream is rewound so callers read the body from its start.
                content.Position = 0;
                // Only statuses in expectedCodes return normally. An empty list makes every
                // response throw, and the message includes the response body.
                if (expectedCodes.Contains(response.StatusCode))
                {
                    return content;
                }

                var message = method + " " + url + " returned " + (int)response.StatusCode + " " + response.StatusDescription
                              + ": " + Encoding.UTF8.GetString(content.ToArray());
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        throw new HttpUnauthorizedException(message);
                    case HttpStatusCode.Forbidden:
                        throw new HttpForbiddenException(message);
                    case HttpStatusCode.NotFound:
                        throw new HttpNotFoundException(message);
                    default:
                        throw new HttpCommunicationException(message);
                }
            }
        }
    }
}

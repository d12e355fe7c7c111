/*
 * Static helpers that send an HTTP request with basic authentication through RestClient and give
 * back the response body. It can come back as a Newtonsoft JSON container, a raw string, or a
 * typed or populated object. The GET, POST, PUT and DELETE helpers all end in the list-based
 * JsonOp, which passes the method, URL, body, accepted status codes and credentials to
 * RestClient.Request and then deserializes the returned stream. The typed helpers go through
 * StreamOp instead and use a camel-case contract resolver.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace synchronizer.Services
{
    public class JsonService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof (JsonService));

        public static JContainer GetJson(String url, string user, string password)
        {
            return JsonOp(RestClient.HttpMethod.GET, url, null, HttpStatusCode.OK, user, password);
        }

        public static JContainer PostJson(String url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonOp(RestClient.HttpMethod.POST, url, json, expectedCode, user, password);
        }

        public static JContainer PostJson(String url, string user, string password, object json, List<HttpStatusCode> expectedCodes)
        {
            return JsonOp(RestClient.HttpMethod.POST, url, json, expectedCodes, user, password);
        }

        public static JContainer PutJson(String url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonOp(RestClient.HttpMethod.PUT, url, json, expectedCode, user, password);
        }

        public static JContainer PutJson(String url, string user, string password, object json, List<HttpStatusCode> expectedCodes)
        {
            return JsonOp(RestClient.HttpMethod.PUT, url, json, expectedCodes, user, password);
        }

        public static JContainer DeleteJson(String url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonOp(RestClient.HttpMethod.DELETE, url, json, expectedCode, user, password);
        }

        /// <summary>
        /// Wraps the single expected code in a one-element list, so both overloads share the
        /// list-based path and RestClient.Request always receives a list.
        /// </summary>
        private static JContainer JsonOp(RestClient.HttpMethod operation, String url, object json, HttpStatusCode expectedCode, string user, string password)
        {
            var expectedCodes = new List<HttpStatusCode> {expectedCode};
            return JsonOp(operation, url, json, expectedCodes, user, password);
        }

        private static JContainer JsonOp(RestClient.HttpMethod operation, String url, object json, List<HttpStatusCode> expectedCodes, string user, string password)
        {
            // GET requests pass a null body; the POST, PUT and DELETE helpers forward the caller's
            // object as the request body.
            var stream = RestClient.Request(operation, url, json, expectedCodes, BasicAuth.Create(user, password));
            // DateParseHandling.None keeps date-looking JSON strings as plain string tokens
            // instead of turning them into DateTime values, so they reach callers exactly as the
            // server sent them.
            var serializer = new JsonSerializer {DateParseHandling = DateParseHandling.None};
            using (var sr = new StreamReader(stream))
            {
                using (var jtr = new JsonTextReader(sr))
                {
                    // The "as" cast gives null when the body holds a bare value such as a number
                    // or string instead of an object or array, and an empty body also deserializes
                    // to null. The using blocks dispose the reader and the response stream.
                    return serializer.Deserialize(jtr) as JContainer;
                }
            }
        }

        public static String GetString(String url, string user, string password)
        {
            return StringOp(RestClient.HttpMethod.GET, url, null, HttpStatusCode.OK, user, password);
        }

        /// <summary>
        /// Reads the whole body as text without any JSON parsing, accepting only the one expected
        /// code.
        /// </summary>
        private static String StringOp(RestClient.HttpMethod operation, String url, object json, HttpStatusCode expectedCode, string user, string password)
        {
            var expectedCodes = new List<HttpStatusCode> { expectedCode };
            using (var sr = new StreamReader(RestClient.Request(operation, url, json, expectedCodes, BasicAuth.Create(user, password))))
            {
                return sr.ReadToEnd();
            }
        }

        public static T GetObject<T>(String url, string user, string password)
        {
            using (var sr = new StreamReader(StreamOp(RestClient.HttpMethod.GET, url, null, HttpStatusCode.OK, BasicAuth.Create(user, password))))
            {
                using (var jtr = new JsonTextReader(sr))
                {
                    // The camel-case resolver is applied while reading the JSON into a new
                    // instance of T.
                    var serializer = new JsonSerializer
                                       {
                                           ContractResolver = new CamelCasePropertyNamesContractResolver()
                                       };
                    return serializer.Deserialize<T>(jtr);
                }
            }
        }

        /// <summary>
        /// Populate writes the JSON values into the existing instance, so properties missing from
        /// the response keep their current values.
        /// </summary>
        public static void PopulateObject<T>(T obj, String url, string user, string password)
        {
            using (var sr = new StreamReader(StreamOp(RestClient.HttpMethod.GET, url, null, HttpStatusCode.OK, BasicAuth.Create(user, password))))
            {
                using (var jtr = new JsonTextReader(sr))
                {
                    var serializer = new JsonSerializer
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    };
                    serializer.Populate(jtr, obj);
                }
            }
        }

        /// <summary>
        /// Returns the response stream unread; the caller has to dispose it, which GetObject and
        /// PopulateObject do through their StreamReader using blocks.
        /// </summary>
        private static Stream StreamOp(RestClient.HttpMethod operation, String url, object json, HttpStatusCode expectedCode, IAuthentication authentication)
        {
            var expectedCodes = new List<HttpStatusCode> { expectedCode };
            return RestClient.Request(operation, url, json, expectedCodes, authentication);
        }
    }
}

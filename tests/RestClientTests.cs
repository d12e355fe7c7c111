/*
 * Tests the JSON HTTP helpers against a one-shot HttpListener on a free local port. ServeOnce
 * answers a single request with a fixed status and body and reports the method, Authorization
 * header and body the server received. The first test checks that a POST sends JSON with Basic
 * authentication and returns the parsed body when the status is the expected one. The theory
 * checks which exception each error status ends in, and that a domain is written into the Basic
 * credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using synchronizer.Exceptions;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class RestClientTests
    {
        // Serves one request with the given status and body; returns what the server saw.
        private static Task<Tuple<string, string, string>> ServeOnce(string prefix, int status, string body)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // The listener is started before the task is returned, so the client's request cannot
            // arrive before anything listens.
            listener.Start();
            return Task.Run(() =>
            {
                // Blocks until the first request comes in; only that one request is handled.
                var context = listener.GetContext();
                string received;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    received = reader.ReadToEnd();
                }
                var seen = Tuple.Create(context.Request.HttpMethod, context.Request.Headers["Authorization"], received);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                // The length is set before writing, so the client reads a complete body without
                // chunking.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                // Stopping after one response frees the port, so each ServeOnce serves exactly one
                // request.
                listener.Stop();
                return seen;
            });
        }

        [Fact]
        public void PostSendsJsonAndBasicAuthAndReturnsBodyOfExpectedStatus()
        {
            var prefix = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/";
            var server = ServeOnce(prefix, 201, "{\"key\":\"TJ-7\"}");

            // Created (201) is passed as the expected status, matching what ServeOnce answers, so
            // the body is returned instead of an exception being raised.
            var result = JsonService.PostJson(prefix + "rest/api/latest/issue", "alice", "alice-pw",
                new { fields = new { summary = "hello" } }, HttpStatusCode.Created);

            Assert.Equal("TJ-7", result["key"].Value<string>());
            // Result waits for the server task, so the recorded request is complete before it is
            // checked.
            var seen = server.Result;
            Assert.Equal("POST", seen.Item1);
            // Basic authentication is the base64 of "user:password", here "alice:alice-pw".
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:alice-pw")), seen.Item2);
            Assert.Equal("hello", JObject.Parse(seen.Item3)["fields"]["summary"].Value<string>());
        }

        [Theory]
        [InlineData(401, typeof(HttpUnauthorizedException))]
        [InlineData(403, typeof(HttpForbiddenException))]
        [InlineData(404, typeof(HttpNotFoundException))]
        [InlineData(500, typeof(HttpCommunicationException))]
        public void UnexpectedStatusEndsInItsException(int status, Type expected)
        {
            var prefix = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/";
            // The body has the shape of a Jira error response; the test expects the exception type
            // to follow the status, e.g. 404 gives HttpNotFoundException.
            var server = ServeOnce(prefix, status, "{\"errorMessages\":[\"no\"]}");

            var client = new RestClient();
            // Record.Exception captures the throw instead of failing the test, so its type can be
            // asserted.
            var ex = Record.Exception(() => client.Get(prefix + "rest/api/latest/project", BasicAuth.Create("bob", "x", "TFS")));

            Assert.IsType(expected, ex);
            // With the domain "TFS" the user is sent as "TFS\bob", so the credentials encoded are
            // "TFS\bob:x".
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("TFS\\bob:x")), server.Result.Item2);
        }
    }
}

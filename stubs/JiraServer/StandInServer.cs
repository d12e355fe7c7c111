// Stands in for the outside servers: Jira (under /jira), TFS Git REST (under /tfs) and the Google Analytics collector (/collect).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    public class StandInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JiraApi _jira;
        private readonly TfsGitApi _tfs;
        private readonly List<JObject> _hits = new List<JObject>();

        public StandInServer(string prefix, string jiraSeedPath, string tfsStorePath)
        {
            var uri = new Uri(prefix.EndsWith("/") ? prefix : prefix + "/");
            _listener.Prefixes.Add(uri.ToString());
            if (uri.Host == "127.0.0.1" || uri.Host == "localhost")
            {
                // answer both loopback names (HttpListener checks the Host header against its prefixes)
                _listener.Prefixes.Add(new UriBuilder(uri) { Host = uri.Host == "localhost" ? "127.0.0.1" : "localhost" }.Uri.ToString());
            }
            using (var r = new JsonTextReader(new StringReader(File.ReadAllText(jiraSeedPath))) { DateParseHandling = DateParseHandling.None })
            {
                _jira = new JiraApi(JObject.Load(r));
            }
            _tfs = new TfsGitApi(tfsStorePath);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "StandInServer" }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try
                {
                    c = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        private void Handle(HttpListenerContext c)
        {
            Ctx x = null;
            try
            {
                x = new Ctx(c);
                if (x.Under("/jira"))
                {
                    _jira.Handle(x);
                }
                else if (x.Under("/tfs"))
                {
                    _tfs.Handle(x);
                }
                else if (x.Under("/collect"))
                {
                    Collect(x);
                }
                else
                {
                    throw new HttpError(404, "Not found: " + x.FullPath);
                }
            }
            catch (HttpError e)
            {
                x?.Error(e.Status, e.Message, e.Errors);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try
                {
                    x?.Error(500, e.Message);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    c.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        // Measurement Protocol hits: GET query or POST body (one hit a line, as /batch does).
        private void Collect(Ctx x)
        {
            // The GET /collect/hits listing is this stub's own and has no counterpart in the
            // Google Analytics collector. It returns every hit received since start, kept only in
            // memory.
            if (x.Path == "/hits" && x.Method == "GET")
            {
                lock (_hits)
                {
                    x.Send(200, new JArray(_hits));
                }
                return;
            }
            if (x.Path != "")
            {
                throw new HttpError(404, "Not found");
            }
            var lines = x.Method == "POST" ? x.Text.Split('\n') : new[] { x.Query };
            lock (_hits)
            {
                foreach (var line in lines.Where(l => l.Trim().Length > 0))
                {
                    var q = Ctx.ParseQuery(line.Trim());
                    _hits.Add(new JObject(q.AllKeys.Where(k => k != null).Select(k => new JProperty(k, q[k]))));
                }
            }
            // The Google Analytics collector answers a hit with a small GIF image, but this stub
            // sends status 200 with an empty body.
            x.Send(200, null);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: mono JiraServer.exe <host> <port> <jira-seed.json> <tfs-store.json>");
                return 2;
            }
            var server = new StandInServer("http://" + args[0] + ":" + args[1] + "/", args[2], args[3]);
            server.Start();
            Console.WriteLine("Stand-in server on http://{0}:{1}/ (Jira /jira, TFS /tfs, analytics /collect)", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    internal class HttpError : Exception
    {
        public readonly int Status;
        public readonly JObject Errors;
        private readonly string _message;

        public HttpError(int status, string message, JObject errors = null)
        {
            Status = status;
            Errors = errors;
            _message = message;
        }

        public override string Message => _message;

        public static void If(bool failed, int status, string message, JObject errors = null)
        {
            if (failed)
            {
                throw new HttpError(status, message, errors);
            }
        }
    }

    // One request: path below the context path, query, body, answers.
    internal class Ctx
    {
        public readonly HttpListenerContext C;
        public readonly string Method, FullPath, Query, Base;
        public readonly NameValueCollection Q;
        public readonly byte[] Body;
        public string Path, Root;
        public string[] Seg;

        public Ctx(HttpListenerContext c)
        {
            C = c;
            Method = c.Request.HttpMethod;
            var raw = c.Request.RawUrl;
            var qi = raw.IndexOf('?');
            FullPath = qi < 0 ? raw : raw.Substring(0, qi);
            Query = qi < 0 ? "" : raw.Substring(qi + 1);
            Q = ParseQuery(Query);
            Base = c.Request.Url.GetLeftPart(UriPartial.Authority);
            using (var ms = new MemoryStream())
            {
                if (c.Request.HasEntityBody)
                {
                    c.Request.InputStream.CopyTo(ms);
                }
                Body = ms.ToArray();
            }
        }

        public bool Under(string prefix)
        {
            if (FullPath != prefix && !FullPath.StartsWith(prefix + "/"))
            {
                return false;
            }
            Root = Base + prefix;
            Path = FullPath.Substring(prefix.Length);
            Seg = Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            return true;
        }

        public static NameValueCollection ParseQuery(string query)
        {
            var q = new NameValueCollection();
            foreach (var pair in query.Split('&').Where(p => p.Length > 0))
            {
                var eq = pair.IndexOf('=');
                var k = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                q.Add(k, eq < 0 ? "" : Decode(pair.Substring(eq + 1)));
            }
            return q;
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        public string Text => Encoding.UTF8.GetString(Body);

        public JToken Json()
        {
            try
            {
                using (var r = new JsonTextReader(new StringReader(Text)) { DateParseHandling = DateParseHandling.None })
                {
                    return JToken.ReadFrom(r);
                }
            }
            catch (JsonException e)
            {
                throw new HttpError(400, "Unexpected body: " + e.Message);
            }
        }

        public JObject JsonObject()
        {
            var o = Json() as JObject;
            if (o == null)
            {
                throw new HttpError(400, "A JSON object is expected");
            }
            return o;
        }

        // user name and password of a Basic Authorization header, or null
        public string[] Credentials()
        {
            var h = C.Request.Headers["Authorization"];
            if (h == null || !h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                var s = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim()));
                var i = s.IndexOf(':');
                return i < 0 ? null : new[] { s.Substring(0, i), s.Substring(i + 1) };
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public void Send(int status, JToken json)
        {
            C.Response.StatusCode = status;
            C.Response.ContentLength64 = 0;
            if (json != null)
            {
                SendBytes(status, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json;charset=UTF-8");
            }
        }

        public void SendBytes(int status, byte[] data, string contentType)
        {
            C.Response.StatusCode = status;
            C.Response.ContentType = contentType;
            C.Response.ContentLength64 = data.Length;
            C.Response.OutputStream.Write(data, 0, data.Length);
        }

        public void Error(int status, string message, JObject errors = null)
        {
            var messages = new JArray();
            if (!string.IsNullOrEmpty(message))
            {
                messages.Add(message);
            }
            Send(status, new JObject { ["errorMessages"] = messages, ["errors"] = errors ?? new JObject() });
        }
    }
}

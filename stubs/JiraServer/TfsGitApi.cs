// Stands in for the TFS REST API the project calls over HTTP: Git repositories, pushes, commits, refs and work item attachment downloads, read from the TFS store file.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    internal class TfsGitApi
    {
        private readonly string _path;
        private readonly object _lock = new object();
        private JObject _store;
        private DateTime _stamp;

        public TfsGitApi(string path)
        {
            _path = Path.GetFullPath(path);
        }

        // The store is reread whenever its write time changes (writers replace it atomically).
        private JObject Store()
        {
            lock (_lock)
            {
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        var stamp = File.GetLastWriteTimeUtc(_path);
                        if (_store == null || stamp != _stamp)
                        {
                            using (var r = new JsonTextReader(new StringReader(File.ReadAllText(_path))) { DateParseHandling = DateParseHandling.None })
                            {
                                _store = JObject.Load(r);
                            }
                            _stamp = stamp;
                        }
                        return _store;
                    }
                    catch (Exception e) when (attempt < 5 && (e is IOException || e is JsonException))
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public void Handle(Ctx x)
        {
            var store = Store();
            var cred = x.Credentials();
            // Only a Basic Authorization header checked against the store's users is accepted
            // here, ignoring letter case and any domain part before a backslash in the account
            // name. TFS itself also accepts Windows (NTLM or Kerberos) sign-in.
            if (cred == null || !(store["users"] ?? new JArray()).Any(u => Account((string)u["account"]) == Account(cred[0]) && (string)u["password"] == cred[1]))
            {
                x.C.Response.AddHeader("WWW-Authenticate", "Basic realm=\"tfs\"");
                throw new HttpError(401, "TF400813: The user is not authorized to access this resource.");
            }
            var s = x.Seg;
            var coll = s.Length < 3 || s[1] != "_apis" ? null
                : (store["collections"] ?? new JArray()).FirstOrDefault(c => string.Equals((string)c["name"], s[0], StringComparison.OrdinalIgnoreCase));
            HttpError.If(coll == null, 404, "Not found: " + x.Path);
            var collUrl = x.Root + "/" + Uri.EscapeDataString((string)coll["name"]);
            if (s[2] == "wit" && s.Length == 5 && s[3] == "attachments")
            {
                var a = (coll["attachments"] ?? new JArray()).FirstOrDefault(t => string.Equals((string)t["id"], s[4], StringComparison.OrdinalIgnoreCase));
                HttpError.If(a == null, 404, "TF401001: The attachment " + s[4] + " does not exist.");
                x.C.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + (x.Q["fileName"] ?? (string)a["name"]) + "\"");
                x.SendBytes(200, Convert.FromBase64String((string)a["content"] ?? ""), "application/octet-stream");
                return;
            }
            HttpError.If(s[2] != "git" || s.Length < 4 || s[3] != "repositories", 404, "Not found: " + x.Path);
            var repos = (coll["gitRepositories"] ?? new JArray()).Cast<JObject>().ToList();
            if (s.Length == 4)
            {
                x.Send(200, List(repos.Select(r => RepoJson(coll, r, collUrl))));
                return;
            }
            var repo = repos.FirstOrDefault(r => string.Equals((string)r["id"], s[4], StringComparison.OrdinalIgnoreCase))
                       ?? repos.FirstOrDefault(r => string.Equals((string)r["name"], s[4], StringComparison.OrdinalIgnoreCase));
            HttpError.If(repo == null, 404, "TF401019: The Git repository with name or identifier " + s[4] + " does not exist.");
            var repoUrl = collUrl + "/_apis/git/repositories/" + repo["id"];
            var pushes = (repo["pushes"] ?? new JArray()).Cast<JObject>().OrderByDescending(p => (int)p["pushId"]).ToList();
            if (s.Length == 5)
            {
                x.Send(200, RepoJson(coll, repo, collUrl));
            }
            else if (s[5] == "pushes" && s.Length == 6)
            {
                var from = Date(x.Q["fromdate"]);
                var to = Date(x.Q["todate"]);
                var found = pushes.Where(p => (from == null || Date((string)p["date"]) >= from) && (to == null || Date((string)p["date"]) <= to))
                    .Skip(Int(x.Q["$skip"], 0)).Take(Int(x.Q["$top"], 100));
                x.Send(200, List(found.Select(p => new JObject
                {
                    ["pushId"] = p["pushId"], ["date"] = p["date"], ["url"] = repoUrl + "/pushes/" + p["pushId"]
                })));
            }
            else if (s[5] == "pushes" && s.Length == 7)
            {
                var p = pushes.FirstOrDefault(t => (string)t["pushId"] == s[6]);
                HttpError.If(p == null, 404, "TF401180: The requested push " + s[6] + " could not be found.");
                var o = new JObject { ["pushId"] = p["pushId"], ["date"] = p["date"], ["url"] = repoUrl + "/pushes/" + p["pushId"] };
                var n = Int(x.Q["includeCommits"], 0);
                if (n > 0)
                {
                    o["commits"] = new JArray((p["commits"] ?? new JArray()).Take(n)
                        .Select(sha => Commit(repo, (string)sha)).Where(c => c != null).Select(c => CommitJson(c, repoUrl, 0)));
                }
                x.Send(200, o);
            }
            else if (s[5] == "commits" && s.Length == 7)
            {
                var c = Commit(repo, s[6]);
                HttpError.If(c == null, 404, "TF401175: The commit " + s[6] + " could not be found.");
                x.Send(200, CommitJson(c, repoUrl, Int(x.Q["changeCount"], 0)));
            }
            else if (s[5] == "refs" && (s.Length == 6 || s.Length == 7 && s[6] == "heads"))
            {
                var prefix = "refs/" + (s.Length == 7 ? "heads/" : x.Q["filter"] ?? "");
                x.Send(200, List((repo["refs"] ?? new JArray()).Where(r => ((string)r["name"]).StartsWith(prefix)).Select(r => new JObject
                {
                    ["name"] = r["name"], ["objectId"] = r["objectId"], ["url"] = repoUrl + "/refs/" + ((string)r["name"]).Substring(5)
                })));
            }
            else
            {
                throw new HttpError(404, "Not found: " + x.Path);
            }
        }

        private static string Account(string name) => (name ?? "").Substring((name ?? "").LastIndexOf('\\') + 1).ToLowerInvariant();

        private static JObject List(System.Collections.Generic.IEnumerable<JToken> items)
        {
            var a = new JArray(items);
            return new JObject { ["count"] = a.Count, ["value"] = a };
        }

        private static int Int(string s, int fallback)
        {
            int n;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        // ISO dates; a '+' of an offset that the client did not encode arrives as a space, which is refused.
        private static DateTime? Date(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            DateTime d;
            if (!DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            {
                throw new HttpError(400, "Invalid date: " + s);
            }
            return d;
        }

        private static JObject RepoJson(JToken coll, JObject repo, string collUrl)
        {
            var project = (coll["projects"] ?? new JArray()).FirstOrDefault(p => string.Equals((string)p["id"], (string)repo["projectId"], StringComparison.OrdinalIgnoreCase));
            // Every repository gets the fixed default branch refs/heads/master and a project state
            // of wellFormed. TFS reports each repository's own default branch and each project's
            // actual state.
            return new JObject
            {
                ["id"] = repo["id"],
                ["name"] = repo["name"],
                ["url"] = collUrl + "/_apis/git/repositories/" + repo["id"],
                ["project"] = new JObject
                {
                    ["id"] = repo["projectId"], ["name"] = project?["name"], ["url"] = collUrl + "/_apis/projects/" + repo["projectId"], ["state"] = "wellFormed"
                },
                ["defaultBranch"] = "refs/heads/master",
                ["remoteUrl"] = collUrl + "/_git/" + Uri.EscapeDataString((string)repo["name"])
            };
        }

        private static JObject Commit(JObject repo, string sha) =>
            (repo["commits"] ?? new JArray()).Cast<JObject>().FirstOrDefault(c => string.Equals((string)c["commitId"], sha, StringComparison.OrdinalIgnoreCase));

        private static JObject CommitJson(JObject c, string repoUrl, int changeCount)
        {
            var changes = (c["changes"] ?? new JArray()).ToList();
            var counts = c["changeCounts"] as JObject ?? new JObject();
            if (c["changeCounts"] == null)
            {
                foreach (var g in changes.GroupBy(ch => Capitalize((string)ch["changeType"])))
                {
                    counts[g.Key] = g.Count();
                }
            }
            var o = new JObject
            {
                ["commitId"] = c["commitId"],
                ["author"] = c["author"] ?? c["committer"],
                ["committer"] = c["committer"],
                ["comment"] = c["comment"],
                ["changeCounts"] = counts,
                ["url"] = repoUrl + "/commits/" + c["commitId"]
            };
            if (changeCount > 0)
            {
                o["changes"] = new JArray(changes.Take(changeCount));
            }
            return o;
        }

        private static string Capitalize(string changeType)
        {
            return string.Join(", ", (changeType ?? "edit").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0)
                .Select(t => char.ToUpperInvariant(t[0]) + t.Substring(1)));
        }
    }
}

// Stands in for a Jira Server (REST API, Jira Software boards and sprints, the TFS4JIRA add-on's licence resource): in-memory state started from a seed file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    internal class JiraApi
    {
        private const string SprintField = "com.pyxis.greenhopper.jira:gh-sprint";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, string> SelfPaths = new Dictionary<string, string>
        {
            { "priority", "priority/" }, { "resolution", "resolution/" }, { "component", "component/" }, { "issuetype", "issuetype/" },
            { "project", "project/" }, { "option", "customFieldOption/" }, { "option-with-child", "customFieldOption/" }
        };

        private readonly object _lock = new object();
        private readonly JObject _seed;
        private readonly TimeZoneInfo _tz;
        private readonly TimeSpan _skew;
        private readonly List<FieldDef> _fields;
        private readonly List<Issue> _issues = new List<Issue>();
        private readonly Dictionary<int, byte[]> _files = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, int> _counters = new Dictionary<string, int>();
        private int _nextIssueId = 10000, _nextId = 10000;
        private Ctx _x;
        private string[] _r;
        private string _me;

        private class FieldDef
        {
            public string Id, Name, Type, Items, Custom, System;
            public bool Required;
            public JObject Schema;
            public JArray Allowed;
            public string[] Types;
            public string Kind => Type == "array" ? Items : Type;
        }

        private class Issue
        {
            public int Id;
            public string Key, Project, Type, Status, Parent, Creator;
            public JObject F = new JObject();
            public DateTime Created, Updated;
            public DateTime? Resolved;
            public long? Orig, Remain, Spent;
            public List<int> Sprints = new List<int>();
            public List<JObject> Comments = new List<JObject>(), Histories = new List<JObject>(), Attachments = new List<JObject>(), Worklogs = new List<JObject>();
            public JObject Props = new JObject();
        }

        public JiraApi(JObject seed)
        {
            _seed = seed;
            // The seed's clockSkewSeconds shifts every time this server reports or stamps,
            // imitating a server clock that is out of step with the client's (see Now).
            _skew = TimeSpan.FromSeconds((double?)seed["clockSkewSeconds"] ?? 0);
            _tz = Zone((string)seed["serverTimeZone"]);
            _fields = Seeds("fields").Select(f => new FieldDef
            {
                Id = (string)f["id"], Name = (string)f["name"], Required = (bool?)f["required"] ?? false, Schema = (JObject)f["schema"],
                Type = (string)f["schema"]["type"], Items = (string)f["schema"]["items"], Custom = (string)f["schema"]["custom"],
                System = (string)f["schema"]["system"], Allowed = f["allowedValues"] as JArray, Types = f["issueTypes"]?.Select(t => (string)t).ToArray()
            }).ToList();
            foreach (var s in Seeds("issues"))
            {
                var key = (string)s["key"];
                var project = key.Substring(0, key.LastIndexOf('-'));
                var fields = (JObject)s["fields"];
                var created = ParseDate((string)s["created"]) ?? Now();
                var i = new Issue
                {
                    Id = _nextIssueId++, Key = key, Project = project, Type = (string)Named("issueTypes", (string)s["type"])["id"],
                    Status = (string)Named("statuses", (string)s["status"] ?? (string)seed["initialStatus"])["id"], Parent = (string)s["parent"],
                    Creator = (string)fields["reporter"]?["name"] ?? (string)Seeds("users").First()["name"], Created = created,
                    Updated = ParseDate((string)s["updated"]) ?? created, Sprints = (s["sprints"] ?? new JArray()).Select(v => (int)v).ToList()
                };
                Apply(i, fields, null, null, true);
                if (s["resolution"] != null)
                {
                    i.F["resolution"] = Named("resolutions", (string)s["resolution"])["id"];
                    i.Resolved = i.Updated;
                }
                foreach (var c in s["comments"] ?? new JArray())
                {
                    var at = ParseDate((string)c["created"]) ?? created;
                    i.Comments.Add(new JObject { ["id"] = _nextId++, ["author"] = c["author"], ["body"] = c["body"], ["created"] = at, ["updated"] = at });
                }
                _issues.Add(i);
                _counters[project] = Math.Max(_counters.ContainsKey(project) ? _counters[project] : 0, int.Parse(key.Substring(project.Length + 1)));
            }
        }

        public void Handle(Ctx x)
        {
            var s = x.Seg;
            if (s.Length == 5 && s[0] == "rest" && s[1] == "com.evleno.jira.plugins.bork" && s[3] == "sync" && s[4] == "information")
            {
                // The add-on's licence: never allowed, whatever is asked.
                x.Send(200, new JObject { ["error"] = false, ["allowed"] = false, ["isEvaluation"] = false, ["pluginVersion"] = "6.0.0" });
                return;
            }
            // Every request except the licence one needs Basic credentials of a seed user,
            // compared in plain text. Real Jira also serves some resources, such as serverInfo,
            // anonymously and accepts session logins.
            var cred = x.Credentials();
            var user = cred == null ? null : User(cred[0]);
            if (user == null || (string)user["password"] != cred[1])
            {
                x.C.Response.AddHeader("WWW-Authenticate", "Basic realm=\"jira\"");
                throw new HttpError(401, "You are not authenticated. Authentication required to perform this operation.");
            }
            lock (_lock)
            {
                _x = x;
                _me = (string)user["name"];
                _r = s.Skip(3).ToArray();
                if (s.Length >= 3 && s[0] == "rest" && s[1] == "api" && (s[2] == "2" || s[2] == "latest"))
                {
                    RestApi();
                }
                else if (s.Length >= 3 && s[0] == "rest" && (s[1] == "greenhopper" && s[2] == "1.0" || s[1] == "agile" && (s[2] == "1.0" || s[2] == "latest")))
                {
                    Agile(s[1] == "greenhopper");
                }
                else if (s.Length >= 3 && s[0] == "secure" && s[1] == "attachment" && x.Method == "GET")
                {
                    var a = _issues.SelectMany(i => i.Attachments).FirstOrDefault(t => (string)t["id"] == s[2]);
                    HttpError.If(a == null, 404, "The attachment " + s[2] + " does not exist.");
                    x.SendBytes(200, _files[(int)a["id"]], (string)a["mimeType"]);
                }
                else
                {
                    throw new HttpError(404, "Not found: " + x.Path);
                }
            }
        }

        private bool M(string method, string pattern)
        {
            var p = pattern.Split('/');
            return _x.Method == method && p.Length == _r.Length && p.Select((t, k) => t == "*" || t == _r[k]).All(b => b);
        }

        private void RestApi()
        {
            if (M("GET", "serverInfo"))
            {
                // buildNumber, buildDate and scmInfo are fixed values here, unlike a real
                // installation; only baseUrl, version, serverTime and serverTitle vary.
                var version = (string)_seed["version"];
                _x.Send(200, new JObject
                {
                    ["baseUrl"] = _x.Root, ["version"] = version, ["versionNumbers"] = new JArray(version.Split('.').Select(int.Parse)),
                    ["deploymentType"] = "Server", ["buildNumber"] = 73019, ["buildDate"] = "2017-05-01T00:00:00.000+0000",
                    ["serverTime"] = JDate(Now()), ["scmInfo"] = "stand-in", ["serverTitle"] = _seed["serverTitle"]
                });
            }
            else if (M("GET", "user"))
            {
                // In this stub a user's key is always its name (see UserJson), so username and key
                // find the same user; in Jira the two can differ.
                var u = UserJson(_x.Q["username"] ?? _x.Q["key"]);
                HttpError.If(u == null, 404, "The user named '" + _x.Q["username"] + "' does not exist");
                _x.Send(200, u);
            }
            else if (M("GET", "user/assignable/search"))
            {
                // Any project or issueKey parameter is ignored, and every seed user whose name
                // starts with the text is listed, ordered by name. Jira requires a project or
                // issue, returns only users who may be assigned there, and also matches display
                // names and e-mail addresses.
                var all = Seeds("users").Where(u => _x.Q["username"] == null || ((string)u["name"]).StartsWith(_x.Q["username"], StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => (string)u["name"]).Select(u => UserJson((string)u["name"]));
                _x.Send(200, new JArray(all.Skip(Int(_x.Q["startAt"], 0)).Take(Int(_x.Q["maxResults"], 50))));
            }
            else if (M("GET", "project"))
            {
                _x.Send(200, new JArray(Seeds("projects").Select(p => ProjectJson(p, false))));
            }
            else if (M("GET", "project/*"))
            {
                _x.Send(200, ProjectJson(ProjectOf(_r[1]), true));
            }
            else if (M("GET", "issue/createmeta"))
            {
                CreateMeta();
            }
            else if (M("GET", "issuetype"))
            {
                _x.Send(200, new JArray(Seeds("issueTypes").Select(TypeJson)));
            }
            else if (M("GET", "status"))
            {
                _x.Send(200, new JArray(Seeds("statuses").Select(t => StatusJson((string)t["id"]))));
            }
            else if (M("GET", "resolution") || M("GET", "priority"))
            {
                var kind = _r[0];
                _x.Send(200, new JArray(Seeds(kind == "priority" ? "priorities" : "resolutions").Select(o => OptionJson(kind, o))));
            }
            else if (M("POST", "search"))
            {
                // Only the POST form of search is served here; Jira also answers GET search with
                // the query and options in the query string.
                Search();
            }
            else if (M("POST", "issue"))
            {
                Create();
            }
            else if (_r.Length >= 2 && _r[0] == "issue")
            {
                IssueApi(Find(_r[1]));
            }
            else
            {
                throw new HttpError(404, "Not found: " + _x.Path);
            }
        }

        private void IssueApi(Issue i)
        {
            var items = new List<JObject>();
            if (M("GET", "issue/*"))
            {
                // A fields parameter is not read, so every field of the issue type is sent; Jira
                // can limit the answer to the fields asked for.
                var expand = _x.Q["expand"] ?? "";
                _x.Send(200, IssueJson(i, expand.Contains("renderedFields"), expand.Contains("changelog")));
            }
            else if (M("PUT", "issue/*"))
            {
                var body = _x.JsonObject();
                // Jira also accepts add, set and remove operations under update; this stub rejects
                // any non-empty update.
                HttpError.If(body["update"] is JObject && ((JObject)body["update"]).Count > 0, 400, "The stand-in takes issue changes in \"fields\" only");
                Apply(i, body["fields"] as JObject ?? new JObject(), items, null, false);
                Commit(i, items);
                _x.Send(204, null);
            }
            else if (M("DELETE", "issue/*"))
            {
                var subs = Subtasks(i).ToList();
                HttpError.If(subs.Count > 0 && _x.Q["deleteSubtasks"] != "true", 400, "The issue has subtasks; set deleteSubtasks=true to delete them too.");
                foreach (var j in subs.Concat(new[] { i }))
                {
                    _issues.Remove(j);
                    j.Attachments.ForEach(a => _files.Remove((int)a["id"]));
                }
                _x.Send(204, null);
            }
            else if (M("POST", "issue/*/comment"))
            {
                // Only the body is read. A visibility restriction in the request is ignored here,
                // whereas Jira limits who can see such a comment.
                var text = (string)_x.JsonObject()["body"];
                HttpError.If(string.IsNullOrWhiteSpace(text), 400, null, new JObject { ["comment"] = "Comment body can not be empty!" });
                var c = new JObject { ["id"] = _nextId++, ["author"] = _me, ["body"] = text, ["created"] = Now(), ["updated"] = Now() };
                i.Comments.Add(c);
                i.Updated = Now();
                _x.Send(201, CommentJson(i, c, false));
            }
            else if (M("POST", "issue/*/worklog"))
            {
                Worklog(i);
            }
            else if (M("GET", "issue/*/properties/*") || M("PUT", "issue/*/properties/*") || M("DELETE", "issue/*/properties/*"))
            {
                var name = _r[3];
                var old = i.Props[name];
                if (_x.Method == "PUT")
                {
                    i.Props[name] = _x.Json();
                    _x.Send(old == null ? 201 : 200, null);
                    return;
                }
                HttpError.If(old == null, 404, "The property with key '" + name + "' does not exist.");
                if (_x.Method == "GET")
                {
                    _x.Send(200, new JObject { ["key"] = name, ["value"] = old });
                }
                else
                {
                    i.Props.Remove(name);
                    _x.Send(204, null);
                }
            }
            else if (M("GET", "issue/*/transitions"))
            {
                // Each transition's fields are always included here; Jira sends them only when
                // asked with expand=transitions.fields.
                _x.Send(200, new JObject { ["expand"] = "transitions", ["transitions"] = new JArray(TransitionsFrom(i).Select(t => TransitionJson(i, t))) });
            }
            else if (M("POST", "issue/*/transitions"))
            {
                Transition(i);
            }
            else if (M("POST", "issue/*/attachments"))
            {
                if (!string.Equals(_x.C.Request.Headers["X-Atlassian-Token"], "nocheck", StringComparison.OrdinalIgnoreCase))
                {
                    _x.SendBytes(403, Encoding.UTF8.GetBytes("XSRF check failed"), "text/plain");
                    return;
                }
                var added = new JArray();
                // Files of any size are taken here; Jira refuses attachments over its configured
                // size limit or when attachments are turned off.
                foreach (var part in Multipart())
                {
                    var a = new JObject
                    {
                        ["id"] = _nextId++, ["filename"] = part.Item1, ["author"] = _me, ["created"] = Now(), ["size"] = part.Item3.Length, ["mimeType"] = part.Item2
                    };
                    _files[(int)a["id"]] = part.Item3;
                    i.Attachments.Add(a);
                    items.Add(Item("Attachment", "jira", null, null, (string)a["id"], part.Item1));
                    added.Add(AttachmentJson(a, false));
                }
                HttpError.If(added.Count == 0, 400, "No file part named \"file\" in the request");
                Commit(i, items);
                _x.Send(200, added);
            }
            else
            {
                throw new HttpError(404, "Not found: " + _x.Path);
            }
        }

        private void CreateMeta()
        {
            // Projects are chosen by projectKeys and projectIds, and issue types by
            // issuetypeNames; an issuetypeIds filter, which Jira also accepts, is not read.
            var keys = (_x.Q["projectKeys"] ?? "").Split(',').Concat((_x.Q["projectIds"] ?? "").Split(',')).Where(k => k.Length > 0).ToList();
            var typeNames = _x.Q["issuetypeNames"]?.Split(',');
            var withFields = (_x.Q["expand"] ?? "").Contains("projects.issuetypes.fields");
            var projects = Seeds("projects").Where(p => keys.Count == 0 || keys.Any(k => Eq(k, (string)p["key"]) || k == (string)p["id"]));
            _x.Send(200, new JObject
            {
                ["expand"] = "projects",
                ["projects"] = new JArray(projects.Select(p =>
                {
                    var o = ProjectJson(p, false);
                    o["issuetypes"] = new JArray(Seeds("issueTypes").Where(t => typeNames == null || typeNames.Contains((string)t["name"])).Select(t =>
                    {
                        var tj = TypeJson(t);
                        if (withFields)
                        {
                            tj["fields"] = new JObject(FieldsFor(t).Select(f => new JProperty(f.Id, FieldMeta(f, t))));
                        }
                        return tj;
                    }));
                    return o;
                }))
            });
        }

        private JObject FieldMeta(FieldDef f, JObject type)
        {
            var o = new JObject
            {
                ["required"] = f.Required, ["schema"] = f.Schema.DeepClone(), ["name"] = f.Name, ["key"] = f.Id, ["hasDefaultValue"] = false,
                ["operations"] = new JArray(f.Type == "array" ? new[] { "add", "set", "remove" } : new[] { "set" })
            };
            var options = Options(f, type);
            if (options != null && f.Custom != SprintField)
            {
                o["allowedValues"] = new JArray(options.Select(v => f.Kind == "issuetype" ? TypeJson(v) : f.Kind == "project" ? ProjectJson(v, false) : OptionJson(f.Kind, v)));
            }
            return o;
        }

        private void Create()
        {
            var fields = _x.JsonObject()["fields"] as JObject;
            HttpError.If(fields == null, 400, "Issue fields are required");
            var errors = new JObject();
            var project = Seeds("projects").FirstOrDefault(p => Eq(Str(fields["project"], "key"), (string)p["key"]) || Str(fields["project"], "id") == (string)p["id"]);
            var type = Seeds("issueTypes").FirstOrDefault(t => Str(fields["issuetype"], "name") == (string)t["name"] || Str(fields["issuetype"], "id") == (string)t["id"]);
            Issue parent = null;
            if (project == null)
            {
                errors["project"] = "valid project is required";
            }
            if (type == null)
            {
                errors["issuetype"] = "valid issue type is required";
            }
            else if ((bool)type["subtask"])
            {
                var pk = Str(fields["parent"], "key") ?? Str(fields["parent"], "id");
                parent = pk == null ? null : _issues.FirstOrDefault(j => Eq(j.Key, pk) || j.Id.ToString(Inv) == pk);
                if (parent == null)
                {
                    errors["parent"] = pk == null ? "Issue type is a sub-task but parent issue key or id not specified." : "Could not find issue by id or key.";
                }
                else if (parent.Parent != null || project != null && parent.Project != (string)project["key"])
                {
                    errors["parent"] = "The parent must be a standard issue of the same project.";
                }
            }
            else if (fields["parent"] != null)
            {
                errors["parent"] = "Only sub-task issue types have a parent.";
            }
            if (type != null)
            {
                foreach (var f in FieldsFor(type).Where(f => f.Required && f.Id != "project" && f.Id != "issuetype" && IsNull(fields[f.Id])))
                {
                    errors[f.Id] = f.Id == "summary" ? "You must specify a summary of the issue." : f.Name + " is required.";
                }
            }
            HttpError.If(errors.Count > 0, 400, null, errors);
            var now = Now();
            var i = new Issue
            {
                Id = _nextIssueId, Project = (string)project["key"], Type = (string)type["id"], Parent = parent?.Key, Creator = _me, Created = now, Updated = now,
                Status = (string)Named("statuses", (string)_seed["initialStatus"])["id"], Sprints = parent?.Sprints.ToList() ?? new List<int>()
            };
            i.F["reporter"] = _me;
            if (FieldsFor(type).Any(f => f.Id == "priority"))
            {
                i.F["priority"] = Named("priorities", (string)_seed["defaultPriority"])["id"]; // Jira's default priority
            }
            Apply(i, fields, null, null, true);
            _nextIssueId++;
            _counters[i.Project] = (_counters.ContainsKey(i.Project) ? _counters[i.Project] : 0) + 1;
            i.Key = i.Project + "-" + _counters[i.Project];
            _issues.Add(i);
            _x.Send(201, new JObject { ["id"] = i.Id.ToString(Inv), ["key"] = i.Key, ["self"] = Api + "issue/" + i.Id });
        }

        // Checks every given field first, then changes them (recording changelog items when items is not null).
        private void Apply(Issue i, JObject fields, List<JObject> items, ICollection<string> screen, bool creating)
        {
            var type = TypeOf(i);
            var errors = new JObject();
            var plan = new List<Action>();
            foreach (var p in fields.Properties())
            {
                if (creating && (p.Name == "project" || p.Name == "issuetype" || p.Name == "parent"))
                {
                    continue;
                }
                var f = FieldsFor(type).FirstOrDefault(d => d.Id == p.Name);
                // A screen is passed only by transitions, so on create and edit any field of the
                // issue type can be set here. Jira accepts only fields on the create or edit
                // screen.
                if (f == null || screen != null && !screen.Contains(p.Name))
                {
                    errors[p.Name] = "Field '" + p.Name + "' cannot be set. It is not on the appropriate screen, or unknown.";
                    continue;
                }
                try
                {
                    plan.Add(Setter(i, f, p.Value, type, items));
                }
                catch (HttpError e)
                {
                    errors.Merge(e.Errors ?? new JObject { [f.Id] = e.Message });
                }
            }
            HttpError.If(errors.Count > 0, 400, null, errors);
            plan.ForEach(a => a());
        }

        private Action Setter(Issue i, FieldDef f, JToken v, JObject type, List<JObject> items)
        {
            if (f.Custom == SprintField)
            {
                var id = v is JArray ? v.LastOrDefault() : v;
                var sprint = IsNull(id) ? null : Sprint((int)id);
                HttpError.If(!IsNull(id) && (sprint == null || (string)sprint["state"] == "closed"), 400, "Sprint " + id + " does not exist or is closed.");
                return () => MoveSprint(i, IsNull(id) ? (int?)null : (int)id, items);
            }
            if (f.Type == "timetracking")
            {
                var o = v as JObject ?? new JObject { ["originalEstimate"] = null, ["remainingEstimate"] = null };
                var orig = o["originalEstimate"] != null ? Duration(o["originalEstimate"]) : i.Orig;
                var remain = o["remainingEstimate"] != null ? Duration(o["remainingEstimate"])
                    : o["originalEstimate"] != null && (i.Remain == null || (i.Spent ?? 0) == 0) ? orig : i.Remain;
                return () =>
                {
                    SetTime(i, "timeoriginalestimate", ref i.Orig, orig, items);
                    SetTime(i, "timeestimate", ref i.Remain, remain, items);
                };
            }
            if (f.Id == "project")
            {
                HttpError.If(!Eq(Str(v, "key") ?? Str(v, "id"), i.Project) && Str(v, "id") != (string)ProjectOf(i.Project)["id"], 400,
                    "An issue cannot be moved to another project here.");
                return () => { };
            }
            if (f.Id == "issuetype")
            {
                var t = Match(Options(f, type), v);
                HttpError.If(t == null, 400, "The issue type selected is invalid.");
                return () =>
                {
                    if (i.Type != (string)t["id"])
                    {
                        items?.Add(Item("issuetype", "jira", i.Type, (string)type["name"], (string)t["id"], (string)t["name"]));
                        i.Type = (string)t["id"];
                    }
                };
            }
            var stored = ToStored(f, v, type);
            return () =>
            {
                var old = i.F[f.Id] ?? JValue.CreateNull();
                if (JToken.DeepEquals(old, stored ?? JValue.CreateNull()))
                {
                    return;
                }
                var custom = f.Id.StartsWith("customfield_");
                items?.Add(Item(custom ? f.Name : f.Id, custom ? "custom" : "jira", Raw(f, old), Show(f, old, type), Raw(f, stored), Show(f, stored, type)));
                i.F[f.Id] = stored;
                if (f.Id == "resolution")
                {
                    i.Resolved = stored == null ? (DateTime?)null : Now();
                }
            };
        }

        private JToken ToStored(FieldDef f, JToken v, JObject type)
        {
            if (IsNull(v))
            {
                HttpError.If(f.Required, 400, f.Name + " is required.");
                return null;
            }
            if (f.Type != "array")
            {
                return ToStoredOne(f, f.Type, v, type);
            }
            var a = new JArray((v as JArray ?? new JArray(v)).Select(e => ToStoredOne(f, f.Items, e, type)));
            return a.Count == 0 ? null : a;
        }

        private JToken ToStoredOne(FieldDef f, string kind, JToken v, JObject type)
        {
            switch (kind)
            {
                case "string":
                    HttpError.If(!(v is JValue) || IsNull(v), 400, "Operation value must be a string");
                    var s = (string)v;
                    HttpError.If(f.System == "labels" && (s.Length == 0 || s.Contains(" ")), 400, "The label '" + s + "' contains spaces which is invalid.");
                    HttpError.If(f.System == "summary" && s.Length > 255, 400, "Summary must be less than 255 characters.");
                    HttpError.If(s.Length == 0 && f.Required, 400, f.Id == "summary" ? "You must specify a summary of the issue." : f.Name + " is required.");
                    return s.Length == 0 ? null : s;
                case "number":
                    HttpError.If(v.Type != JTokenType.Integer && v.Type != JTokenType.Float, 400, "Operation value must be a number");
                    return (double)v;
                case "date":
                    DateTime d;
                    HttpError.If(!DateTime.TryParseExact((string)v ?? "", "yyyy-MM-dd", Inv, DateTimeStyles.None, out d), 400, "Error parsing date string: " + v);
                    return d.ToString("yyyy-MM-dd", Inv);
                case "user":
                    // Any seed user is accepted for every user field, the assignee included; Jira
                    // also checks that an assignee may be assigned issues in the project.
                    var name = Str(v, "name") ?? Str(v, "key");
                    if (name == null && v is JObject)
                    {
                        // {} or {"name":null}: no user, as Jira takes it
                        HttpError.If(f.Required, 400, f.Name + " is required.");
                        return null;
                    }
                    var u = User(name);
                    HttpError.If(u == null, 400, "User '" + name + "' does not exist.");
                    return u["name"];
                case "option-with-child":
                    var parent = Match(f.Allowed.Cast<JObject>(), v);
                    var wanted = v is JObject ? v["child"] : null;
                    var child = IsNull(wanted) ? null : Match(parent?["children"]?.Cast<JObject>(), wanted);
                    HttpError.If(parent == null || !IsNull(wanted) && child == null, 400, "Option value '" + v.ToString(Newtonsoft.Json.Formatting.None) + "' is not valid");
                    return new JObject { ["id"] = parent["id"], ["child"] = child?["id"] };
                default:
                    var options = Options(f, type);
                    if (options == null)
                    {
                        return v.DeepClone();
                    }
                    var m = Match(options, v);
                    HttpError.If(m == null, 400, "Specify a valid value for " + f.Name + " ('"
                        + (v is JValue ? (string)v : v.ToString(Newtonsoft.Json.Formatting.None)) + "' is not one)");
                    return m["id"];
            }
        }

        private JToken Render(FieldDef f, JToken v, JObject type)
        {
            if (IsNull(v))
            {
                return f.System == "labels" || f.System == "components" ? new JArray() : null;
            }
            return v is JArray ? (JToken)new JArray(v.Select(e => RenderOne(f, e, type))) : RenderOne(f, v, type);
        }

        private JToken RenderOne(FieldDef f, JToken v, JObject type)
        {
            switch (f.Kind)
            {
                case "user":
                    return UserJson((string)v);
                case "option-with-child":
                    var p = Option(f, type, (string)v["id"]);
                    var o = OptionJson(f.Kind, p);
                    o.Remove("children");
                    var c = ((JArray)p["children"]).FirstOrDefault(t => (string)t["id"] == (string)v["child"]) as JObject;
                    if (c != null)
                    {
                        o["child"] = OptionJson(f.Kind, c);
                    }
                    return o;
                default:
                    return Options(f, type) == null ? v.DeepClone() : OptionJson(f.Kind, Option(f, type, (string)v));
            }
        }

        // changelog "from"/"to": ids and user names; text values have none
        private static string Raw(FieldDef f, JToken v)
        {
            if (IsNull(v) || f.Kind == "string" || f.Kind == "number")
            {
                return null;
            }
            return v is JArray ? string.Join(", ", v.Select(e => (string)e)) : v is JObject ? (string)v["id"] : (string)v;
        }

        private string Show(FieldDef f, JToken v, JObject type)
        {
            if (IsNull(v))
            {
                return null;
            }
            Func<JToken, string> one = e =>
            {
                switch (f.Kind)
                {
                    case "user":
                        return (string)User((string)e)?["displayName"];
                    case "number":
                        return ((double)e).ToString(Inv);
                    case "option-with-child":
                        var rendered = RenderOne(f, e, type);
                        return rendered["value"] + (rendered["child"] == null ? "" : " - " + rendered["child"]["value"]);
                    default:
                        var o = Options(f, type) == null ? null : Option(f, type, (string)e);
                        return o == null ? (string)e : (string)(o["name"] ?? o["value"]);
                }
            };
            return v is JArray ? string.Join(f.Kind == "string" ? " " : ", ", v.Select(one)) : one(v);
        }

        private IEnumerable<JObject> Options(FieldDef f, JObject type)
        {
            switch (f.Kind)
            {
                case "priority":
                    return Seeds("priorities");
                case "resolution":
                    return Seeds("resolutions");
                case "project":
                    return Seeds("projects");
                case "issuetype":
                    return Seeds("issueTypes").Where(t => (bool)t["subtask"] == (bool)type["subtask"]);
                default:
                    return f.Allowed?.Cast<JObject>();
            }
        }

        private JObject Option(FieldDef f, JObject type, string id) => Options(f, type).FirstOrDefault(o => (string)o["id"] == id);

        private static JObject Match(IEnumerable<JObject> options, JToken v)
        {
            if (options == null || IsNull(v))
            {
                return null;
            }
            var o = v as JObject;
            if (o != null)
            {
                return options.FirstOrDefault(a => o["id"] != null ? (string)a["id"] == (string)o["id"]
                    : new[] { "name", "value", "key" }.Any(k => o[k] != null && (string)o[k] == (string)a[k]));
            }
            return options.FirstOrDefault(a => (string)v == (string)a["name"] || (string)v == (string)a["value"] || (string)v == (string)a["id"]);
        }

        private static void SetTime(Issue i, string field, ref long? slot, long? value, List<JObject> items)
        {
            if (slot == value)
            {
                return;
            }
            var from = slot?.ToString(Inv);
            var to = value?.ToString(Inv);
            items?.Add(Item(field, "jira", from, from, to, to));
            slot = value;
        }

        private void MoveSprint(Issue i, int? sprintId, List<JObject> items)
        {
            var kept = i.Sprints.Where(s => (string)Sprint(s)?["state"] == "closed").ToList();
            if (sprintId.HasValue && !kept.Contains(sprintId.Value))
            {
                kept.Add(sprintId.Value);
            }
            if (kept.SequenceEqual(i.Sprints))
            {
                return;
            }
            Func<List<int>, string> names = l => l.Count == 0 ? null : string.Join(", ", l.Select(s => (string)Sprint(s)?["name"]));
            items?.Add(Item("Sprint", "custom", i.Sprints.Count == 0 ? null : string.Join(", ", i.Sprints), names(i.Sprints),
                kept.Count == 0 ? null : string.Join(", ", kept), names(kept)));
            i.Sprints = kept;
        }

        private void Commit(Issue i, List<JObject> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            i.Updated = Now();
            i.Histories.Add(new JObject { ["id"] = _nextId++, ["author"] = _me, ["created"] = i.Updated, ["items"] = new JArray(items) });
        }

        private static JObject Item(string field, string type, string from, string fromString, string to, string toString) =>
            new JObject { ["field"] = field, ["fieldtype"] = type, ["from"] = from, ["fromString"] = fromString, ["to"] = to, ["toString"] = toString };

        private IEnumerable<JObject> TransitionsFrom(Issue i) => Seeds("workflow").Where(t => t["from"].Any(s => (string)s == StatusName(i.Status)));

        private JObject TransitionJson(Issue i, JObject t)
        {
            var screen = t["fields"] as JObject ?? new JObject();
            var type = TypeOf(i);
            return new JObject
            {
                ["id"] = t["id"], ["name"] = t["name"], ["to"] = StatusJson((string)Named("statuses", (string)t["to"])["id"]), ["hasScreen"] = screen.Count > 0,
                ["fields"] = new JObject(screen.Properties().Select(p => FieldsFor(type).FirstOrDefault(f => f.Id == p.Name)).Where(f => f != null).Select(f =>
                {
                    var meta = FieldMeta(f, type);
                    meta["required"] = screen[f.Id];
                    return new JProperty(f.Id, meta);
                }))
            };
        }

        private void Transition(Issue i)
        {
            var body = _x.JsonObject();
            var id = Str(body["transition"], "id");
            var t = TransitionsFrom(i).FirstOrDefault(w => (string)w["id"] == id);
            if (t == null)
            {
                var name = (string)Seeds("workflow").FirstOrDefault(w => (string)w["id"] == id)?["name"] ?? id;
                throw new HttpError(400, "It seems that you have tried to perform a workflow operation (" + name
                    + ") that is not valid for the current state of this issue (" + i.Key + ").");
            }
            HttpError.If(body["update"] is JObject && ((JObject)body["update"]).Count > 0, 400, "The stand-in takes transition changes in \"fields\" only");
            var screen = t["fields"] as JObject ?? new JObject();
            var fields = body["fields"] as JObject ?? new JObject();
            var missing = new JObject(screen.Properties().Where(p => (bool)p.Value && IsNull(fields[p.Name]) && IsNull(i.F[p.Name]))
                .Select(p => new JProperty(p.Name, _fields.First(f => f.Id == p.Name).Name + " is required.")));
            HttpError.If(missing.Count > 0, 400, null, missing);
            var items = new List<JObject>();
            Apply(i, fields, items, screen.Properties().Select(p => p.Name).ToList(), false);
            var to = Named("statuses", (string)t["to"]);
            items.Insert(0, Item("status", "jira", i.Status, StatusName(i.Status), (string)to["id"], (string)to["name"]));
            i.Status = (string)to["id"];
            var resolution = _fields.FirstOrDefault(f => f.Id == "resolution");
            // Any move into a status that the seed does not mark as resolved clears the resolution
            // here; in Jira that happens only where the transition has a post function for it.
            if (!((bool?)to["resolved"] ?? false) && resolution != null)
            {
                Setter(i, resolution, null, TypeOf(i), items)();
            }
            Commit(i, items);
            _x.Send(204, null);
        }

        private void Worklog(Issue i)
        {
            var body = _x.JsonObject();
            var spent = body["timeSpentSeconds"] != null ? (long?)body["timeSpentSeconds"] : Duration(body["timeSpent"]);
            HttpError.If((spent ?? 0) <= 0, 400, null, new JObject { ["timeLogged"] = "You must indicate the time spent working." });
            var remain = i.Remain;
            // Jira requires newEstimate for new and reduceBy for manual. Here a missing
            // newEstimate clears the remaining estimate, and a missing reduceBy reduces by
            // nothing, although manual still turns an unset estimate into 0. Any other mode, leave
            // included, keeps the estimate.
            switch (_x.Q["adjustEstimate"] ?? "auto")
            {
                case "auto":
                    remain = i.Remain.HasValue ? Math.Max(0, i.Remain.Value - spent.Value) : (long?)null;
                    break;
                case "new":
                    remain = Duration(_x.Q["newEstimate"]);
                    break;
                case "manual":
                    remain = Math.Max(0, (i.Remain ?? 0) - (Duration(_x.Q["reduceBy"]) ?? 0));
                    break;
            }
            var items = new List<JObject>();
            SetTime(i, "timespent", ref i.Spent, (i.Spent ?? 0) + spent, items);
            SetTime(i, "timeestimate", ref i.Remain, remain, items);
            // started is stored as given, without parsing; Jira rejects a start time that is not
            // in its date format.
            var w = new JObject
            {
                ["id"] = _nextId++, ["author"] = _me, ["comment"] = body["comment"], ["created"] = Now(),
                ["started"] = IsNull(body["started"]) ? JDate(Now()) : (string)body["started"], ["timeSpentSeconds"] = spent
            };
            i.Worklogs.Add(w);
            Commit(i, items);
            _x.Send(201, WorklogJson(i, w));
        }

        // Parts named "file" of a multipart/form-data body: (file name, content type, bytes).
        private List<Tuple<string, string, byte[]>> Multipart()
        {
            var m = Regex.Match(_x.C.Request.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            HttpError.If(!m.Success, 400, "A multipart/form-data body is expected");
            var latin1 = Encoding.GetEncoding(28591);
            var parts = new List<Tuple<string, string, byte[]>>();
            foreach (var part in latin1.GetString(_x.Body).Split(new[] { "--" + m.Groups[1].Value }, StringSplitOptions.None).Skip(1))
            {
                var end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var headers = end < 0 ? "" : Encoding.UTF8.GetString(latin1.GetBytes(part.Substring(0, end)));
                var file = Regex.Match(headers, "filename=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (file.Success && Regex.IsMatch(headers, ";\\s*name=\"file\"", RegexOptions.IgnoreCase))
                {
                    var type = Regex.Match(headers, "Content-Type:\\s*([^\\r\\n]+)", RegexOptions.IgnoreCase);
                    var data = part.Substring(end + 4, Math.Max(0, part.Length - end - 6));
                    var name = file.Groups[1].Value;
                    parts.Add(Tuple.Create(name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1),
                        type.Success ? type.Groups[1].Value.Trim() : "application/octet-stream", latin1.GetBytes(data)));
                }
            }
            return parts;
        }

        // JQL: clauses joined by "and" on project, key, created and updated; "order by" fields; ties by id.
        private void Search()
        {
            var body = _x.JsonObject();
            var tokens = Regex.Matches((string)body["jql"] ?? "", "\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'|>=|<=|!=|[=<>]|[^\\s\"'=!<>]+")
                .Cast<System.Text.RegularExpressions.Match>().Select(t => t.Value).ToList();
            var k = 0;
            Func<string> next = () =>
            {
                HttpError.If(k >= tokens.Count, 400, "Error in the JQL Query: unexpected end of the query.");
                return tokens[k++];
            };
            var found = _issues.ToList();
            while (k < tokens.Count && !Eq(tokens[k], "order"))
            {
                HttpError.If(k > 0 && !Eq(next(), "and"), 400, "Error in the JQL Query: the stand-in joins clauses with 'and' only.");
                var field = next().ToLowerInvariant();
                var op = next();
                var value = Unquote(next());
                found = found.Where(Clause(field, op, value)).ToList();
            }
            Func<Issue, DateTime> key = i => new DateTime(i.Id);
            var desc = false;
            if (k < tokens.Count)
            {
                next();
                HttpError.If(!Eq(next(), "by"), 400, "Error in the JQL Query: 'by' expected after 'order'.");
                var field = next().ToLowerInvariant();
                HttpError.If(field != "updated" && field != "created" && field != "key", 400, "Error in the JQL Query: the stand-in orders by updated, created or key.");
                key = field == "updated" ? i => i.Updated : field == "created" ? (Func<Issue, DateTime>)(i => i.Created) : key;
                desc = k < tokens.Count && Eq(next(), "desc");
            }
            var all = (desc ? found.OrderByDescending(key) : found.OrderBy(key)).ThenBy(i => i.Id).ToList();
            var start = Int((string)body["startAt"], 0);
            var max = Math.Min(Int((string)body["maxResults"], 50), 1000);
            var expand = body["expand"] is JArray ? string.Join(",", body["expand"]) : (string)body["expand"] ?? "";
            _x.Send(200, new JObject
            {
                ["expand"] = "schema,names", ["startAt"] = start, ["maxResults"] = max, ["total"] = all.Count,
                ["issues"] = new JArray(all.Skip(start).Take(max).Select(i => IssueJson(i, expand.Contains("renderedFields"), expand.Contains("changelog"))))
            });
        }

        private Func<Issue, bool> Clause(string field, string op, string value)
        {
            Func<int, bool> test;
            switch (op)
            {
                case "=": test = c => c == 0; break;
                case "!=": test = c => c != 0; break;
                case ">=": test = c => c >= 0; break;
                case "<=": test = c => c <= 0; break;
                case ">": test = c => c > 0; break;
                case "<": test = c => c < 0; break;
                default: throw new HttpError(400, "Error in the JQL Query: operator '" + op + "' is not supported.");
            }
            switch (field)
            {
                case "project":
                    var p = Seeds("projects").FirstOrDefault(t => Eq((string)t["key"], value) || Eq((string)t["name"], value) || (string)t["id"] == value);
                    HttpError.If(p == null, 400, "The value '" + value + "' does not exist for the field 'project'.");
                    return i => test(i.Project == (string)p["key"] ? 0 : 1);
                case "key":
                case "issuekey":
                    return i => test(Eq(i.Key, value) ? 0 : 1);
                case "updated":
                case "created":
                    var bound = JqlDate(value, field);
                    return i =>
                    {
                        var t = field == "updated" ? i.Updated : i.Created;
                        return test(new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute).CompareTo(bound));
                    };
                default:
                    throw new HttpError(400, "Field '" + field + "' does not exist or you do not have permission to view it.");
            }
        }

        // "yyyy-MM-dd[ HH:mm]" in the requesting user's time zone, as UTC
        private DateTime JqlDate(string value, string field)
        {
            // Relative dates such as -1d and functions such as now(), which JQL accepts, fail this
            // pattern and give a 400 here.
            var m = Regex.Match(value, "^(\\d{4})[-/](\\d{1,2})[-/](\\d{1,2})(?:\\s+(\\d{1,2})\\D(\\d{2}))?$");
            HttpError.If(!m.Success, 400, "Date value '" + value + "' for field '" + field
                + "' is invalid. Valid formats include: 'yyyy/MM/dd HH:mm', 'yyyy-MM-dd HH:mm', 'yyyy/MM/dd', 'yyyy-MM-dd'.");
            Func<int, int> g = n => m.Groups[n].Success ? int.Parse(m.Groups[n].Value, Inv) : 0;
            var local = new DateTime(g(1), g(2), g(3), g(4), g(5), 0, DateTimeKind.Unspecified);
            var zone = Zone((string)User(_me)["timeZone"]);
            return zone.IsInvalidTime(local) ? TimeZoneInfo.ConvertTimeToUtc(local.AddHours(1), zone) : TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }

        private static string Unquote(string s) => s.Length >= 2 && (s[0] == '"' || s[0] == '\'') ? Regex.Replace(s.Substring(1, s.Length - 2), "\\\\(.)", "$1") : s;

        private void Agile(bool greenhopper)
        {
            var boards = Seeds("boards").ToList();
            Func<string, JObject> board = id =>
            {
                var b = boards.FirstOrDefault(t => (string)t["id"] == id);
                HttpError.If(b == null, 404, "The board " + id + " does not exist.");
                return b;
            };
            if (greenhopper && M("GET", "rapidview"))
            {
                _x.Send(200, new JObject
                {
                    ["views"] = new JArray(boards.Select(b => new JObject
                    {
                        ["id"] = b["id"], ["name"] = b["name"], ["canEdit"] = true, ["sprintSupportEnabled"] = (string)b["type"] == "scrum"
                    }))
                });
            }
            else if (greenhopper && M("GET", "sprintquery/*"))
            {
                var b = board(_r[1]);
                var sprints = Seeds("sprints").Where(s => (string)s["boardId"] == (string)b["id"]
                    && ((string)s["state"] != "closed" || _x.Q["includeHistoricSprints"] == "true") && ((string)s["state"] != "future" || _x.Q["includeFutureSprints"] == "true"));
                _x.Send(200, new JObject
                {
                    ["rapidViewId"] = b["id"],
                    ["sprints"] = new JArray(sprints.Select(s => new JObject
                    {
                        ["id"] = s["id"], ["sequence"] = s["id"], ["name"] = s["name"], ["state"] = ((string)s["state"]).ToUpperInvariant(), ["linkedPagesCount"] = 0
                    }))
                });
            }
            else if (greenhopper && M("PUT", "sprint/rank"))
            {
                var body = _x.JsonObject();
                var sprintId = (int?)body["sprintId"];
                if (sprintId.HasValue || ((bool?)body["addToBacklog"] ?? false))
                {
                    MoveIssues(body["issueKeys"], sprintId);
                }
                _x.Send(204, null);
            }
            else if (!greenhopper && M("GET", "board"))
            {
                _x.Send(200, Page(boards.Where(b => _x.Q["type"] == null || (string)b["type"] == _x.Q["type"])
                    .Select(b => new JObject { ["id"] = b["id"], ["self"] = _x.Root + "/rest/agile/1.0/board/" + b["id"], ["name"] = b["name"], ["type"] = b["type"] })));
            }
            else if (!greenhopper && M("GET", "board/*/sprint"))
            {
                var b = board(_r[1]);
                HttpError.If((string)b["type"] != "scrum", 400, "The board does not support sprints");
                var states = _x.Q["state"]?.Split(',');
                _x.Send(200, Page(Seeds("sprints").Where(s => (string)s["boardId"] == (string)b["id"] && (states == null || states.Contains((string)s["state"])))
                    .Select(s => SprintJson((int)s["id"]))));
            }
            else if (!greenhopper && M("POST", "sprint/*/issue"))
            {
                var sprint = Sprint(Int(_r[1], -1));
                HttpError.If(sprint == null, 404, "Sprint " + _r[1] + " does not exist.");
                MoveIssues(_x.JsonObject()["issues"], (int)sprint["id"]);
                _x.Send(204, null);
            }
            else if (!greenhopper && M("POST", "backlog/issue"))
            {
                MoveIssues(_x.JsonObject()["issues"], null);
                _x.Send(204, null);
            }
            else
            {
                throw new HttpError(404, "Not found: " + _x.Path);
            }
        }

        // A move replaces the open sprint (closed ones stay); no sprint = backlog. Sub-tasks follow their parent.
        private void MoveIssues(JToken keys, int? sprintId)
        {
            var state = sprintId.HasValue ? (string)Sprint(sprintId.Value)?["state"] : "future";
            HttpError.If(state != "active" && state != "future", 400, "Issues can only be moved to an active or future sprint.");
            // No limit on the number of issues is enforced here; Jira's agile API takes at most 50
            // issues per move.
            var issues = (keys ?? new JArray()).Select(k => _issues.FirstOrDefault(i => Eq(i.Key, (string)k) || i.Id.ToString(Inv) == (string)k)).ToList();
            HttpError.If(issues.Count == 0 || issues.Contains(null), 400, "Issue does not exist or you do not have permission to see it.");
            foreach (var i in issues.SelectMany(i => new[] { i }.Concat(Subtasks(i))).Distinct())
            {
                var items = new List<JObject>();
                MoveSprint(i, sprintId, items);
                Commit(i, items);
            }
        }

        private JObject Page(IEnumerable<JObject> all)
        {
            var list = all.ToList();
            var start = Int(_x.Q["startAt"], 0);
            var max = Int(_x.Q["maxResults"], 50);
            var values = list.Skip(start).Take(max).ToList();
            return new JObject { ["maxResults"] = max, ["startAt"] = start, ["total"] = list.Count, ["isLast"] = start + values.Count >= list.Count, ["values"] = new JArray(values) };
        }

        private JObject IssueJson(Issue i, bool rendered, bool changelog)
        {
            var type = TypeOf(i);
            var f = new JObject
            {
                ["issuetype"] = TypeJson(type), ["project"] = ProjectJson(ProjectOf(i.Project), false), ["status"] = StatusJson(i.Status),
                ["created"] = JDate(i.Created), ["updated"] = JDate(i.Updated), ["resolutiondate"] = i.Resolved.HasValue ? JDate(i.Resolved.Value) : null,
                ["creator"] = UserJson(i.Creator), ["resolution"] = null
            };
            foreach (var d in FieldsFor(type).Where(d => d.Id != "issuetype" && d.Id != "project"))
            {
                f[d.Id] = d.Custom == SprintField ? (i.Sprints.Count == 0 ? null : new JArray(i.Sprints.Select(SprintJson)))
                    : d.Type == "timetracking" ? TimeTracking(i) : Render(d, i.F[d.Id], type);
            }
            f["timespent"] = i.Spent;
            f["timeoriginalestimate"] = i.Orig;
            f["timeestimate"] = i.Remain;
            f["subtasks"] = new JArray(Subtasks(i).Select(Brief));
            if (i.Parent != null)
            {
                f["parent"] = Brief(Find(i.Parent));
            }
            f["attachment"] = new JArray(i.Attachments.Select(a => AttachmentJson(a, false)));
            f["comment"] = Comments(i, false);
            // Every worklog is embedded here although maxResults says 20; Jira embeds at most 20
            // and leaves the rest to the worklog resource.
            f["worklog"] = new JObject
            {
                ["startAt"] = 0, ["maxResults"] = 20, ["total"] = i.Worklogs.Count, ["worklogs"] = new JArray(i.Worklogs.Select(w => WorklogJson(i, w)))
            };
            var o = new JObject
            {
                ["expand"] = "renderedFields,names,schema,operations,editmeta,changelog,versionedRepresentations",
                ["id"] = i.Id.ToString(Inv), ["self"] = Api + "issue/" + i.Id, ["key"] = i.Key, ["fields"] = f
            };
            if (rendered)
            {
                var r = new JObject(f.Properties().Select(p => new JProperty(p.Name, (object)null)));
                foreach (var d in FieldsFor(type).Where(d => d.System == "description" || d.Custom != null && d.Custom.EndsWith(":textarea")))
                {
                    r[d.Id] = Html((string)i.F[d.Id]);
                }
                r["created"] = RDate(i.Created);
                r["updated"] = RDate(i.Updated);
                r["resolutiondate"] = i.Resolved.HasValue ? RDate(i.Resolved.Value) : null;
                r["duedate"] = IsNull(i.F["duedate"]) ? null : DateTime.ParseExact((string)i.F["duedate"], "yyyy-MM-dd", Inv).ToString("dd/MMM/yy", Inv);
                r["attachment"] = new JArray(i.Attachments.Select(a => AttachmentJson(a, true)));
                r["comment"] = Comments(i, true);
                r["timetracking"] = f["timetracking"]?.DeepClone();
                o["renderedFields"] = r;
            }
            if (changelog)
            {
                o["changelog"] = new JObject
                {
                    ["startAt"] = 0, ["maxResults"] = i.Histories.Count, ["total"] = i.Histories.Count,
                    ["histories"] = new JArray(i.Histories.Select(h => new JObject
                    {
                        ["id"] = ((int)h["id"]).ToString(Inv), ["author"] = UserJson((string)h["author"]), ["created"] = JDate((DateTime)h["created"]),
                        ["items"] = h["items"].DeepClone()
                    }))
                };
            }
            return o;
        }

        private JObject Brief(Issue i)
        {
            return new JObject
            {
                ["id"] = i.Id.ToString(Inv), ["key"] = i.Key, ["self"] = Api + "issue/" + i.Id,
                ["fields"] = new JObject
                {
                    ["summary"] = i.F["summary"], ["status"] = StatusJson(i.Status),
                    ["priority"] = IsNull(i.F["priority"]) ? null : OptionJson("priority", Named("priorities", null, (string)i.F["priority"])), ["issuetype"] = TypeJson(TypeOf(i))
                }
            };
        }

        private JObject TimeTracking(Issue i)
        {
            var o = new JObject();
            Action<string, long?> add = (name, v) =>
            {
                if (v.HasValue)
                {
                    o[name] = FormatDuration(v.Value);
                    o[name + "Seconds"] = v.Value;
                }
            };
            add("originalEstimate", i.Orig);
            add("remainingEstimate", i.Remain);
            add("timeSpent", i.Spent);
            return o;
        }

        private JObject Comments(Issue i, bool rendered)
        {
            return new JObject
            {
                ["comments"] = new JArray(i.Comments.Select(c => CommentJson(i, c, rendered))),
                ["maxResults"] = i.Comments.Count, ["total"] = i.Comments.Count, ["startAt"] = 0
            };
        }

        private JObject CommentJson(Issue i, JObject c, bool rendered)
        {
            Func<string, JToken> date = n => rendered ? RDate((DateTime)c[n]) : JDate((DateTime)c[n]);
            return new JObject
            {
                ["self"] = Api + "issue/" + i.Id + "/comment/" + c["id"], ["id"] = ((int)c["id"]).ToString(Inv), ["author"] = UserJson((string)c["author"]),
                ["body"] = rendered ? Html((string)c["body"]) : (string)c["body"], ["updateAuthor"] = UserJson((string)c["author"]),
                ["created"] = date("created"), ["updated"] = date("updated")
            };
        }

        private JObject WorklogJson(Issue i, JObject w)
        {
            return new JObject
            {
                ["self"] = Api + "issue/" + i.Id + "/worklog/" + w["id"], ["id"] = ((int)w["id"]).ToString(Inv), ["issueId"] = i.Id.ToString(Inv),
                ["author"] = UserJson((string)w["author"]), ["updateAuthor"] = UserJson((string)w["author"]), ["comment"] = w["comment"],
                ["created"] = JDate((DateTime)w["created"]), ["updated"] = JDate((DateTime)w["created"]), ["started"] = w["started"],
                ["timeSpent"] = FormatDuration((long)w["timeSpentSeconds"]), ["timeSpentSeconds"] = w["timeSpentSeconds"]
            };
        }

        private JObject AttachmentJson(JObject a, bool rendered)
        {
            return new JObject
            {
                ["self"] = Api + "attachment/" + a["id"], ["id"] = ((int)a["id"]).ToString(Inv), ["filename"] = a["filename"], ["author"] = UserJson((string)a["author"]),
                ["created"] = rendered ? RDate((DateTime)a["created"]) : JDate((DateTime)a["created"]), ["size"] = a["size"], ["mimeType"] = a["mimeType"],
                ["content"] = _x.Root + "/secure/attachment/" + a["id"] + "/" + Uri.EscapeDataString((string)a["filename"])
            };
        }

        private JObject SprintJson(int id)
        {
            var s = Sprint(id);
            var o = new JObject { ["id"] = id, ["self"] = _x.Root + "/rest/agile/1.0/sprint/" + id, ["state"] = s["state"], ["name"] = s["name"] };
            foreach (var p in new[] { "startDate", "endDate" }.Where(p => s[p] != null))
            {
                o[p] = s[p];
            }
            o["originBoardId"] = s["boardId"];
            // The goal is always empty here, whatever the seed holds; Jira returns the goal set on
            // the sprint.
            o["goal"] = "";
            return o;
        }

        private JObject UserJson(string name)
        {
            var u = User(name);
            // active is always true and no avatarUrls are sent in this stub; Jira reports
            // deactivated users as inactive and includes avatar links.
            return u == null ? null : new JObject
            {
                ["self"] = Api + "user?username=" + Uri.EscapeDataString((string)u["name"]), ["key"] = u["name"], ["name"] = u["name"],
                ["emailAddress"] = u["emailAddress"], ["displayName"] = u["displayName"], ["active"] = true, ["timeZone"] = u["timeZone"] ?? "UTC"
            };
        }

        private JObject ProjectJson(JObject p, bool full)
        {
            // projectTypeKey is always software here; Jira sends each project's own type.
            var o = new JObject { ["self"] = Api + "project/" + p["id"], ["id"] = p["id"], ["key"] = p["key"], ["name"] = p["name"], ["projectTypeKey"] = "software" };
            if (full)
            {
                o["lead"] = UserJson((string)p["lead"]);
                // Every project lists the same components, namely all those allowed by any
                // components field, whereas in Jira each project has its own.
                o["components"] = new JArray(_fields.Where(f => f.System == "components").SelectMany(f => f.Allowed.Cast<JObject>()).Select(c => OptionJson("component", c)));
                o["issueTypes"] = new JArray(Seeds("issueTypes").Select(TypeJson));
            }
            return o;
        }

        private JObject TypeJson(JObject t) =>
            new JObject { ["self"] = Api + "issuetype/" + t["id"], ["id"] = t["id"], ["description"] = t["description"], ["name"] = t["name"], ["subtask"] = t["subtask"] };

        private JObject StatusJson(string id)
        {
            var s = Named("statuses", null, id);
            // Jira's status also carries a statusCategory and an icon; this stub sends neither,
            // and the description is always empty.
            return new JObject { ["self"] = Api + "status/" + id, ["description"] = "", ["name"] = s["name"], ["id"] = id };
        }

        private JObject OptionJson(string kind, JObject o)
        {
            var r = new JObject { ["self"] = Api + SelfPaths[kind] + o["id"] };
            foreach (var p in o.Properties())
            {
                r[p.Name] = p.Name == "children" ? new JArray(p.Value.Select(c => OptionJson(kind, (JObject)c))) : p.Value;
            }
            return r;
        }

        private IEnumerable<JObject> Seeds(string name) => (_seed[name] ?? new JArray()).Cast<JObject>();

        private JObject Named(string list, string name, string id = null)
        {
            var o = Seeds(list).FirstOrDefault(t => name != null ? (string)t["name"] == name : (string)t["id"] == id);
            if (o == null)
            {
                throw new InvalidOperationException("No '" + (name ?? id) + "' in the seed's " + list);
            }
            return o;
        }

        private JObject User(string name) => Seeds("users").FirstOrDefault(u => Eq((string)u["name"], name));

        private JObject ProjectOf(string keyOrId)
        {
            var p = Seeds("projects").FirstOrDefault(t => Eq((string)t["key"], keyOrId) || (string)t["id"] == keyOrId);
            HttpError.If(p == null, 404, "No project could be found with key '" + keyOrId + "'.");
            return p;
        }

        private JObject Sprint(int id) => Seeds("sprints").FirstOrDefault(s => (int)s["id"] == id);

        private Issue Find(string keyOrId)
        {
            var i = _issues.FirstOrDefault(t => Eq(t.Key, keyOrId) || t.Id.ToString(Inv) == keyOrId);
            HttpError.If(i == null, 404, "Issue Does Not Exist");
            return i;
        }

        private IEnumerable<Issue> Subtasks(Issue i) => _issues.Where(t => t.Parent == i.Key);

        private JObject TypeOf(Issue i) => Named("issueTypes", null, i.Type);

        private string StatusName(string id) => (string)Named("statuses", null, id)["name"];

        private IEnumerable<FieldDef> FieldsFor(JObject type) => _fields.Where(f => f.Types == null || f.Types.Contains((string)type["name"]));

        private string Api => _x == null ? "" : _x.Root + "/rest/api/2/";

        /// <summary>
        /// Every timestamp and the reported serverTime come from here: the UTC clock shifted by the
        /// seed's skew.
        /// </summary>
        private DateTime Now() => DateTime.UtcNow + _skew;

        // Jira style: 2017-06-05T12:08:00.000+0200, in the server's time zone
        private string JDate(DateTime utc)
        {
            var offset = _tz.GetUtcOffset(utc);
            return TimeZoneInfo.ConvertTimeFromUtc(utc, _tz).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", Inv) + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm", Inv);
        }

        private string RDate(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, _tz).ToString("dd/MMM/yy h:mm tt", CultureInfo.GetCultureInfo("en-US"));

        private static DateTime? ParseDate(string s) => s == null ? (DateTime?)null : DateTimeOffset.Parse(Regex.Replace(s, "([+-]\\d\\d)(\\d\\d)$", "$1:$2"), Inv).UtcDateTime;

        private static TimeZoneInfo Zone(string id)
        {
            try
            {
                return id == null || id == "UTC" ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                Console.Error.WriteLine("Unknown time zone " + id + ", using UTC");
                return TimeZoneInfo.Utc;
            }
        }

        // Jira durations: "1w 2d 3h 30m" (1d = 8h, 1w = 5d); a bare number is minutes.
        private static long? Duration(JToken v)
        {
            if (IsNull(v) || ((string)v).Trim().Length == 0)
            {
                return null;
            }
            var s = ((string)v).Trim();
            HttpError.If(!Regex.IsMatch(s, "^(\\d+(\\.\\d+)?\\s*[wdhm]?\\s*)+$"), 400, null, new JObject { ["timetracking"] = "Invalid time duration entered: " + s });
            // The 8-hour day and 5-day week are fixed here; Jira lets an administrator change
            // both.
            return (long)Regex.Matches(s, "(\\d+(?:\\.\\d+)?)\\s*([wdhm]?)").Cast<System.Text.RegularExpressions.Match>().Sum(m =>
                double.Parse(m.Groups[1].Value, Inv) * (m.Groups[2].Value == "w" ? 144000 : m.Groups[2].Value == "d" ? 28800 : m.Groups[2].Value == "h" ? 3600 : 60));
        }

        private static string FormatDuration(long seconds)
        {
            var parts = new List<string>();
            foreach (var u in new[] { Tuple.Create(144000L, "w"), Tuple.Create(28800L, "d"), Tuple.Create(3600L, "h"), Tuple.Create(60L, "m") })
            {
                if (seconds >= u.Item1)
                {
                    parts.Add(seconds / u.Item1 + u.Item2);
                    seconds %= u.Item1;
                }
            }
            return parts.Count == 0 ? "0m" : string.Join(" ", parts);
        }

        // A little of Jira's wiki markup as HTML: paragraphs, line breaks, *bold*, _italic_.
        private static string Html(string s)
        {
            if (s == null)
            {
                return null;
            }
            var e = WebUtility.HtmlEncode(s.Replace("\r\n", "\n"));
            e = Regex.Replace(e, "\\*([^*\\n]+)\\*", "<b>$1</b>");
            e = Regex.Replace(e, "(?<!\\w)_([^_\\n]+)_(?!\\w)", "<em>$1</em>");
            return string.Concat(Regex.Split(e, "\\n{2,}").Select(p => "<p>" + p.Replace("\n", "<br/>\n") + "</p>"));
        }

        private static string Str(JToken v, string key) => v is JObject ? (string)v[key] : null;

        private static bool IsNull(JToken v) => v == null || v.Type == JTokenType.Null;

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static int Int(string s, int fallback)
        {
            int n;
            return int.TryParse(s, NumberStyles.Integer, Inv, out n) ? n : fallback;
        }
    }
}

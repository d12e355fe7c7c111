// Stand-in for the TFS server's database: the JSON store file behind the TFS client stand-in
// (and read by the HTTP stand-in server). Path: env TFS_STORE (relative: to the current directory), else appSetting
// "TfsStore" (relative: to AppDomain.CurrentDomain.BaseDirectory), else ./tfs-store.json. Reloaded when its write time or length
// changes; written atomically (<path>.tmp, then replace) while holding the lock file <path>.lock.
// Schema (camelCase; dates are ISO 8601 strings, UTC):
//   users: [{account "TFS\\alice", displayName, password}]
//   collections: [{id, name, nextId (next work item id), buildServerVersion? ("V4"),
//     fields: [{refName, name, type (FieldType name), allowedValues?: [string], default?}]  (System.* fields are on every type)
//     linkTypes: [{referenceName, forwardName, reverseName, topology (Tree|Network|Dependency|DirectedNetwork),
//                  isActive, isNonCircular, isDirectional}]
//     projects: [{id, name, areas: [{name, children?: [...]}], iterations: [...],
//       workItemTypes: [{name, fields: [non-System refNames], required: [refNames],
//         transitions: [{from ("" = new item), to, reasons: [first = default], fields?: {refName: value | "@Reason" | null}}]}]}]
//     workItems: [{id, revisions: [{refName: value, ...} full snapshot per revision], externalLinks: [uri], attachments: [attachment id]}]
//     workItemLinks: [{linkType, sourceId, targetId}]  (target is the forward end, e.g. Child, of source)
//     changesets: [{id, comment, committer, date, checkinNotes: [{name, value}], changes: [{serverItem, itemId, itemType (File|Folder), changeType ("add, edit")}]}]
//     attachments: [{id, name, content (base64)}]
//     gitRepositories: [{id, name, projectId, refs: [{name, objectId}], pushes: [{pushId, date, commits: [sha]}],
//       commits: [{commitId, comment, committer: {name, date}, changes: [{changeType, item: {path, type (blob|tree)}}]}]}]}]
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation
{
    internal static class TfsStore
    {
        private static readonly object Gate = new object();
        private static string loadedPath;
        private static DateTime loadedTime;
        private static long loadedLength;
        private static JObject root;

        internal static string FilePath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("TFS_STORE");
                if (!string.IsNullOrEmpty(p))
                {
                    return Path.GetFullPath(p);
                }
                p = ConfigurationManager.AppSettings["TfsStore"];
                return string.IsNullOrEmpty(p) ? Path.GetFullPath("tfs-store.json") : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p));
            }
        }

        internal static T Read<T>(Func<JObject, T> reader)
        {
            lock (Gate)
            {
                Refresh();
                return reader(root);
            }
        }

        internal static T Write<T>(Func<JObject, T> writer)
        {
            lock (Gate)
            {
                var path = FilePath;
                using (LockFile(path + ".lock"))
                {
                    Refresh();
                    try
                    {
                        var result = writer(root);
                        var tmp = path + ".tmp";
                        File.WriteAllText(tmp, root.ToString(Formatting.Indented));
                        if (File.Exists(path))
                        {
                            File.Replace(tmp, path, null);
                        }
                        else
                        {
                            File.Move(tmp, path);
                        }
                        Stamp(path);
                        return result;
                    }
                    catch
                    {
                        root = null; // drop unsaved changes: the next access reloads the file
                        throw;
                    }
                }
            }
        }

        private static void Refresh()
        {
            var path = FilePath;
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                throw new FileNotFoundException("TFS store file not found: " + path, path);
            }
            if (root != null && path == loadedPath && info.LastWriteTimeUtc == loadedTime && info.Length == loadedLength)
            {
                return;
            }
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Stamp(path);
                    using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
                    {
                        root = JObject.Load(reader);
                    }
                    return;
                }
                catch (Exception e) when (attempt < 10 && (e is IOException || e is JsonException))
                {
                    Thread.Sleep(50); // a person or another process may be writing it right now
                }
            }
        }

        private static void Stamp(string path)
        {
            var info = new FileInfo(path);
            loadedPath = path;
            loadedTime = info.LastWriteTimeUtc;
            loadedLength = info.Length;
        }

        private static IDisposable LockFile(string lockPath)
        {
            for (var start = DateTime.UtcNow; ; Thread.Sleep(20))
            {
                try
                {
                    return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) when (DateTime.UtcNow - start < TimeSpan.FromSeconds(10))
                {
                    if (File.Exists(lockPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath) > TimeSpan.FromSeconds(30))
                    {
                        File.Delete(lockPath); // left behind by a killed process
                    }
                }
            }
        }

        internal static JObject Collection(JObject root, Guid id)
        {
            var coll = root["collections"]?.FirstOrDefault(c => new Guid((string)c["id"]) == id) as JObject;
            if (coll == null)
            {
                throw new InvalidOperationException("TF31002: Team project collection " + id + " not found.");
            }
            return coll;
        }

        internal static JArray Array(JObject parent, string name)
        {
            var a = parent[name] as JArray;
            if (a == null)
            {
                parent[name] = a = new JArray();
            }
            return a;
        }

        internal static string AfterDomain(string name)
        {
            return name == null ? "" : name.Substring(name.LastIndexOf('\\') + 1);
        }

        // Returns the "users" entry that the credential names (with or without DOMAIN\), or throws.
        internal static JToken CheckUser(JObject root, NetworkCredential cred, string url)
        {
            var user = cred == null ? null : root["users"]?.FirstOrDefault(u =>
                string.Equals(AfterDomain((string)u["account"]), AfterDomain(cred.UserName), StringComparison.OrdinalIgnoreCase)
                && (string)u["password"] == cred.Password);
            if (user == null)
            {
                throw new UnauthorizedAccessException("TF30063: You are not authorized to access " + url + ".");
            }
            return user;
        }

        internal static DateTime ParseDate(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}

// Stand-in for Active Directory itself: the domains and users of a JSON file (AD_USERS, appSetting AdUsersFile or ad-users.json).
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.DirectoryServices.AccountManagement
{
    internal static class AdDirectory
    {
        private static readonly object Sync = new object();
        private static string loadedPath;
        private static DateTime loadedTime;
        private static List<AdDomain> domains;

        internal static string FilePath()
        {
            var path = Environment.GetEnvironmentVariable("AD_USERS");
            if (string.IsNullOrEmpty(path))
            {
                path = ConfigurationManager.AppSettings["AdUsersFile"];
            }
            if (string.IsNullOrEmpty(path))
            {
                path = "ad-users.json";
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
        }

        // a null name is the default domain (the first one); "host:port" is accepted
        internal static AdDomain FindDomain(string name)
        {
            var path = FilePath();
            List<AdDomain> all;
            lock (Sync)
            {
                var time = File.GetLastWriteTimeUtc(path);
                if (path != loadedPath || time != loadedTime)
                {
                    domains = JsonConvert.DeserializeObject<AdFile>(File.ReadAllText(path)).Domains;
                    loadedPath = path;
                    loadedTime = time;
                }
                all = domains;
            }
            var domain = string.IsNullOrEmpty(name) ? all.FirstOrDefault() : all.FirstOrDefault(d => d.Matches(name.Split(':')[0]));
            if (domain == null)
            {
                throw new PrincipalServerDownException("The server could not be contacted: no domain or host '" + name + "' in " + path);
            }
            return domain;
        }

        private class AdFile
        {
            public List<AdDomain> Domains { get; set; } = new List<AdDomain>();
        }
    }

    internal class AdDomain
    {
        public string Name { get; set; }
        public List<string> Hosts { get; set; } = new List<string>();
        public List<AdUser> Users { get; set; } = new List<AdUser>();

        internal bool Matches(string name)
        {
            return Same(Name, name) || Hosts.Any(h => Same(h, name));
        }

        internal AdUser Find(string identity, IdentityType? type)
        {
            if (string.IsNullOrEmpty(identity))
            {
                return null;
            }
            var slash = identity.IndexOf('\\');
            if (slash >= 0)
            {
                if (type == IdentityType.UserPrincipalName || !Matches(identity.Substring(0, slash)))
                {
                    return null;
                }
                identity = identity.Substring(slash + 1);
                type = IdentityType.SamAccountName;
            }
            return Users.FirstOrDefault(u => (type != IdentityType.UserPrincipalName && Same(u.SamAccountName, identity))
                || (type != IdentityType.SamAccountName && Same(u.UserPrincipalName, identity)));
        }

        // user as "bob", "TFS\bob" or "bob@tfs.local"; only enabled users with the right password
        internal AdUser Authenticate(string user, string password)
        {
            var found = Find(user, null);
            // Passwords are compared as plain, case-sensitive text from the users file, not
            // checked by a directory bind.
            return found != null && found.Active && !string.IsNullOrEmpty(password) && found.Password == password ? found : null;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class AdUser
    {
        public string SamAccountName { get; set; }
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string Password { get; set; }
        public bool Enabled { get; set; } = true;
        public Dictionary<string, JToken> Attributes { get; set; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        // userAccountControl from the attributes, else 512 (enabled) or 514 (disabled); bit 2 = disabled
        internal int UserAccountControl => Attributes.TryGetValue("userAccountControl", out var uac) ? (int)uac : Enabled ? 512 : 514;

        internal bool Active => (UserAccountControl & 2) == 0;

        internal IDictionary<string, object> Properties()
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["sAMAccountName"] = SamAccountName,
                ["userPrincipalName"] = UserPrincipalName,
                ["displayName"] = DisplayName,
                ["mail"] = Mail
            };
            foreach (var attribute in Attributes)
            {
                values[attribute.Key] = Value(attribute.Value);
            }
            values["userAccountControl"] = UserAccountControl;
            return values;
        }

        // as DirectoryEntry gives them: int for small integers, object[] for several values, null for none
        private static object Value(JToken token)
        {
            if (token is JArray array)
            {
                var items = array.Select(Value).ToArray();
                return items.Length == 0 ? null : items.Length == 1 ? items[0] : items;
            }
            if (token.Type == JTokenType.Integer)
            {
                var number = (long)token;
                return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
            }
            return token is JValue value ? value.Value : token.ToString();
        }
    }
}

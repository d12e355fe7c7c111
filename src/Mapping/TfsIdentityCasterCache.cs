/*
 * Keeps an in-memory, per-collection cache of TFS identities and their login names, keyed by the
 * collection guid. Each collection has three dictionaries that index the same Entry objects by
 * display name, by login name and by identity UniqueName. Loaders are passed in as delegates and
 * are called only on a cache miss, inside a lock on this instance, so concurrent lookups wait for
 * any TFS or Active Directory call in progress. A lookup that finds nothing is stored as an entry
 * with a null identity, so it is not retried until prune removes it.
 */
using System;
using System.Collections.Generic;

using log4net;
using Microsoft.TeamFoundation.Framework.Client;

using synchronizer.Domain.Entity;

namespace synchronizer.Mapping
{
    using System.Linq;

    public class TfsIdentityCasterCache
    {
        /// <summary>
        /// On a miss, calls idLoader and then loginLoader. The new entry is stored under the
        /// requested display name, which may differ from the identity's own DisplayName, and also
        /// under its UniqueName.
        /// </summary>
        public TeamFoundationIdentity getOrLoadFromDisplayName(string guid, string displayName, Func<TeamFoundationIdentity> idLoader, Func<TeamFoundationIdentity, string> loginLoader)
        {
            lock (this)
            {
                var cache = getOrCreate(guid);

                // A cached entry with a null identity counts as a hit, so the return below yields
                // null without calling idLoader again.
                if (!cache.byDisplayName.ContainsKey(displayName))
                {
                    Log.Debug($"getOrLoadFromDisplayName: Display Name \"{displayName}\" not found in \"By DisplayName\" cache, loading from TFS/AD");
                    var tfsUserIdentity = idLoader();
                    if (tfsUserIdentity != null)
                    {
                        var loginName = loginLoader(tfsUserIdentity);
                        var entry = new Entry(tfsUserIdentity, loginName);
                        cache.byDisplayName[displayName] = entry;
                        // loadLoginNameFromIdentity reads this index, so its result depends on an
                        // earlier getOrLoad call.
                        cache.byIdentity[tfsUserIdentity.UniqueName] = entry;
                        if (loginName != null)
                        {
                            // The entry goes into the login index only when loginLoader returned a
                            // name. Otherwise a later login lookup for this user misses and runs
                            // its own loader.
                            cache.byLogin[loginName] = entry;
                        }
                        else
                        {
                            Log.Warn("Unable to determine login name for identity " + tfsUserIdentity.UniqueName);
                        }
                    }
                    else
                    {
                        Log.Warn("Unable to load TFS identity from display name=" + displayName);
                        // This negative entry goes only into the display-name index.
                        var entry = new Entry(null, null);
                        cache.byDisplayName[displayName] = entry;
                        return null;
                    }
                }
                else
                {
                    Log.Debug($"getOrLoadFromDisplayName: Display Name \"{displayName}\" found in \"By DisplayName\" cache");
                }

                return cache.byDisplayName[displayName].tfsUserIdentity;
            }
        }

        /// <summary>
        /// The entry stores the requested login name and is also indexed under the identity's
        /// DisplayName and UniqueName, so a later display-name lookup for the same user is a hit.
        /// If the loader throws, nothing is cached and the exception leaves the lock.
        /// </summary>
        public TeamFoundationIdentity getOrLoadFromLoginName(string guid, string loginName, Func<TeamFoundationIdentity> loader)
        {
            lock (this)
            {
                var cache = getOrCreate(guid);

                if (!cache.byLogin.ContainsKey(loginName))
                {
                    Log.Debug($"getOrLoadFromLoginName: Login Name {loginName} not found in \"By Login\" cache, loading from TFS/AD");
                    var tfsUserIdentity = loader();
                    if (tfsUserIdentity != null)
                    {
                        var entry = new Entry(tfsUserIdentity, loginName);
                        cache.byLogin[loginName] = entry;
                        cache.byDisplayName[tfsUserIdentity.DisplayName] = entry;
                        cache.byIdentity[tfsUserIdentity.UniqueName] = entry;
                    }
                    else
                    {
                        var entry = new Entry(null, null);
                        cache.byLogin[loginName] = entry;
                        Log.Warn("Unable to load TFS identity from login name=" + loginName);
                        return null;
                    }
                }
                else
                {
                    Log.Debug($"getOrLoadFromLoginName: Login Name {loginName} found in \"By Login\" cache");
                }

                var identity = cache.byLogin[loginName] != null ? cache.byLogin[loginName].tfsUserIdentity : null;
                if (identity == null)
                {
                    Log.Debug($"getOrLoadFromLoginName: TFS identity for login {loginName} is null in \"By Login\" cache");
                }

                return identity;
            }
        }

        /// <summary>
        /// Only reads the cache and never loads. It returns null when the identity was never
        /// cached, or when it was cached without a login name.
        /// </summary>
        public string loadLoginNameFromIdentity(string guid, TeamFoundationIdentity tfsUserIdentity)
        {
            lock (this)
            {
                if (tfsUserIdentity == null)
                {
                    Log.Debug("loadLoginNameFromIdentity: TFS identity is null, returning null");
                    return null;
                }

                var cache = getOrCreate(guid);
                var loginName = cache.byIdentity.ContainsKey(tfsUserIdentity.UniqueName)
                    ? cache.byIdentity[tfsUserIdentity.UniqueName].loginName
                    : null;
                if (loginName == null)
                {
                    Log.Debug($"loadLoginNameFromIdentity: login name for identity {tfsUserIdentity.UniqueName} is null in \"By Identity\" cache");
                }

                return loginName;
            }
        }

        /// <summary>
        /// When howOld is null, all three indexes of the collection are emptied. Otherwise each
        /// index drops only its own entries that are older than howOld.
        /// </summary>
        public void prune(string guid, TimeSpan? howOld = null)
        {
            lock (this)
            {
                var cache = getOrCreate(guid);
                pruneCache("By Display Name", cache.byDisplayName, howOld);
                pruneCache("By Login", cache.byLogin, howOld);
                pruneCache("By Identity", cache.byIdentity, howOld);
            }
        }

        public static string withoutDomain(string domainAndUser)
        {
            var idx = domainAndUser?.IndexOf("\\") ?? -1;
            return idx < 0
                ? domainAndUser
                : domainAndUser.Substring(idx + 1);
        }

        #region Internal

        /// <summary>
        /// Holds one Cache per collection guid, stored under the lower-cased guid.
        /// </summary>
        private readonly Dictionary<string, Cache> caches = new Dictionary<string, Cache>();

        private class Entry
        {
            /// <summary>
            /// Uses local time, and pruneCache compares it with DateTime.Now.
            /// </summary>
            public readonly DateTime added;
            public readonly TeamFoundationIdentity tfsUserIdentity;
            public readonly string loginName;

            public Entry(TeamFoundationIdentity tfsUserIdentity, string loginName)
            {
                this.tfsUserIdentity = tfsUserIdentity;
                this.loginName = loginName;
                added = DateTime.Now;
            }
        }

        /// <summary>
        /// The three indexes can share one Entry, but each is pruned on its own, so they can fall
        /// out of step.
        /// </summary>
        private class Cache
        {
            public readonly IDictionary<string, Entry> byLogin = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byDisplayName = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byIdentity = new Dictionary<string, Entry>();
        }

        private void pruneCache(string cacheNameForDebug, IDictionary<string, Entry> cache, TimeSpan? howOld)
        {
            if (howOld != null)
            {
                IList<string> toRemove = new List<string>();
                var now = DateTime.Now;
                // An entry is removed when added + howOld is earlier than now. For example, with
                // howOld at one hour, an entry added at 10:00 is removed by a prune at 11:01. Keys
                // are collected first because a Dictionary cannot be changed while it is being
                // enumerated.
                foreach (var p in cache)
                {
                    var added = p.Value.added;
                    added = added.Add(howOld.Value);
                    if (added.CompareTo(now) < 0)
                        toRemove.Add(p.Key);
                }
                if (toRemove.Any())
                {
                    Log.Debug("Pruning " + toRemove.Count() + " user identities from cache \"" +
                              cacheNameForDebug + "\"");
                }

                foreach (var key in toRemove)
                    cache.Remove(key);
            }
            else
            {
                Log.Debug("Pruning all " + cache.Count() + " user identities from cache \"" +
                          cacheNameForDebug + "\"");
                cache.Clear();
            }
        }

        private Cache getOrCreate(string guid)
        {
            // Lower-casing makes guid strings that differ only in case share one cache.
            var key = guid.ToLowerInvariant();
            if (!caches.ContainsKey(key))
            {
                caches.Add(key, new Cache());
            }
            return caches[key];
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsIdentityCasterCache));

        #endregion Internal
    }
}

using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Mapping
{
    public class TfsIdentityCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsIdentityCaster));

        /// <summary>
        /// Shared by the whole process and created once by the static constructor. Entries are
        /// keyed by the collection InstanceId, so collections never share them.
        /// </summary>
        public static TfsIdentityCasterCache Cache { get; private set; }

        /// <summary>
        /// When using Json, there is a weird issue because of a valueless field that specifies the Type.
        /// So this subclass exists solely to make C# match the type. I would just check for null, but its not
        /// null, its this Null token.
        /// """customfield_12301": {
        ///    """$type""": """Newtonsoft.Json.Linq.JObject, Newtonsoft.Json"""
        ///}""
        /// </summary>
        public class NullJiraJtoken : JObject
        {

        }

        static TfsIdentityCaster()
        {
            Cache = new TfsIdentityCasterCache();
        }

        /// <summary>
        /// Predicate to determine if the property matches the type specified in the config
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        private static bool matchIdentityType(string propertyName, string typeName)
        {
            // Ordinal, case-sensitive comparison.
            return string.Equals(propertyName, typeName);
        }

        /// <summary>
        /// Takes the profile, and the TFS identity object and gets the username out of it.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="tfsUserIdentity"></param>
        /// <param name="backupValue"></param>
        /// <returns></returns>
        public static string GetUserLoginFromTfsIdentity(SyncProfile profile, TeamFoundationIdentity tfsUserIdentity,
            List<string> backupValue = null)
        {
            if (tfsUserIdentity == null)
            {
                return backupValue == null || backupValue.Count == 0 ? null : backupValue[0];
            }

            if (profile.UseCustomAdUserProperty)
            {
                var userNameValue = Cache.loadLoginNameFromIdentity(profile.TfsCollection, tfsUserIdentity);
                return userNameValue == null
                    ? (backupValue == null || backupValue.Count == 0 ? null : backupValue[0])
                    : userNameValue;
            }

            return TfsIdentityCasterCache.withoutDomain(tfsUserIdentity.UniqueName);
        }


        /// <summary>
        /// Takes the Tfs IdentityObject and gets the Friendly Display Name out of it.
        /// </summary>
        /// <param name="tfsUserIdentity"></param>
        /// <returns></returns>
        public static string GetUserDisplayNameFromTfsIdentity(TeamFoundationIdentity tfsUserIdentity)
        {
            if (tfsUserIdentity == null)
            {
                return null;
            }
            return tfsUserIdentity.DisplayName;
        }


        /// <summary>
        /// Takes the profile, the TFS Team Collection, and the field from the item itself.  It does the lookup and
        /// returns the TFS Identity object.  Note that we have to know the intent of the jira field, or just query
        /// the TFS collection.  Since this is specifically the path for getting the user identity object, then the
        /// object was created to be a Username and we just query the TFS identity service directly.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="collection"></param>
        /// <param name="login"></param>
        /// <returns></returns>
        public static TeamFoundationIdentity GetTfsUserIdentityFromLoginName(SyncProfile profile, TfsTeamProjectCollection collection,
            List<string> login)
        {
            // A null collection also returns null before the cache is touched.
            if (collection == null || login == null || login.Count == 0)
            {
                Log.Debug("GetTfsUserIdentityFromLoginName: Login name is empty, returning null");
                return null;
            }

            // Only the first login entry is used. The loader is passed as a delegate so that the
            // cache decides when to query TFS and AD.
            var ident = Cache.getOrLoadFromLoginName(collection.InstanceId.ToString(), login[0], () => loadTfsIdentityFromLoginName(profile, collection, login[0]));
            if (ident == null)
            {
                Log.Debug($"GetTfsUserIdentityFromLoginName: TFS identity for login name {login[0]} not found");
            }
            return ident;
        }


        /// <summary>
        /// When retrieving a user by the Display name, sometimes there is more than one user.  In that case
        /// the first matching identity is used.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="collection"></param>
        /// <param name="tfsValue"></param>
        /// <returns></returns>
        public static TeamFoundationIdentity GetTfsUserIdentityFromDisplayName(SyncProfile profile,
            TfsTeamProjectCollection collection,
            object tfsValue)
        {
            if (tfsValue == null || string.IsNullOrEmpty(tfsValue.ToString()))
            {
                Log.Debug("GetTfsUserIdentityFromDisplayName: Display name is empty, returning null");
                return null;
            }
            try
            {
                var ident = Cache.getOrLoadFromDisplayName(collection.InstanceId.ToString(), tfsValue.ToString(),
                    () => loadTfsIdentityFromDisplayName(collection, tfsValue),
                    (tfsUserIdentity) => loadLoginNameFromTfsIdentity(profile, tfsUserIdentity));
                if (ident == null)
                {
                    Log.Debug($"GetTfsUserIdentityFromDisplayName: TFS identity for display name {tfsValue} not found");
                }
                return ident;
            }
            catch (MultipleIdentitiesFoundException e)
            {
                var names = e.MatchingIdentities.Select(identity=> identity.UniqueName).ToList();
                var namesString = string.Join(", ", names);
                Log.Warn($"{tfsValue} matched multiple identities: {namesString}. Using the first one");
                return GetTfsUserIdentityFromLoginName(profile, collection, new List<string>(new[]{names[0]}));
            }
        }


        /// <summary>
        /// Retrieves the user identity from TFS by the display name, using the TFS identity service.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="tfsValue"></param>
        /// <returns></returns>
        private static TeamFoundationIdentity loadTfsIdentityFromDisplayName(TfsTeamProjectCollection collection,
            object tfsValue)
        {
            return collection.GetService<IIdentityManagementService>().ReadIdentity(IdentitySearchFactor.DisplayName,
                tfsValue.ToString(), MembershipQuery.Direct, ReadIdentityOptions.IncludeReadFromSource);
        }


        /// <summary>
        /// Retrieves the user identity from TFS by the login name (nee. jira username).
        /// Looks up in custom AD if the profile uses a custom AD user property.
        /// Otherwise it just uses the TFS service to get the Identity object
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="collection"></param>
        /// <param name="login"></param>
        /// <returns></returns>
        private static TeamFoundationIdentity loadTfsIdentityFromLoginName(SyncProfile profile,
            TfsTeamProjectCollection collection, string login)
        {
            // Without a custom AD property, the login is used unchanged as the TFS account name.
            var accountName = login;
            if (profile.UseCustomAdUserProperty)
            {
                using (var domain = openDomain(profile))
                using (var userPrincipal = UserPrincipal.FindByIdentity(domain,
                    getIdentityType(profile.CustomAdIdentityType),
                    login))
                {
                    if (userPrincipal == null)
                    {
                        Log.Warn("Unable to find user principal matching login name=" + login + " in Active Directory " +
                                 profile.CustomAdHost);
                        return null;
                    }

                    // An unknown enabled state is treated as disabled.
                    if (!userPrincipal.Enabled.HasValue || userPrincipal.Enabled.Value == false)
                    {
                        Log.Debug("User " + userPrincipal.SamAccountName +
                                  " is disabled, not attempting the mapping");
                        return null;
                    }

                    accountName = userPrincipal.SamAccountName;
                }
            }

            var tfsUser = collection.GetService<IIdentityManagementService>().ReadIdentity(IdentitySearchFactor.AccountName,
                    accountName, MembershipQuery.Direct, ReadIdentityOptions.IncludeReadFromSource);

            // A user missing from TFS throws, whereas a user missing from or disabled in AD
            // returns null.
            if (tfsUser == null)
            {
                throw new ArgumentException("Could not find TFS user matching JIRA login name of " + login);
            }

            return tfsUser;
        }


        /// <summary>
        /// Given a TFS Identity object, returns the login name associated with it (nee. JIRA username)
        /// If the profile uses a custom AD user property, it will lookup the configured AD attribute.
        /// Otherwise just returns the TFS identity object's UniqueName property.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="tfsUserIdentity"></param>
        /// <returns></returns>
        private static string loadLoginNameFromTfsIdentity(SyncProfile profile, TeamFoundationIdentity tfsUserIdentity)
        {
            if (profile.UseCustomAdUserProperty == false)
            {
                return tfsUserIdentity.UniqueName;
            }
            using (var domain = openDomain(profile))
            using (var userPrincipal = UserPrincipal.FindByIdentity(domain, tfsUserIdentity.UniqueName))
            {
                if (userPrincipal == null)
                {
                    Log.Warn("Unable to find user principal matching UniqueName=" + tfsUserIdentity.UniqueName +
                             " in Active Directory " + profile.CustomAdHost);
                    return null;
                }


                using (var userEntry = userPrincipal.GetUnderlyingObject() as DirectoryEntry)
                {
                    if (userEntry == null)
                    {
                        var msg = "Principal " + userPrincipal.SamAccountName + " is not an Active Directory entry";
                        Log.Warn(msg);
                        throw new Exception(msg);
                    }

                    var userAccountControlValue = userEntry.Properties["userAccountControl"].Value;
                    if (userAccountControlValue == null)
                    {
                        Log.Warn("Unable to read 'userAccountControl' attribute of user object of " +
                                 userPrincipal.SamAccountName);
                        return null;
                    }


                    // The cast requires an int attribute value. Bit 0x2 is treated as the disabled
                    // flag. Example: 0x202 is disabled, 0x200 is not.
                    var userAccountControl = (int) userAccountControlValue;
                    var isDisabled = Convert.ToBoolean(userAccountControl & 0x2);
                    if (isDisabled)
                    {
                        Log.Debug("User " + userPrincipal.SamAccountName + " is disabled (userAccountControl=0x" +
                                  userAccountControl.ToString("X") + "), not attempting the mapping");
                        return null;
                    }

                    // Reads the AD attribute named by CustomAdIdentityType, the same setting
                    // getIdentityType uses for the reverse lookup, so both directions use one
                    // attribute.
                    var loginNameValue = userEntry.Properties[profile.CustomAdIdentityType]?.Value;

                    if (loginNameValue == null)
                    {
                        Log.Debug("Unable to find attribute " + profile.CustomAdIdentityType +
                                  " for the principal " + userPrincipal.SamAccountName);
                    }

                    return loginNameValue?.ToString();
                }
            }
        }

        /// <summary>
        /// Returns the IdentyType for the PrincipalContext to use
        /// </summary>
        /// <param name="typeName">Note that it is of type sAdIdentity: its not the typeName of the JIRA Username</param>
        /// <returns></returns>
        public static IdentityType getIdentityType(string typeName)
        {
            // Case-sensitive match. Any other name throws ArgumentException, which stops
            // login-to-identity lookups for that profile.
            switch (typeName)
            {
                case "sAMAccountName":
                    return IdentityType.SamAccountName;
                case "userPrincipalName":
                    return IdentityType.UserPrincipalName;
                default:
                    throw new ArgumentException("Unsupported identity type: " + typeName);
            }
        }

        /// <summary>
        /// Encapsulates the opening of the domain.  returns the PrincipalContext.  This object is used to 
        /// do all the mapping.  It is the core to most of the purpose of this library.
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        public static PrincipalContext openDomain(SyncProfile profile)
        {
            // The caller owns the returned context and must dispose it. Credentials are validated
            // only when a login is set; with a null login and password, PrincipalContext uses the
            // current process credentials.
            var domain = new PrincipalContext(ContextType.Domain, profile.CustomAdHost, profile.CustomAdLogin,
                profile.CustomAdPassword);
            if (profile.CustomAdLogin != null && domain.ValidateCredentials(profile.CustomAdLogin, profile.CustomAdPassword) == false)
            {
                // Disposed before throwing, so a context that failed validation is never handed
                // out.
                domain.Dispose();
                throw new ArgumentException("Invalid user credentials");
            }
            return domain;
        }
    }
}

// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): contexts and users read from the AD users file.
using System.Security.Authentication;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    /// <summary>
    /// Only two identity types exist in this stub; the real enum also offers Sid, Guid, Name and
    /// DistinguishedName.
    /// </summary>
    public enum IdentityType
    {
        SamAccountName,
        UserPrincipalName
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string name;
        private readonly string user;
        private readonly string password;

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null)
        {
        }

        /// <summary>
        /// Nothing is contacted here, whereas a real domain context can throw
        /// PrincipalServerDownException at construction; in this stub an unknown domain fails only
        /// on first use.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            this.name = name;
            user = userName;
            this.password = password;
        }

        // like the real one: checks the given credentials by a bind of its own, not with the context's account
        public bool ValidateCredentials(string userName, string password)
        {
            return AdDirectory.FindDomain(name).Authenticate(userName, password) != null;
        }

        internal AdDomain Bind()
        {
            var domain = AdDirectory.FindDomain(name);
            if (!string.IsNullOrEmpty(user) && domain.Authenticate(user, password) == null)
            {
                throw new AuthenticationException("The user name or password is incorrect (bind as " + user + ").");
            }
            return domain;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : IDisposable
    {
        private readonly AdUser user;

        private UserPrincipal(AdUser user)
        {
            this.user = user;
        }

        public bool? Enabled => user.Active;

        public string SamAccountName => user.SamAccountName;

        public string UserPrincipalName => user.UserPrincipalName;

        public object GetUnderlyingObject()
        {
            return new DirectoryEntry(user.Properties());
        }

        // matches the sAMAccountName (also as DOMAIN\name) or the userPrincipalName
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Wrap(context.Bind().Find(identityValue, null));
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Wrap(context.Bind().Find(identityValue, identityType));
        }

        private static UserPrincipal Wrap(AdUser user)
        {
            return user == null ? null : new UserPrincipal(user);
        }

        public void Dispose()
        {
        }
    }
}

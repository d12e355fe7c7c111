/*
 * Acts as an ASP.NET membership provider that can only validate logins. Credentials are checked
 * against a Windows domain through PrincipalContext, and only after they pass is the ACL file read
 * to decide whether the user is an administrator. validateUserAndCheckIfAdmin exposes both
 * results, while ValidateUser keeps just the login outcome.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Web.Security;
using log4net;

namespace synchronizer.Security
{
    /// <summary>
    /// Membership provider checking users against the domain; administrators are the users listed in the ACL file
    /// (one per line, DOMAIN\user or user; empty lines and lines starting with # are skipped).
    /// </summary>
    public class UserValidator : MembershipProvider
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UserValidator));

        /// <summary>
        /// The path is resolved under the application base directory on each call, so it points at
        /// App_Data\acl.txt wherever the site is deployed.
        /// </summary>
        public static string getAclFile()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "acl.txt");
        }

        public bool validateUserAndCheckIfAdmin(string user, string domain, string password, out bool isAdmin)
        {
            isAdmin = false;
            var slash = user.IndexOf('\\');
            if (string.IsNullOrEmpty(domain) && slash > 0)
            {
                domain = user.Substring(0, slash);
                user = user.Substring(slash + 1);
            }

            try
            {
                // An empty domain is passed as null so PrincipalContext uses its default domain
                // instead of a blank name.
                using (var context = new PrincipalContext(ContextType.Domain, string.IsNullOrEmpty(domain) ? null : domain))
                {
                    if (!context.ValidateCredentials(user, password))
                    {
                        log.Info("Log on refused for " + domain + "\\" + user);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Lookup errors, such as an unreachable domain, are logged and treated as a
                // refused login rather than propagated.
                log.Warn("Unable to validate " + domain + "\\" + user + ": " + e.Message, e);
                return false;
            }

            var aclFile = getAclFile();
            isAdmin = File.Exists(aclFile) && File.ReadAllLines(aclFile)
                .Select(line => line.Trim())
                .Any(line => line.Equals(user, StringComparison.OrdinalIgnoreCase)
                             || line.Equals(domain + "\\" + user, StringComparison.OrdinalIgnoreCase));
            if (!isAdmin)
            {
                log.Info("User " + domain + "\\" + user + " is not listed in " + aclFile);
            }
            return true;
        }

        /// <summary>
        /// Passes no domain, so the domain is taken from the user name, and drops the administrator
        /// flag.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            bool isAdmin;
            return validateUserAndCheckIfAdmin(username, null, password, out isAdmin);
        }

        public override string ApplicationName { get; set; }

        /// <summary>
        /// Only ValidateUser and ApplicationName work; this member and every one below throw
        /// NotSupportedException, so any code reading them fails.
        /// </summary>
        public override bool EnablePasswordRetrieval => throw new NotSupportedException();
        public override bool EnablePasswordReset => throw new NotSupportedException();
        public override bool RequiresQuestionAndAnswer => throw new NotSupportedException();
        public override int MaxInvalidPasswordAttempts => throw new NotSupportedException();
        public override int PasswordAttemptWindow => throw new NotSupportedException();
        public override bool RequiresUniqueEmail => throw new NotSupportedException();
        public override MembershipPasswordFormat PasswordFormat => throw new NotSupportedException();
        public override int MinRequiredPasswordLength => throw new NotSupportedException();
        public override int MinRequiredNonAlphanumericCharacters => throw new NotSupportedException();
        public override string PasswordStrengthRegularExpression => throw new NotSupportedException();

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion,
            string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion,
            string newPasswordAnswer) => throw new NotSupportedException();
        public override string GetPassword(string username, string answer) => throw new NotSupportedException();
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override MembershipUser GetUser(string username, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize,
            out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize,
            out int totalRecords) => throw new NotSupportedException();
    }
}

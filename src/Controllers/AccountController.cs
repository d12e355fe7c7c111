/*
 * Handles sign-in and sign-out through a form. The posted credentials go to the configured
 * membership provider, which must be a UserValidator. It checks the user name, domain and password
 * and reports whether the user is an admin. Only admins get a forms authentication cookie and are
 * redirected. Sign-out clears the session flag, the session and both cookies.
 */
using System;
using synchronizer.Models;
using synchronizer.Security;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace synchronizer.Controllers
{
    public class AccountController : Controller
    {
        /// <summary>
        /// Session key for the admin flag set by the POST LogOn; LogOff removes it.
        /// </summary>
        public const string IsAdminSessionKey = "tfs4jirasync.isadmin";

        public ActionResult LogOn()
        {
            ViewBag.aclFile = UserValidator.getAclFile();
            return View();
        }

        [HttpPost]
        public ActionResult LogOn(LogOnModel model, string returnUrl)
        {
            // Set again on POST so that a redisplayed form after a failed attempt still shows the
            // ACL file.
            ViewBag.aclFile = UserValidator.getAclFile();

            // If the configured provider is not a UserValidator, adapter is null and the form is
            // redisplayed without any error message.
            var adapter = Membership.Provider as UserValidator;

            if (ModelState.IsValid && adapter != null)
            {
                var isAdmin = false;

                var membershipIsValid =
                    adapter.validateUserAndCheckIfAdmin(model.UserName, model.Domain, model.Password, out isAdmin);

                // The flag is written before the credential check, so a failed attempt stores
                // false.
                if (HttpContext.Session != null)
                    HttpContext.Session.Add(IsAdminSessionKey, isAdmin);

                if (membershipIsValid)
                {
                    if (isAdmin)
                    {
                        // RememberMe decides whether the auth cookie outlives the browser session.
                        FormsAuthentication.SetAuthCookie(model.UserName, model.RememberMe);
                        // The URL must be local, longer than "/" and start with a single slash.
                        // Paths starting "//" or "/\" are refused, because browsers can read them
                        // as links to another host. "/Tfs/Index" passes, while "//host/x" or "/"
                        // falls back to the fixed action.
                        if (Url.IsLocalUrl(returnUrl) && returnUrl.Length > 1 
                            && returnUrl.StartsWith("/") 
                            && !returnUrl.StartsWith("//")
                            && !returnUrl.StartsWith("/\\"))
                        {
                            return Redirect(returnUrl);
                        }
                        else
                        {
                            return RedirectToAction("Index", "Tfs");
                        }
                    }
                    else
                    {
                        ModelState.AddModelError("", "You are not allowed to log in.");
                    }
                }
                else
                {
                    ModelState.AddModelError("", "The user name, domain or password provided is incorrect.");
                }
            }

            // Reached on an invalid model, a missing provider or a refused login, and shows the
            // form with any errors added above.
            return View(model);
        }

        public ActionResult LogOff()
        {
            HttpContext.Session.Remove(IsAdminSessionKey);
            FormsAuthentication.SignOut();
            Session.Abandon();
            // clear authentication cookie
            HttpCookie authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, "");
            // An expiry in the past makes the browser delete the cookie.
            authCookie.Expires = DateTime.Now.AddYears(-1);
            Response.Cookies.Add(authCookie);
            // clear session cookie
            HttpCookie sessionCookie = new HttpCookie("ASP.NET_SessionId", "");
            sessionCookie.Expires = DateTime.Now.AddYears(-1);
            Response.Cookies.Add(sessionCookie);
            FormsAuthentication.RedirectToLoginPage();
            return Redirect("~/");
        }
    }
}

/*
 * Grants access only from an admin flag kept in session under AccountController.IsAdminSessionKey.
 * Two attributes use this check: one keeps MVC's normal unauthorized handling, the other answers
 * with JSON. A third attribute lets every request through without consulting the session.
 * SetViewBag puts the same result in the view bag for views.
 */
using System.Web;
using System.Web.Mvc;
using log4net;
using synchronizer.Controllers;

namespace synchronizer.Security
{
    public class CustomAuthorize
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CustomAuthorize));

        public static void init()
        {
        }

        public static void SetViewBag(dynamic viewBag, HttpContextBase httpContext)
        {
            viewBag.isAuthorized = HasAccess(httpContext);
        }

        public static bool HasAccess(HttpContextBase httpContext)
        {
            // The session value is dynamic, so any non-null value is returned and converted to
            // bool.
            dynamic isInAdminRole = httpContext.Session[AccountController.IsAdminSessionKey];

            if (isInAdminRole == null)
            {
                return false; // in the case when no session exists, to avoid crash a error displaying please-login message is happening
            }

            return isInAdminRole;
        }
    }

    public class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            return CustomAuthorize.HasAccess(httpContext);
        }
    }

    public class CustomAuthorizeForJsonAttribute : CustomAuthorizeAttribute
    {
        /// <summary>
        /// The base handler would issue a 401; this one instead sets a JSON body with the reason
        /// and status 400, with GET allowed so JSON callers can read the body.
        /// </summary>
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            var jsonResult = new JsonResult();
            var reason = "Unauthorized request - Please login and try again";
            jsonResult.Data = new {reason};
            jsonResult.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            filterContext.Result = jsonResult;
            filterContext.HttpContext.Response.StatusCode = 400;
        }
    }

    public class LetMeInAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Always true, so a request with no session or no admin flag is still admitted.
        /// </summary>
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            return true;
        }
    }
}

/*
 * Application-level hooks for the MVC site. At startup it may replace certificate validation, then
 * registers filters and routes, builds the Unity container as MVC's dependency resolver, and logs
 * the build. At the end of each request it turns login redirects on AJAX calls into 401 responses.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Security;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using log4net;
using synchronizer.Security;
using synchronizer.Services;
using synchronizer.Unity;

namespace synchronizer
{
    /// <summary>
    /// Fixed build constants; Version and BuildNumber are written to the log when the application
    /// starts.
    /// </summary>
    public static class BuildInfo
    {
        public static string Version { get { return "6.0.0"; } }
        public static string BuildNumber { get { return "170605-1208"; } }
        public static string Tfs4JiraOdDeploymentUrl { get { return "http://tfs4jira-ondemand.example/tfs4jiraod"; } }
        public static string SynchronizerBuildDate { get { return "5-06-2017"; } }
    }

    public class MvcApplication : HttpApplication
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // With every segment defaulted, a bare "/" resolves to the Tfs controller's Index
            // action.
            routes.MapRoute(
                "Default", // Route name
                "{controller}/{action}/{id}", // URL with parameters
                new {controller = "Tfs", action = "Index", id = UrlParameter.Optional} // Parameter defaults
                );
        }

        protected void Application_Start()
        {
            var allowAnyCertificate = ConfigurationManager.AppSettings.Get("allowAnyCertificate");

            // The setting must be "true" in any letter case; a missing or any other value keeps
            // the default certificate validation.
            if (!string.IsNullOrEmpty(allowAnyCertificate) && allowAnyCertificate.ToLowerInvariant().Equals("true"))
            {
                InstallSelfSignedSslValidator();
            }

            AreaRegistration.RegisterAllAreas();
            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);

            CustomAuthorize.init();
            // GetContainer also calls every service's configured() hook, so service setup happens
            // here, before the start message is logged.
            DependencyResolver.SetResolver(new UnityDependencyResolver(UnityConfigurator.GetContainer()));

            ILog log = LogManager.GetLogger("Synchronizer Application");
            log.InfoFormat("Starting Synchronizer version: {0} ({1})", BuildInfo.Version, BuildInfo.BuildNumber);
        }

        private void InstallSelfSignedSslValidator()
        {
            // A certificate passes only when there are no errors or chain errors alone; with
            // combined flags such as NameMismatch plus chain errors the equality fails and it is
            // rejected. The callback is process-wide.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) =>
                    errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
        }

        protected void Application_EndRequest()
        {
            var context = new HttpContextWrapper(Context);
            // A forms-authentication 302 on an AJAX call would make the script follow the redirect
            // to the login page, so the response is cleared and sent as 401 instead.
            if (System.Web.Security.FormsAuthentication.IsEnabled && context.Response.StatusCode == 302 && context.Request.IsAjaxRequest())
            {
                context.Response.Clear();
                context.Response.StatusCode = 401;
            }
        }
    }
}

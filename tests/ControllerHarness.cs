/*
 * Resolves controllers from the TestEnvironment container and gives each an in-memory HTTP context
 * whose form is filled from an anonymous object and whose session already holds the administrator
 * flag. WithoutLogOn drops that flag and runs an action through ControllerActionInvoker so the
 * filters decide the answer, which it reads back as status and body. Json turns a JsonResult's
 * data into a JObject for assertions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using Unity;

namespace synchronizer.Tests
{
    // Controllers as the program's controller factory creates them, with a request carrying the form a page posts
    // and the session of a logged-on administrator.
    public static class ControllerHarness
    {
        /// <summary>
        /// Runs once, before the first Create, so RouteTable.Routes is filled before any UrlHelper
        /// is built over it.
        /// </summary>
        static ControllerHarness()
        {
            MvcApplication.RegisterRoutes(RouteTable.Routes);
        }

        /// <summary>
        /// Each property of form becomes one form field, with underscores in its name turned into
        /// hyphens: new { start_date = 5 } posts "start-date" as "5". A null property value posts
        /// an empty string.
        /// </summary>
        public static T Create<T>(object form = null) where T : Controller
        {
            var controller = TestEnvironment.Container.Resolve<T>();
            var httpContext = new FakeHttpContext();
            if (form != null)
            {
                foreach (var property in form.GetType().GetProperties())
                {
                    httpContext.FakeRequest.Form[property.Name.Replace("_", "-")] = Convert.ToString(property.GetValue(form));
                }
            }
            var requestContext = new RequestContext(httpContext, new RouteData());
            controller.ControllerContext = new ControllerContext(requestContext, controller);
            controller.Url = new UrlHelper(requestContext, RouteTable.Routes);
            return controller;
        }

        // The status and body an action answers a visitor who has not logged on, through the filters MVC runs first.
        public static string WithoutLogOn<T>(string action) where T : Controller
        {
            var controller = Create<T>();
            // Create leaves every controller logged on as administrator; removing the key makes
            // the request look anonymous.
            controller.Session.Remove(AccountController.IsAdminSessionKey);
            // InvokeAction runs the authorization and other filters before the action, so a filter
            // that refuses the visitor sets the answer instead of the action.
            new ControllerActionInvoker().InvokeAction(controller.ControllerContext, action);
            // The result is the status code, a space, then all text passed to FakeResponse.Write.
            return controller.Response.StatusCode + " " + ((FakeResponse)controller.Response).Body;
        }

        // The JSON an action answers, as the page's script reads it.
        public static JObject Json(ActionResult result)
        {
            // Throws InvalidCastException when the action answered anything but a JsonResult; the
            // data is serialized, so an anonymous object's property names become the keys.
            return JObject.FromObject(((JsonResult)result).Data);
        }

        private class FakeHttpContext : HttpContextBase
        {
            public readonly FakeRequest FakeRequest = new FakeRequest();
            private readonly FakeSession session = new FakeSession();
            private readonly FakeResponse response = new FakeResponse();
            private readonly FakeServer server = new FakeServer();
            private readonly Hashtable items = new Hashtable();

            /// <summary>
            /// Every context starts with the administrator flag set, which is what makes
            /// controllers from Create logged on.
            /// </summary>
            public FakeHttpContext()
            {
                session[AccountController.IsAdminSessionKey] = true;
            }

            public override HttpRequestBase Request { get { return FakeRequest; } }
            public override HttpResponseBase Response { get { return response; } }
            public override HttpSessionStateBase Session { get { return session; } }
            public override HttpServerUtilityBase Server { get { return server; } }
            public override IDictionary Items { get { return items; } }
            public override object GetService(Type serviceType) { return null; }
            public override System.Security.Principal.IPrincipal User { get; set; }
        }

        private class FakeRequest : HttpRequestBase
        {
            private readonly NameValueCollection form = new NameValueCollection();

            /// <summary>
            /// Form, Params and the indexer share one collection, so an action sees what Create
            /// filled in whichever way it reads posted values.
            /// </summary>
            public override NameValueCollection Form { get { return form; } }
            public override NameValueCollection Params { get { return form; } }
            public override string this[string key] { get { return form[key]; } }
            /// <summary>
            /// A new empty collection is built on each read, so nothing written to the query string
            /// or headers is kept.
            /// </summary>
            public override NameValueCollection QueryString { get { return new NameValueCollection(); } }
            public override NameValueCollection Headers { get { return new NameValueCollection(); } }
            /// <summary>
            /// Always POST, so actions limited to posts can be selected.
            /// </summary>
            public override string HttpMethod { get { return "POST"; } }
            public override string ApplicationPath { get { return "/"; } }
            public override string AppRelativeCurrentExecutionFilePath { get { return "~/"; } }
            public override string PathInfo { get { return ""; } }
            public override Uri Url { get { return new Uri("http://127.0.0.1/"); } }
        }

        private class FakeResponse : HttpResponseBase
        {
            private readonly HttpCookieCollection cookies = new HttpCookieCollection();
            public readonly System.Text.StringBuilder Body = new System.Text.StringBuilder();

            public override int StatusCode { get; set; }
            public override string ContentType { get; set; }
            public override void Write(string s) { Body.Append(s); }
            public override bool TrySkipIisCustomErrors { get; set; }
            public override HttpCookieCollection Cookies { get { return cookies; } }
            public override string ApplyAppPathModifier(string virtualPath) { return virtualPath; }
        }

        private class FakeSession : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public override object this[string name]
            {
                // A missing key reads as null rather than throwing; Add and the setter overwrite,
                // and removing a missing key does nothing.
                get { object value; return values.TryGetValue(name, out value) ? value : null; }
                set { values[name] = value; }
            }

            public override void Add(string name, object value) { values[name] = value; }
            public override void Remove(string name) { values.Remove(name); }
        }

        private class FakeServer : HttpServerUtilityBase
        {
            public override string MapPath(string path)
            {
                // Leading '~' and '/' are trimmed because Path.Combine returns the second part
                // alone when it is rooted: "~/App_Data/x.db" becomes App_Data/x.db under
                // TestEnvironment.AppPath.
                return Path.Combine(TestEnvironment.AppPath, path.TrimStart('~', '/'));
            }
        }
    }
}

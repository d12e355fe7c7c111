/*
 * Creates MVC controllers through the current dependency resolver, falling back to MVC's default
 * creation when the type is null or resolution yields nothing.
 */
using System;
using System.Web.Mvc;
using System.Web.Routing;

namespace synchronizer.Unity
{
    public class UnityControllerFactory : DefaultControllerFactory
    {
        protected override IController GetControllerInstance(RequestContext requestContext, Type controllerType)
        {
            IController controller = null;
            if (null != controllerType)
                controller = DependencyResolver.Current.GetService(controllerType) as IController;
            // The resolver returns null on any resolution failure, so that case also takes the
            // default path.
            return controller ?? base.GetControllerInstance(requestContext, controllerType);
        }
    }
}

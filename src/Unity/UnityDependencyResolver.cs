/*
 * Adapts the Unity container to MVC's IDependencyResolver contract.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Unity;

namespace synchronizer.Unity
{
    public class UnityDependencyResolver : IDependencyResolver
    {
        readonly IUnityContainer _container;

        public UnityDependencyResolver(IUnityContainer container)
        {
            _container = container;
        }

        public object GetService(Type serviceType)
        {
            // MVC expects null for types it cannot get, then uses its own defaults; any Unity
            // exception is therefore swallowed and turned into null.
            try
            {
                return _container.Resolve(serviceType);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Any failure yields an empty list instead of an exception, so a caller iterating the
            // result never sees a resolution error.
            try
            {
                return _container.ResolveAll(serviceType);
            }
            catch (Exception)
            {
                return new List<object>();
            }
        }
    }
}

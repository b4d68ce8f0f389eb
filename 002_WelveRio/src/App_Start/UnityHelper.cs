namespace WelveRio.App_Start
{
    using System;
    using System.Collections.Generic;
    using System.Web.Http.Dependencies;
    using Unity;
    using Unity.Exceptions;

    public static class UnityHelper
    {
        /// <summary>
        /// Web API dependency resolver over the Unity container. Each request scope is a child
        /// container, so HierarchicalLifetimeManager registrations live for one request there.
        /// </summary>
        public class UnityResolver : IDependencyResolver
        {
            protected IUnityContainer container;

            public UnityResolver(IUnityContainer container)
            {
                this.container = container ?? throw new ArgumentNullException(nameof(container));
            }

            public object GetService(Type serviceType)
            {
                try
                {
                    return container.Resolve(serviceType);
                }
                catch (ResolutionFailedException)
                {
                    // Web API asks for optional services too; an unregistered one falls back to its default.
                    return null;
                }
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                try
                {
                    return container.ResolveAll(serviceType);
                }
                catch (ResolutionFailedException)
                {
                    return new List<object>();
                }
            }

            public IDependencyScope BeginScope()
            {
                return new UnityResolver(container.CreateChildContainer());
            }

            public void Dispose()
            {
                container.Dispose();
            }
        }
    }
}

/*
 * Web API filter provider that gives every action a global-scope AuditAuthorizationFilter,
 * resolved from the Unity container passed to the constructor.
 */
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Unity;

namespace WelveRio.Filters
{
    public class UnityActionFilterProvider : IFilterProvider
    {
        private readonly IUnityContainer _container;

        public UnityActionFilterProvider(IUnityContainer container)
        {
            _container = container;
        }

        public IEnumerable<FilterInfo> GetFilters(HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
        {
            // It is resolved on each GetFilters call, so the container's registration decides
            // whether instances are shared.
            yield return new FilterInfo(_container.Resolve<AuditAuthorizationFilter>(), FilterScope.Global);
        }
    }
}

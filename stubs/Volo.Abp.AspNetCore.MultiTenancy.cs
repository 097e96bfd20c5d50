// Stand-in for the package Volo.Abp.AspNetCore.MultiTenancy, which no registry here serves: the
// module, the base of the HTTP tenant resolvers, and the middleware that makes the resolved tenant current.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.AspNetCore.MultiTenancy
{
    [DependsOn(typeof(AbpAspNetCoreModule))]
    public class AbpAspNetCoreMultiTenancyModule : AbpModule
    {
    }

    public class AbpAspNetCoreMultiTenancyOptions
    {
        public string TenantKey { get; set; } = "__tenant";
    }

    public abstract class HttpTenantResolveContributorBase : ITenantResolveContributor
    {
        public abstract string Name { get; }

        public virtual async Task ResolveAsync(ITenantResolveContext context)
        {
            var httpContext = context.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext;
            if (httpContext == null)
            {
                return;
            }

            var tenantIdOrName = await GetTenantIdOrNameFromHttpContextOrNullAsync(context, httpContext);
            if (!tenantIdOrName.IsNullOrEmpty())
            {
                context.TenantIdOrName = tenantIdOrName;
            }
        }

        protected abstract Task<string> GetTenantIdOrNameFromHttpContextOrNullAsync(ITenantResolveContext context, HttpContext httpContext);
    }

    public class MultiTenancyMiddleware : IMiddleware, ITransientDependency
    {
        private readonly ICurrentTenant _currentTenant;
        private readonly ITenantStore _tenantStore;
        private readonly IOptions<AbpMultiTenancyOptions> _multiTenancyOptions;
        private readonly IOptions<AbpTenantResolveOptions> _resolveOptions;

        public MultiTenancyMiddleware(
            ICurrentTenant currentTenant,
            ITenantStore tenantStore,
            IOptions<AbpMultiTenancyOptions> multiTenancyOptions,
            IOptions<AbpTenantResolveOptions> resolveOptions)
        {
            _currentTenant = currentTenant;
            _tenantStore = tenantStore;
            _multiTenancyOptions = multiTenancyOptions;
            _resolveOptions = resolveOptions;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            if (!_multiTenancyOptions.Value.IsEnabled)
            {
                await next(context);
                return;
            }

            var resolveContext = new TenantResolveContext(context.RequestServices);
            foreach (var contributor in _resolveOptions.Value.TenantResolvers)
            {
                await contributor.ResolveAsync(resolveContext);
                if (resolveContext.Handled || !resolveContext.TenantIdOrName.IsNullOrEmpty())
                {
                    break;
                }
            }

            var tenantIdOrName = resolveContext.TenantIdOrName;
            // In this stub an id or name that the store does not find leaves the tenant null, so
            // the request runs as the host. ABP's middleware instead ends such a request with a
            // tenant-not-found error.
            var tenant = tenantIdOrName.IsNullOrEmpty() ? null
                : Guid.TryParse(tenantIdOrName, out var tenantId) ? await _tenantStore.FindAsync(tenantId)
                : await _tenantStore.FindAsync(tenantIdOrName);

            using (_currentTenant.Change(tenant?.Id, tenant?.Name))
            {
                await next(context);
            }
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpAspNetCoreMultiTenancyApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseMultiTenancy(this IApplicationBuilder app)
        {
            return app.UseMiddleware<Volo.Abp.AspNetCore.MultiTenancy.MultiTenancyMiddleware>();
        }
    }
}

/*
 * Fills in the current tenant before the rest of the pipeline runs. With no tenant at all it
 * switches to the tenant named "default"; with only an id or only a name it looks up the missing
 * half in the tenant store. The checks run in order, so a found default tenant has both values and
 * skips the later two. A failed lookup leaves id and name both null.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Melteria.Shared.FilterPipeline
{
    public class DefaultTenantMiddleware : IMiddleware, ITransientDependency
    {
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly ICurrentTenant CurrentTenant;

        public DefaultTenantMiddleware(
            IAbpLazyServiceProvider lazyServiceProvider,
            ICurrentTenant currentTenant)
        {
            LazyServiceProvider = lazyServiceProvider;
            CurrentTenant = currentTenant;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            // Resolved through the lazy provider at call time rather than taken in the
            // constructor.
            var tenantStore = LazyServiceProvider.LazyGetRequiredService<ITenantStore>();

            if (!CurrentTenant.IsAvailable && CurrentTenant.Name is null)
            {
                var defaultTenant = await tenantStore.FindAsync("default").ConfigureAwait(false);
                CurrentTenant.Change(defaultTenant?.Id, defaultTenant?.Name);
            }
			
            if (CurrentTenant.IsAvailable && CurrentTenant.Name is null && CurrentTenant.Id is not null)
            {
                var tenant = await tenantStore.FindAsync(CurrentTenant.Id.Value).ConfigureAwait(false);

                CurrentTenant.Change(tenant?.Id, tenant?.Name);
            }

            if (CurrentTenant.Name is not null && CurrentTenant.Id is null)
            {
                var tenant = await tenantStore.FindAsync(CurrentTenant.Name).ConfigureAwait(false);
                CurrentTenant.Change(tenant?.Id, tenant?.Name);
            }
			
            await next(context).ConfigureAwait(false);
        }
    }
}

/*
 * Adds DefaultTenantMiddleware to the pipeline; being an IMiddleware, it is resolved from the
 * container per request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Melteria.Shared.FilterPipeline
{
    public static class RegisterDefaultTenantMiddleware
    {
        public static IApplicationBuilder UseDefaultTenant(this IApplicationBuilder app)
        {
            return app.UseMiddleware<DefaultTenantMiddleware>();
        }
    }
}

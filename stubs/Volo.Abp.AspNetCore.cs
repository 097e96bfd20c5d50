// Stand-in for the package Volo.Abp.AspNetCore, which no registry here serves: the module, the
// hand-over of the host's application builder to ABP, and the accessor for it that Melteria.Shared calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.AspNetCore
{
    public class AbpAspNetCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddObjectAccessor<IApplicationBuilder>();
        }
    }
}

namespace Volo.Abp
{
    public static class AbpApplicationInitializationContextExtensions
    {
        public static IApplicationBuilder GetApplicationBuilder(this ApplicationInitializationContext context)
        {
            return context.ServiceProvider.GetRequiredService<IObjectAccessor<IApplicationBuilder>>().Value;
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpApplicationBuilderExtensions
    {
        /// <summary>
        /// Hands the host's application builder to ABP and initializes the modules, which build the pipeline.
        /// </summary>
        public static async Task InitializeApplicationAsync(this IApplicationBuilder app)
        {
            app.ApplicationServices.GetRequiredService<ObjectAccessor<IApplicationBuilder>>().Value = app;
            await app.ApplicationServices.GetRequiredService<IAbpApplicationWithExternalServiceProvider>()
                .InitializeAsync(app.ApplicationServices);
        }
    }
}

// Stand-in for the package Volo.Abp.AspNetCore.Mvc, which no registry here serves: MVC with the API
// explorer that Swagger reads.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.AspNetCore.Mvc
{
    [DependsOn(typeof(AbpAspNetCoreModule))]
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddMvc();
        }
    }
}

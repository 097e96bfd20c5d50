// Stand-in for the package Volo.Abp.Swashbuckle, which no registry here serves: the module, Swagger
// generation, and leaving ABP's own endpoints out of the document.
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Volo.Abp.Swashbuckle
{
    [DependsOn(typeof(AbpAspNetCoreMvcModule))]
    public class AbpSwashbuckleModule : AbpModule
    {
    }

    public class HideAbpEndpointsDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            foreach (var path in swaggerDoc.Paths.Keys.Where(p => p.StartsWith("/api/abp/")).ToList())
            {
                swaggerDoc.Paths.Remove(path);
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpSwaggerGenServiceCollectionExtensions
    {
        public static IServiceCollection AddAbpSwaggerGen(this IServiceCollection services)
        {
            return services.AddSwaggerGen();
        }

        public static void HideAbpEndpoints(this SwaggerGenOptions options)
        {
            options.DocumentFilter<Volo.Abp.Swashbuckle.HideAbpEndpointsDocumentFilter>();
        }
    }
}

/*
 * Sets up a small ABP host on top of sharedHostModule. It registers bearer authentication that
 * accepts tokens signed with the symmetric key in "AuthServer:SigningKey" and issued by
 * "AuthServer:Authority", plus authorization and Swagger with an OAuth flow against that same
 * authority. At startup it builds the pipeline in a fixed order: routing, authentication, tenant
 * resolution, default tenant, authorization, Swagger, then endpoints. It maps one endpoint,
 * /api/tenant, that returns the current tenant's id and name to authenticated callers.
 */
using System.Text;
using Melteria.Shared;
using Melteria.Shared.Extensions;
using Melteria.Shared.FilterPipeline;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Melteria.Shared.Example;

[DependsOn(typeof(sharedHostModule))]
public class ExampleHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.AddAuthentication("Bearer").AddMultiTenantJwtBearer(context.Services, options =>
        {
            // No identity server runs here: tokens signed with this key stand in for its tokens.
            options.TokenValidationParameters.IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["AuthServer:SigningKey"]));
            options.TokenValidationParameters.ValidIssuer = configuration["AuthServer:Authority"];
            // With this off, tokens pass whatever audience they name.
            options.TokenValidationParameters.ValidateAudience = false;
        });
        context.Services.AddAuthorization();
        context.Services.AddMultiTenantSwaggerGenWithOAuth(
            configuration["AuthServer:Authority"],
            new Dictionary<string, string> { { "Example", "Example API" } },
            options => options.SwaggerDoc("v1", new OpenApiInfo { Title = "Example API", Version = "v1" }));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        var app = context.GetApplicationBuilder();
        app.UseRouting();
        app.UseAuthentication();
        app.UseMultiTenancy();
        // Requests that resolve no tenant run under the tenant named "default", as the tests
        // check.
        app.UseDefaultTenant();
        app.UseAuthorization();
        app.UseSwagger();
        app.UseSwaggerUI(options => options.SwaggerEndpoint("/swagger/v1/swagger.json", "Example API"));
        app.UseEndpoints(endpoints => endpoints
            .MapGet("/api/tenant", (ICurrentTenant tenant) => new { tenant.Id, tenant.Name })
            .RequireAuthorization());
    }
}

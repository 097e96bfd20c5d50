/*
 * Sets up shared hosting for Melteria services. Outgoing ABP HTTP client proxies carry the
 * internal header, incoming bearer tokens go through the tenant-checking validator, tenants are
 * resolved from the request host, and multi-tenancy, a UTC clock and forwarded-header handling are
 * turned on. PreConfigureServices adds the header that MelteriaJwtBearerValidator.IsInternalCall
 * later compares with the same configuration value, so calls between services skip the domain
 * tenant check. At startup it logs the file version of each loaded assembly whose name starts with
 * "Melteria", then adds the cookie policy and forwarded-headers middleware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Consul;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Melteria.Shared.MutliTenantcy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.MultiTenancy;
using Volo.Abp.Http.Client;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Swashbuckle;
using Volo.Abp.Timing;


namespace Melteria.Shared;

[DependsOn(
    typeof(AbpAspNetCoreMvcModule),
    typeof(AbpAspNetCoreMultiTenancyModule),
    typeof(AbpSwashbuckleModule),
    typeof(AbpHttpClientModule)
)]

public class sharedHostModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        PreConfigure<AbpHttpClientBuilderOptions>(options =>
        {
            options.ProxyClientActions.Add((remoteServiceName, clientBuilder, client) =>
            {
                // Runs for each proxy client built; the value comes from the same
                // "MelteriaInternalHeader" setting the receiving service reads, so both services
                // must share it.
                client.DefaultRequestHeaders.Add("MelteriaInternalHeader", configuration["MelteriaInternalHeader"]);
            });
        });
    }
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        // Replace Abp JwtTokenValidator (check domain format)
        context.Services.AddSingleton<ISecurityTokenValidator>(sp =>
        {
            // Built on first resolve; the "DomainTenantResolver" section supplies both this
            // validator's formats and the tenant resolver's below, which keeps token checks and
            // tenant resolution on the same host patterns.
            return new MelteriaJwtBearerValidator(
                sp.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>(),
                configuration["AuthServer:Authority"],
                configuration.GetSection("DomainTenantResolver").Get<string[]>()
            );
        });
        IdentityModelEventSource.ShowPII = true;
        // Configure Domain Parser
        Configure<AbpTenantResolveOptions>(options =>
        {
            var DomainFormat = configuration.GetSection("DomainTenantResolver").Get<List<string>>();
            // Missing or empty formats throw when these options are first built, so no request is
            // resolved without domain rules.
            if(DomainFormat == null || DomainFormat.Count == 0 )
            {
                throw new KeyNotFoundException("Invalid DomainTenantResolver configuration");
            }
            // Appended to the end of the resolver list, so it runs only when earlier resolvers
            // have not already resolved the tenant.
            options.TenantResolvers.Add(new MultiDomainTenantResolveContributor(DomainFormat));
        });
        // Configure Multi Tenancy
        Configure<AbpMultiTenancyOptions>(options =>
        {
            options.IsEnabled = true;
        });

        // Configure Date Time Kind
        Configure<AbpClockOptions>(options =>
        {
            // Makes ABP's clock return UTC and normalize DateTime values to UTC.
            options.Kind = DateTimeKind.Utc;
        });

    
        Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            options.ForwardLimit = 5; // Limit the number of proxies
            options.KnownNetworks.Clear(); // Clear the known networks to trust all proxies
            options.KnownProxies.Clear(); // Clear the known proxies to trust all proxies
        });

        SameSiteCookiesServiceCollectionExtensions.AddSameSiteCookiePolicy(context.Services);
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        var app = context.GetApplicationBuilder();
        var logger = context.ServiceProvider.GetRequiredService<ILogger<ApplicationInitializationContext>>();

        // Sorted by full name in descending order, so the log lists them in reverse alphabetical
        // order.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
             .Where(a => a.GetName().Name.StartsWith("Melteria", StringComparison.OrdinalIgnoreCase))
             .OrderByDescending(x => x.FullName);

        foreach (var assembly in assemblies)
        {
            // Null when an assembly has no file version attribute; the log line then shows an
            // empty version.
            var assemblyVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            logger.LogInformation($"Assembly: {assembly.GetName().Name}, Version: {assemblyVersion}");
        }
        // Applies the SameSite cookie policy registered in ConfigureServices.
        app.UseCookiePolicy();

        // UseForwardedHeaders uses this instance, not the ForwardedHeadersOptions configured in
        // ConfigureServices, so any change must be made in both places.
        var forwardedHeadersOptions = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            ForwardLimit = 5 // Limit the number of proxies
        };

        forwardedHeadersOptions.KnownNetworks.Clear(); // Clear the known networks to trust all proxies
        forwardedHeadersOptions.KnownProxies.Clear(); // Clear the known proxies to trust all proxies

        // Rewrites the client address and scheme from X-Forwarded-For and X-Forwarded-Proto,
        // reading at most five proxy entries.
        app.UseForwardedHeaders(forwardedHeadersOptions);


    }


}

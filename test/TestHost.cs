/*
 * Starts an ABP application built from TestHostModule on the in-memory test server, and mints
 * signed JWTs for requests against it. Configuration comes only from an in-memory set: one tenant,
 * an auth authority and, optionally, a domain tenant-resolver pattern. StartAsync calls
 * configureServices after the module's registrations and before Build. It calls configurePipeline
 * after ABP initialization and before the host starts.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.Modularity;

namespace Melteria.Shared.Tests;

[DependsOn(typeof(sharedHostModule))]
public class TestHostModule : AbpModule
{
}

/// <summary>
/// A host whose module depends on sharedHostModule, on the test server, with the settings the library reads.
/// </summary>
public static class TestHost
{
    public const string Authority = "http://auth.localhost:44300";
    public static readonly Guid AcmeId = Guid.Parse("6d1e8a52-7b0f-4d4c-b1e3-2c9f5a8e3b02");
    public static readonly SymmetricSecurityKey Key = new(Encoding.UTF8.GetBytes("test-signing-key-of-at-least-thirty-two-bytes"));

    public static async Task<WebApplication> StartAsync(Action<IServiceCollection> configureServices, Action<WebApplication> configurePipeline, bool withDomainTenantResolver = true)
    {
        var settings = new Dictionary<string, string>
        {
            ["Abp:Telemetry:IsEnabled"] = "false",
            ["AuthServer:Authority"] = Authority,
            ["Tenants:0:Id"] = AcmeId.ToString(),
            ["Tenants:0:Name"] = "acme",
        };
        if (withDomainTenantResolver)
        {
            // The {0} placeholder takes the tenant part of the host name, so acme.localhost would
            // resolve to the acme tenant.
            settings["DomainTenantResolver:0"] = "{0}.localhost";
        }

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Only these settings: the example's appsettings.json is copied beside the tests.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection(settings);
        // Module registrations come first, so configureServices can override them.
        await builder.Services.AddApplicationAsync<TestHostModule>();
        configureServices(builder.Services);
        var app = builder.Build();
        // Module initialization runs before the caller's middleware is added.
        await app.InitializeApplicationAsync();
        configurePipeline(app);
        await app.StartAsync();
        return app;
    }

    public static string Token(string issuer, SecurityKey key, params Claim[] claims)
    {
        // Signs with HMAC-SHA256, so key must be usable as a symmetric key, such as Key.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Subject = new ClaimsIdentity(claims.Append(new Claim("sub", "alice"))),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
        });
    }
}

/*
 * Starts bare hosts through TestHost.StartAsync, each with a single terminal handler, and checks
 * settings the shared host module applies whatever the application is. It checks that the
 * forwarded scheme header is honored and that the clock kind is UTC. It checks that tenant
 * resolution fails when the DomainTenantResolver setting is missing. It also checks that
 * SameSite=None cookies are rewritten by user agent.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Timing;
using Xunit;

namespace Melteria.Shared.Tests;

public class SharedHostModuleTests
{
    [Fact]
    public async Task Host_starts_with_utc_clock_and_forwarded_proto()
    {
        // The handler echoes the scheme it sees, so "https" proves X-Forwarded-Proto replaced the
        // http of the request URL.
        await using var app = await TestHost.StartAsync(_ => { }, app => app.Run(context => context.Response.WriteAsync(context.Request.Scheme)));
        var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/");
        request.Headers.Add("X-Forwarded-Proto", "https");

        var response = await app.GetTestClient().SendAsync(request);

        Assert.Equal("https", await response.Content.ReadAsStringAsync());
        Assert.Equal(DateTimeKind.Utc, app.Services.GetRequiredService<IOptions<AbpClockOptions>>().Value.Kind);
    }

    [Fact]
    public async Task Tenant_resolution_fails_without_DomainTenantResolver_setting()
    {
        await using var app = await TestHost.StartAsync(_ => { }, app =>
        {
            app.UseMultiTenancy();
            app.Run(context => Task.CompletedTask);
        }, withDomainTenantResolver: false);

        var exception = await Assert.ThrowsAnyAsync<Exception>(() => app.GetTestClient().GetAsync("http://acme.localhost/"));

        Assert.Contains("Invalid DomainTenantResolver configuration", exception.Message);
    }

    [Fact]
    public async Task SameSite_none_is_dropped_only_for_browsers_that_mishandle_it()
    {
        await using var app = await TestHost.StartAsync(_ => { }, app => app.Run(context =>
        {
            // Each response sets one SameSite=None cookie, so the user agent alone decides whether
            // the attribute survives.
            context.Response.Cookies.Append("c", "v", new CookieOptions { SameSite = SameSiteMode.None, Secure = true });
            return Task.CompletedTask;
        }));

        async Task<string> SetCookieFor(string userAgent)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/");
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            var response = await app.GetTestClient().SendAsync(request);
            return string.Join(";", response.Headers.GetValues("Set-Cookie"));
        }

        // "Chrome/120" contains neither "Chrome/5" nor "Chrome/6", so None is kept and written as
        // samesite=none.
        Assert.Contains("samesite=none", await SetCookieFor("Mozilla/5.0 (Windows NT 10.0) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36"));
        // This string contains "CPU iPhone OS 12", so None becomes Unspecified, and no samesite
        // attribute is written at all.
        Assert.DoesNotContain("samesite", await SetCookieFor("Mozilla/5.0 (iPhone; CPU iPhone OS 12_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/12.0 Mobile/15E148 Safari/604.1"));
    }
}

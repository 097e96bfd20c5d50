/*
 * Runs the example host through WebApplicationFactory and checks tenant handling end to end.
 * Tokens are signed with the host's own configured key and authority and sent to /api/tenant under
 * different host names. Each answer shows which tenant the request ran as, or whether it was
 * refused. The class also checks the OAuth URLs in the Swagger document and the internal header on
 * named HttpClients.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Melteria.Shared.Example;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Melteria.Shared.Tests;

public class ExampleHostTests : IClassFixture<WebApplicationFactory<ExampleHostModule>>
{
    private readonly WebApplicationFactory<ExampleHostModule> _factory;

    public ExampleHostTests(WebApplicationFactory<ExampleHostModule> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Reads the same configuration values the host validates with, so the token passes the
    /// signature and issuer checks and only its claims vary between tests.
    /// </summary>
    private string Token(params Claim[] claims)
    {
        var configuration = _factory.Services.GetRequiredService<IConfiguration>();
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["AuthServer:SigningKey"]));
        return TestHost.Token(configuration["AuthServer:Authority"], key, claims);
    }

    /// <summary>
    /// The tenant name claim "acme" matches the acme.localhost subdomain used below, and the id
    /// claim is the same value the capitalized token repeats.
    /// </summary>
    private string AcmeToken() => Token(new Claim("tenantid", "6d1e8a52-7b0f-4d4c-b1e3-2c9f5a8e3b02"), new Claim("TenantName", "acme"));

    /// <summary>
    /// The internal header counts only with exactly this configured value. The same header set to
    /// "True" is still refused.
    /// </summary>
    private string InternalHeaderValue => _factory.Services.GetRequiredService<IConfiguration>()["MelteriaInternalHeader"];

    /// <summary>
    /// The host name in the URL is what domain-based tenant resolution sees. An extra header, when
    /// named, defaults to the value "True".
    /// </summary>
    private async Task<HttpResponseMessage> GetTenantAsync(string host, string token, string header = null, string headerValue = "True")
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://{host}/api/tenant");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (header != null)
        {
            request.Headers.Add(header, headerValue);
        }

        return await _factory.CreateClient().SendAsync(request);
    }

    [Fact]
    public async Task Tenant_token_on_its_own_domain_gets_that_tenant()
    {
        var response = await GetTenantAsync("acme.localhost", AcmeToken());

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"name\":\"acme\"", await response.Content.ReadAsStringAsync());
        // Host names are case-insensitive, so the tenant's name in the token may differ in case.
        var capitalizedToken = Token(new Claim("tenantid", "6d1e8a52-7b0f-4d4c-b1e3-2c9f5a8e3b02"), new Claim("TenantName", "Acme"));
        Assert.Equal(HttpStatusCode.OK, (await GetTenantAsync("acme.localhost", capitalizedToken)).StatusCode);
    }

    [Fact]
    public async Task Tenant_token_on_another_tenants_domain_is_refused_unless_internal()
    {
        // A valid acme token on globex's domain is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetTenantAsync("globex.localhost", AcmeToken())).StatusCode);
        // The internal header is present here, but with the default "True" instead of the
        // configured value, so the request is still refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetTenantAsync("globex.localhost", AcmeToken(), "MelteriaInternalHeader")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await GetTenantAsync("globex.localhost", AcmeToken(), "MelteriaInternalHeader", InternalHeaderValue)).StatusCode);
        // An X-WOPI-TimeStamp header, here set to "True", lets the cross-domain token through
        // without the configured value.
        Assert.Equal(HttpStatusCode.OK, (await GetTenantAsync("globex.localhost", AcmeToken(), "X-WOPI-TimeStamp")).StatusCode);
    }

    [Fact]
    public async Task Request_without_tenant_gets_default_tenant()
    {
        // Bare localhost carries no tenant subdomain, and this token has no tenant claims.
        var response = await GetTenantAsync("localhost", Token());

        Assert.Contains("\"name\":\"default\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Swagger_oauth_urls_point_at_tenant_subdomain_of_authority()
    {
        var json = await _factory.CreateClient().GetStringAsync("http://acme.localhost/swagger/v1/swagger.json");

        var flow = JsonDocument.Parse(json).RootElement.GetProperty("components").GetProperty("securitySchemes")
            .GetProperty("oauth2").GetProperty("flows").GetProperty("authorizationCode");
        // The tenant subdomain acme of the request is put in front of the authority's host, giving
        // acme.auth.localhost:44300 for both the authorize and token URLs.
        Assert.Equal("http://acme.auth.localhost:44300/connect/authorize", flow.GetProperty("authorizationUrl").GetString());
        Assert.Equal("http://acme.auth.localhost:44300/connect/token", flow.GetProperty("tokenUrl").GetString());
    }

    [Fact]
    public void Remote_service_clients_carry_internal_header()
    {
        // "Remote" is just some client name; the configured client actions run for it by name when
        // the factory builds it.
        var client = _factory.Services.GetRequiredService<IHttpClientFactory>().CreateClient("Remote");

        Assert.Equal(InternalHeaderValue, client.DefaultRequestHeaders.GetValues("MelteriaInternalHeader").Single());
    }
}

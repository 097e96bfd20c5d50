/*
 * Checks the shared OpenID Connect and JWT bearer registrations against a test host with no
 * identity server running. StartAsync wires cookie sign-in with "oidc" as the challenge scheme and
 * gives the handler fixed endpoints under TestHost.Authority. It ends the pipeline with a handler
 * that signs out on /logout and challenges on every other path, so each GET yields a redirect
 * whose Location the tests read. The tests compare redirects for a tenant subdomain and for the
 * bare host, check which query parameters ride along, and check which token issuers are accepted.
 */
using System.Net;
using System.Net.Http.Headers;
using Melteria.Shared.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Xunit;

namespace Melteria.Shared.Tests;

public class OpenIdConnectTests
{
    /// <summary>
    /// addOpenIdConnect is the registration under test: it gets the authentication builder and the
    /// base option action, and must pass that action on. configure runs last, so a test's own
    /// settings go on top of the fixed endpoints.
    /// </summary>
    private static Task<WebApplication> StartAsync(
        Func<AuthenticationBuilder, Action<OpenIdConnectOptions>, AuthenticationBuilder> addOpenIdConnect,
        Action<OpenIdConnectOptions> configure = null)
    {
        return TestHost.StartAsync(services => addOpenIdConnect(
            services.AddAuthentication(options =>
            {
                // Authentication reads the cookie, while a challenge goes to the OpenID Connect
                // handler, which answers with a redirect to the authorize endpoint.
                options.DefaultScheme = "Cookies";
                options.DefaultChallengeScheme = "oidc";
            }).AddCookie("Cookies"),
            options =>
            {
                // The identity server's endpoints, in place of its discovery document.
                options.ClientId = "example";
                // Setting the configuration directly keeps the handler from fetching a discovery
                // document from the authority.
                options.Configuration = new OpenIdConnectConfiguration
                {
                    AuthorizationEndpoint = TestHost.Authority + "/connect/authorize",
                    TokenEndpoint = TestHost.Authority + "/connect/token",
                    EndSessionEndpoint = TestHost.Authority + "/connect/endsession",
                };
                configure?.Invoke(options);
            }), app =>
        {
            // The tenant middleware runs ahead of the challenge and sign-out, so the tenant
            // resolved from the host name is current while the redirect is built.
            app.UseMultiTenancy();
            app.Run(context => context.Request.Path == "/logout" ? context.SignOutAsync("oidc") : context.ChallengeAsync("oidc"));
        });
    }

    private static Task<HttpResponseMessage> GetAsync(WebApplication app, string url, params string[] cookies)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Every request also sends the cookie __branch=b7. The tests expect b7 to come back on the
        // authorize URL and on the token request.
        request.Headers.Add("Cookie", string.Join("; ", cookies.Append("__branch=b7")));
        return app.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task Sign_in_and_sign_out_go_to_tenant_subdomain_with_tenant_and_branch()
    {
        // Set from the code-received event, since the outgoing token request is never sent and so
        // cannot be observed otherwise.
        string branchOnTokenRequest = null;
        await using var app = await StartAsync((builder, configure) => builder.AddMultiTenantAbpOpenIdConnect("oidc", configure), options =>
            options.Events.OnAuthorizationCodeReceived = context =>
            {
                branchOnTokenRequest = context.TokenEndpointRequest.GetParameter("__branch");
                // Ends the callback before the handler would post to the token endpoint, which
                // does not exist here.
                context.HandleResponse();
                return Task.CompletedTask;
            });

        var signIn = await GetAsync(app, "http://acme.localhost/login");
        var signOut = await GetAsync(app, "http://acme.localhost/logout");
        // Bare localhost resolves no tenant, so sign-in goes to the authority itself.
        var hostSignIn = await GetAsync(app, "http://localhost/login");

        var location = signIn.Headers.Location!;
        var query = QueryHelpers.ParseQuery(location.Query);
        Assert.StartsWith("http://acme.auth.localhost:44300/connect/authorize?", location.ToString());
        // The tenant is sent by its id from the tenant store, not by the name in the host.
        Assert.Equal(TestHost.AcmeId.ToString(), query["__tenant"]);
        Assert.Equal("b7", query["__branch"]);
        Assert.StartsWith("http://acme.auth.localhost:44300/connect/endsession?", signOut.Headers.Location!.ToString());
        Assert.Contains("__tenant=" + TestHost.AcmeId, signOut.Headers.Location.Query);
        Assert.StartsWith("http://auth.localhost:44300/connect/authorize?", hostSignIn.Headers.Location!.ToString());
        // A host sign-in carries no tenant parameter at all.
        Assert.DoesNotContain("__tenant", hostSignIn.Headers.Location.Query);

        // The identity server answers with a code; the branch goes along when it is redeemed.
        var cookies = signIn.Headers.GetValues("Set-Cookie").Select(cookie => cookie.Split(';')[0]).ToArray();
        // The state must be the one from the authorize redirect. The code "c" is arbitrary because
        // redemption is cut short in the event.
        await GetAsync(app, $"http://acme.localhost/signin-oidc?code=c&state={Uri.EscapeDataString(query["state"])}", cookies);
        Assert.Equal("b7", branchOnTokenRequest);
    }

    [Fact]
    public async Task OpenIddict_sign_in_goes_to_tenant_subdomain_and_accepts_its_id_tokens_only()
    {
        await using var app = await StartAsync((builder, configure) => builder.AddMultiTenantAbpOpenIdConnectOpenIdDict("oidc", configure), options =>
        {
            options.TokenValidationParameters.IssuerSigningKey = TestHost.Key;
            options.TokenValidationParameters.ValidateAudience = false;
        });

        var signIn = await GetAsync(app, "http://acme.localhost/login");
        // Takes the validation parameters the registration actually produced for "oidc", so tokens
        // are judged as the handler would judge them.
        var parameters = app.Services.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get("oidc").TokenValidationParameters;
        async Task<bool> IsValid(string issuer) =>
            (await new JsonWebTokenHandler().ValidateTokenAsync(TestHost.Token(issuer, TestHost.Key), parameters)).IsValid;

        Assert.StartsWith("http://acme.auth.localhost:44300/connect/authorize?", signIn.Headers.Location!.ToString());
        Assert.Contains("__tenant=" + TestHost.AcmeId, signIn.Headers.Location.Query);
        // Both the tenant subdomain of the authority and the bare authority are valid issuers; any
        // other host is not.
        Assert.True(await IsValid("http://acme.auth.localhost:44300/"));
        Assert.True(await IsValid("http://auth.localhost:44300/"));
        Assert.False(await IsValid("http://elsewhere.example/"));
    }

    [Fact]
    public async Task OpenIddict_bearer_accepts_authority_and_tenant_subdomain_issuers_only()
    {
        await using var app = await TestHost.StartAsync(
            services => services.AddAuthentication("Bearer").AddMultiTenantJwtBearerOpenIdDict(services, options =>
            {
                options.TokenValidationParameters.IssuerSigningKey = TestHost.Key;
                options.TokenValidationParameters.ValidateAudience = false;
            }),
            app =>
            {
                app.UseAuthentication();
                app.Run(context =>
                {
                    // The status shows only whether authentication succeeded: 200 for an accepted
                    // token, 401 otherwise.
                    context.Response.StatusCode = context.User.Identity!.IsAuthenticated ? 200 : 401;
                    return Task.CompletedTask;
                });
            });

        // Every call goes to acme.localhost, so only the token's issuer changes between cases.
        async Task<HttpStatusCode> StatusFor(string issuer)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://acme.localhost/");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TestHost.Token(issuer, TestHost.Key));
            return (await app.GetTestClient().SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await StatusFor("http://acme.auth.localhost:44300/"));
        Assert.Equal(HttpStatusCode.OK, await StatusFor("http://auth.localhost:44300/"));
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusFor("http://elsewhere.example/"));
    }
}

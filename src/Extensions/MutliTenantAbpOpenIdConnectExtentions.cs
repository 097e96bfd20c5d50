/*
 * Registers ABP's OpenID Connect handler with tenant-aware redirects. One handler serves both
 * sign-in and sign-out redirects. When a tenant with an id and a name is current, it puts the
 * tenant name as a subdomain in front of the identity provider address and adds the tenant id
 * under ABP's configured tenant key. It then passes the "__branch" cookie along and calls the
 * handler that was set before. The code-received event also forwards that cookie to the token
 * request. The OpenIdDict variant does the same and also accepts issuers from any tenant subdomain
 * of the configured authority.
 */
using Melteria.Shared.MutliTenantcy;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Owl.TokenWildcardIssuerValidator;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.AspNetCore.MultiTenancy;
using Volo.Abp.MultiTenancy;
using Volo.Abp.MultiTenancy.ConfigurationStore;

namespace Melteria.Shared.Extensions;

public static class MutliTenantAbpOpenIdConnectExtentions
{
    public static AuthenticationBuilder AddMultiTenantAbpOpenIdConnect(this AuthenticationBuilder builder, string authenticationScheme, Action<OpenIdConnectOptions> configureOptions)
    {
        builder = builder.AddAbpOpenIdConnect(authenticationScheme, OpenIdConnectDefaults.DisplayName, options =>
        {
            // The caller's options run first, so the handlers captured below are theirs and get
            // wrapped rather than lost.
            configureOptions(options);

            var oldHandler = options.Events.OnRedirectToIdentityProviderForSignOut;
            options.Events.OnRedirectToIdentityProviderForSignOut = redirectContext =>
            {
                var tenant = redirectContext.HttpContext.RequestServices.GetRequiredService<ICurrentTenant>();
                if (tenant.IsAvailable)
                {
                    var TenantKey = redirectContext.HttpContext.RequestServices.GetRequiredService<IOptions<AbpAspNetCoreMultiTenancyOptions>>().Value.TenantKey;
                    if (tenant.IsAvailable && tenant.Id != Guid.Empty && tenant.Name != null)
                    {
                        string[] issuerParts = redirectContext.ProtocolMessage.IssuerAddress.Split("//");
                        redirectContext.ProtocolMessage.IssuerAddress = issuerParts[0] + "//" + tenant.Name + "." + issuerParts[1];
                        redirectContext.ProtocolMessage.SetParameter(TenantKey, tenant.Id.ToString());
                    }
                }

                TrySetBranchId(redirectContext);
                return oldHandler(redirectContext);
            };
            // Reuses the sign-out wrapper for sign-in, so both end by calling the handler captured
            // from the sign-out event; a sign-in handler set in configureOptions is overwritten
            // here and not called.
            options.Events.OnRedirectToIdentityProvider = options.Events.OnRedirectToIdentityProviderForSignOut;
            // Falls back to a completed task when no handler was set, so the wrapper always has
            // something to return.
            var authorizationCodeReceived = options.Events.OnAuthorizationCodeReceived ?? (_ => Task.CompletedTask);
            options.Events.OnAuthorizationCodeReceived = (eventContext) =>
            {
                TrySetBranchId(eventContext);
                return authorizationCodeReceived(eventContext);
            };

        });

        return builder;
    }
    public static AuthenticationBuilder AddMultiTenantAbpOpenIdConnectOpenIdDict(this AuthenticationBuilder builder, string authenticationScheme, Action<OpenIdConnectOptions> configureOptions)
    {
        builder = builder.AddAbpOpenIdConnect(authenticationScheme, OpenIdConnectDefaults.DisplayName, options =>
        {
            configureOptions(options);

            var oldHandler = options.Events.OnRedirectToIdentityProviderForSignOut;
            options.Events.OnRedirectToIdentityProviderForSignOut = redirectContext =>
            {
                var tenant = redirectContext.HttpContext.RequestServices.GetRequiredService<ICurrentTenant>();
                if (tenant.IsAvailable)
                {
                    var TenantKey = redirectContext.HttpContext.RequestServices.GetRequiredService<IOptions<AbpAspNetCoreMultiTenancyOptions>>().Value.TenantKey;
                    if (tenant.IsAvailable && tenant.Id != Guid.Empty && tenant.Name != null)
                    {
                        string[] issuerParts = redirectContext.ProtocolMessage.IssuerAddress.Split("//");

                        redirectContext.ProtocolMessage.IssuerAddress = issuerParts[0] + "//" + tenant.Name + "." + issuerParts[1];

                        redirectContext.ProtocolMessage.SetParameter(TenantKey, tenant.Id.ToString());
                    }
                }
                TrySetBranchId(redirectContext);
                return oldHandler(redirectContext);
            };
            options.Events.OnRedirectToIdentityProvider = options.Events.OnRedirectToIdentityProviderForSignOut;
            var authorizationCodeReceived = options.Events.OnAuthorizationCodeReceived ?? (_ => Task.CompletedTask);
            options.Events.OnAuthorizationCodeReceived = (eventContext) =>
            {
                TrySetBranchId(eventContext);
                return authorizationCodeReceived(eventContext);
            };

            var configuration = builder.Services.GetConfiguration();
            var authority = configuration["AuthServer:Authority"].Split("//");
            options.TokenValidationParameters.IssuerValidator = TokenWildcardIssuerValidator.IssuerValidator;
            options.TokenValidationParameters.ValidIssuers = new List<string>
            {
                authority[0]+ "//{0}."+authority[1].EnsureEndsWith('/'),
                configuration["AuthServer:Authority"].EnsureEndsWith('/')
            };
        });

        return builder;
    }

    /// <summary>
    /// Copies the "__branch" request cookie, when present, onto the outgoing authorize or logout
    /// message; with no cookie the message is left as is.
    /// </summary>
    private static void TrySetBranchId(RedirectContext context)
    {
        string key = "__branch";
        if (context.Request.Cookies.ContainsKey(key))
        {
            context.ProtocolMessage?.SetParameter(key, context.Request.Cookies[key]);
        }
    }

    /// <summary>
    /// Sends the same cookie on the back-channel token request made when the authorization code is
    /// exchanged.
    /// </summary>
    private static void TrySetBranchId(AuthorizationCodeReceivedContext receivedContext)
    {
        string key = "__branch";
        if (receivedContext.Request.Cookies.ContainsKey(key))
        {
            receivedContext.TokenEndpointRequest?.SetParameter(key, receivedContext.Request.Cookies[key]);
        }
    }

}

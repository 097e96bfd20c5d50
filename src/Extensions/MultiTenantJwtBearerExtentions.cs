using Melteria.Shared.MutliTenantcy;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Owl.TokenWildcardIssuerValidator;
using System;
using System.Collections.Generic;
using Volo.Abp;

namespace Melteria.Shared.Extensions;

/// <summary>
/// Bearer setup under the fixed scheme name "Bearer", so only one of these two methods can be used
/// per host.
/// </summary>
public static class MultiTenantJwtBearerExtentions
{
    public static AuthenticationBuilder AddMultiTenantJwtBearer(this AuthenticationBuilder builder, IServiceCollection services, Action<JwtBearerOptions> configureOptions)
    {
        builder.AddJwtBearer("Bearer", options =>
        {
            configureOptions(options);
            // Clears the token validators and adds back only the one registered in DI, so token
            // checks go through that single handler; .NET 8 and later ask them only when told to.
            options.UseSecurityTokenValidators = true;
            options.SecurityTokenValidators.Clear();
            var defaultTokenHandler = services.GetRequiredService<ISecurityTokenValidator>();
            options.SecurityTokenValidators.Add(defaultTokenHandler);
        });
        return builder;
    }
    public static AuthenticationBuilder AddMultiTenantJwtBearerOpenIdDict(this AuthenticationBuilder builder, IServiceCollection services, Action<JwtBearerOptions> configureOptions)
    {
        builder.AddJwtBearer("Bearer", options =>
        {
            configureOptions(options);
            var configuration =builder.Services.GetConfiguration();
            var authority = configuration["AuthServer:Authority"].Split("//");
            options.TokenValidationParameters.IssuerValidator = TokenWildcardIssuerValidator.IssuerValidator;
            // Accepts tokens from each tenant subdomain via the "{0}." wildcard, e.g.
            // "https://{0}.auth.example.com/", and from the bare authority; both end in '/' so they
            // match issuers that have the trailing slash.
            options.TokenValidationParameters.ValidIssuers = new List<string>
            {
                authority[0]+ "//{0}."+authority[1].EnsureEndsWith('/'),
                configuration["AuthServer:Authority"].EnsureEndsWith('/')
            };
        });
        return builder;
    }
}

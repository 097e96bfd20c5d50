/*
 * Registers Swagger generation with an OAuth2 authorization-code scheme whose authorize and token
 * URLs are built from the given authority. The scheme is defined under the name "oauth2" and then
 * required through a reference to that same name, so the two strings must stay in step. The
 * caller's setup runs after these defaults and before ABP endpoints are hidden and the tenant
 * authority document filter is added.
 */
using Melteria.Shared.MutliTenantcy;
using Microsoft.OpenApi.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.Swashbuckle;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Diagnostics.CodeAnalysis;

namespace Melteria.Shared.Extensions;

public static class MultiTenantSwaggerGenServiceCollectionExtensions
{
    public static IServiceCollection AddMultiTenantSwaggerGenWithOAuth(
            this IServiceCollection services,
            [NotNull] string authority,
            [NotNull] Dictionary<string, string> scopes,
            Action<SwaggerGenOptions> setupAction = null,
            string authorizationEndpoint = "/connect/authorize",
            string tokenEndpoint = "/connect/token")
    {
        var authorizationUrl = new Uri(authority.TrimEnd('/') + authorizationEndpoint.EnsureStartsWith('/'));
        var tokenUrl = new Uri(authority.TrimEnd('/') + tokenEndpoint.EnsureStartsWith('/'));

        return services.AddAbpSwaggerGen()
            .AddSwaggerGen(
                options =>
                {
                    options.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme
                    {
                        Type = SecuritySchemeType.OAuth2,
                        Flows = new OpenApiOAuthFlows
                        {
                            AuthorizationCode = new OpenApiOAuthFlow
                            {
                                AuthorizationUrl = authorizationUrl,
                                Scopes = scopes,
                                TokenUrl = tokenUrl
                            }
                        }
                    });
                    // The empty scope list with the "oauth2" reference applies the scheme to the
                    // API without asking for particular scopes.
                    options.AddSecurityRequirement(new OpenApiSecurityRequirement
                    {
                       {
                                new OpenApiSecurityScheme
                                {
                                    Reference = new OpenApiReference
                                    {
                                        Type = ReferenceType.SecurityScheme,
                                        Id = "oauth2"
                                    }
                                },
                                Array.Empty<string>()
                        }
                    });

                    setupAction?.Invoke(options);
                    options.HideAbpEndpoints();
                    options.DocumentFilter<TenantAuthorityDocumentFilter>();
                });
    }
}

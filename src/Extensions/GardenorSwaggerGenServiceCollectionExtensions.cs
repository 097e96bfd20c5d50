/*
 * Registers Swagger generation for an API secured by an OAuth2 authorization-code flow whose
 * authorization and token URLs come from one authority. The authority and both endpoint paths are
 * first turned into absolute URIs. ABP's Swagger services are added next, and SwaggerGen is
 * configured with an "oauth2" scheme that the whole document requires. The caller's own setup runs
 * after that, and ABP endpoints are hidden and a tenant document filter added last.
 */
using Melteria.Shared.MutliTenantcy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Volo.Abp;

namespace Melteria.Shared.Extensions
{
    public static class GardenorSwaggerGenServiceCollectionExtensions
    {
        public static IServiceCollection AddGardenorSwaggerGenWithOAuth(
            this IServiceCollection services,
            [NotNull] string authority,
            [NotNull] Dictionary<string, string> scopes,
            Action<SwaggerGenOptions> setupAction = null,
            string authorizationEndpoint = "/connect/authorize",
            string tokenEndpoint = "/connect/token")
        {
            // Trimming the authority's trailing slash and forcing a leading slash on the path
            // leaves exactly one separator, so authority "X/" with path "connect/authorize" gives
            // "X/connect/authorize"; the result must be absolute or the Uri constructor throws.
            var authorizationUrl = new Uri(authority.TrimEnd('/') + authorizationEndpoint.EnsureStartsWith('/'));
            var tokenUrl = new Uri(authority.TrimEnd('/') + tokenEndpoint.EnsureStartsWith('/'));
            return services
                .AddAbpSwaggerGen()
                .AddSwaggerGen(options =>
                {
                    // Define the OAuth2.0 scheme that's in use (i.e. Authorization Code Flow)
                    options.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme
                    {
                        Type = SecuritySchemeType.OAuth2,
                        Flows = new OpenApiOAuthFlows
                        {
                            AuthorizationCode = new OpenApiOAuthFlow
                            {
                                AuthorizationUrl = authorizationUrl,
                                Scopes = scopes,
                                TokenUrl = tokenUrl,
                            }
                        }
                    });

                    // A document-level requirement applies the scheme to every operation, and the
                    // empty array asks for no particular scopes.
                    options.AddSecurityRequirement(new OpenApiSecurityRequirement
                    {
                        {
                            new OpenApiSecurityScheme
                            {
                                // This Id must equal the name given to AddSecurityDefinition
                                // above, or the requirement refers to no defined scheme.
                                Reference = new OpenApiReference
                                {
                                    Type = ReferenceType.SecurityScheme, Id = "oauth2"
                                }
                            },
                            Array.Empty<string>()
                        }
                    });

                    // The caller's action runs after the OAuth setup so it can adjust those
                    // settings, while the endpoint hiding and tenant filter below still apply.
                    setupAction?.Invoke(options);

                    // Hide all ABP Endpoints
                    options.HideAbpEndpoints();
                    options.DocumentFilter<TenantAuthorityDocumentFilter>();
                });
        }
    }
}

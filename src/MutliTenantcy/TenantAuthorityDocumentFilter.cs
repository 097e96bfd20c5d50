/*
 * Rewrites the Swagger document's OAuth2 authorization and token URLs so they point at the current
 * tenant's subdomain of the configured auth server. With a tenant, its name is inserted right
 * after the scheme separator; without one, the authority is used unchanged.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using Volo.Abp.MultiTenancy;

namespace Melteria.Shared.MutliTenantcy
{
    public class TenantAuthorityDocumentFilter : IDocumentFilter
    {
        private readonly IConfiguration Configuration;
        private readonly ICurrentTenant CurrentTenant;
        public TenantAuthorityDocumentFilter(IConfiguration configuration, ICurrentTenant currentTenant)
        {
            Configuration = configuration;
            CurrentTenant = currentTenant;
        }
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            var authority = Configuration["AuthServer:Authority"].TrimEnd('/');
            var issuerUrl = authority;
            if (!string.IsNullOrEmpty(CurrentTenant.Name))
            {
                var split = authority.Split("//");
                issuerUrl = $"{split[0]}//{CurrentTenant.Name}.{split[1]}";
            }
            // Only the scheme registered under the key "oauth2" is rewritten.
            var sharedScheme = swaggerDoc.Components.SecuritySchemes["oauth2"];
            if(sharedScheme != null)
            {
                // A copy for this document: the scheme in the options is shared by all requests
                var authScheme = new OpenApiSecurityScheme(sharedScheme);
                swaggerDoc.Components.SecuritySchemes["oauth2"] = authScheme;
                authScheme.Flows.AuthorizationCode.AuthorizationUrl = new Uri(issuerUrl + "/connect/authorize");
                authScheme.Flows.AuthorizationCode.TokenUrl = new Uri(issuerUrl + "/connect/token");
            }
          
        }
    }
}

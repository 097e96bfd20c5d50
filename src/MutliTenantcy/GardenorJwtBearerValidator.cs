/*
 * Validates JWT bearer tokens and then checks that the tenant named by the token matches the
 * tenant found in the request's host name. ValidateToken first runs the standard handler and lets
 * paths containing "abp/application" and internal calls through unchanged. For other requests it
 * looks up the token's tenant name through ITenantStore and compares it with the name extracted
 * from the host by the first configured domain format. A mismatch throws SecurityTokenException; a
 * match runs the standard validation again and returns that principal.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Text.Formatting;

namespace Melteria.Shared.MutliTenantcy
{
    /// <summary>
    /// ReplaceServices makes ABP's registration of this class replace an existing registration of
    /// the same service.
    /// </summary>
    [Dependency(ReplaceServices = true)]
    public class GardenorJwtBearerValidator : ISecurityTokenValidator
    {
        private readonly JwtSecurityTokenHandler _defaultHandler;
        private IHttpContextAccessor HttpContextAccessor;
        private readonly string DomainFormat;
        private readonly string ValidIssuer;

        public GardenorJwtBearerValidator(IHttpContextAccessor httpContextAccessor, string validIssuer, string[] domainFormat)
        {
            _defaultHandler = new JwtSecurityTokenHandler();
            HttpContextAccessor = httpContextAccessor;
            ValidIssuer = validIssuer;
            // Only the first format is kept; an empty array leaves it null.
            DomainFormat = domainFormat.FirstOrDefault();
        }

        public bool CanValidateToken
        {
            get { return _defaultHandler.CanValidateToken; }
        }

        public int MaximumTokenSizeInBytes
        {
            get { return _defaultHandler.MaximumTokenSizeInBytes; }
            set { _defaultHandler.MaximumTokenSizeInBytes = value; }
        }

        public bool CanReadToken(string securityToken)
        {
            return _defaultHandler.CanReadToken(securityToken);
        }

        public ClaimsPrincipal ValidateToken(string securityToken, TokenValidationParameters validationParameters, out SecurityToken validatedToken)
        {
            var principal = _defaultHandler.ValidateToken(securityToken, validationParameters, out validatedToken);
            // Reading the request path needs an active HttpContext, so this validator works only
            // inside a request.
            var path = HttpContextAccessor.HttpContext.Request.Path.Value;

            if (path.Contains("abp/application"))
            {
                return principal;
            }

            if (MelteriaJwtBearerValidator.IsInternalCall(HttpContextAccessor.HttpContext))
            {
                return principal;
            }

            var tenantName = string.Empty;
            // A token without a tenant id keeps tenantName empty, which passes only on a host that
            // yields no tenant name.
            if (principal.Identity.FindTenantId().HasValue)
            {
                // The async store lookup is awaited synchronously through Result.
                tenantName = HttpContextAccessor.HttpContext.RequestServices.GetRequiredService<ITenantStore>().FindAsync(principal.Identity.FindTenantId().Value).Result.Name ?? string.Empty;
            }

            var currentTenantName = GetCurrentTenantFromDomain();

            //Validate tenantname in request domain
            if ( !string.Equals(tenantName, currentTenantName, StringComparison.OrdinalIgnoreCase) )
            {
                    throw new SecurityTokenException("Invalid Tenant");
            }

            return _defaultHandler.ValidateToken(securityToken, validationParameters, out validatedToken);
        }

        private string GetCurrentTenantFromDomain()
        {
            var host = HttpContextAccessor.HttpContext?.Request.Host.Value;

            var hostName = host?.RemovePreFix(ProtocolPrefixes);

            // The first placeholder in the format captures the tenant, so format "{0}.domain" with
            // host "acme.domain" yields "acme".
            var matchResult = FormattedStringValueExtracter.Extract(hostName, DomainFormat, ignoreCase: true);

            // A host that does not fit the format yields an empty name, which then matches only
            // tokens that carry no tenant name.
            if (!matchResult.IsMatch)
            {
                return string.Empty;
            }
            return matchResult.Matches[0].Value;
        }

        private static readonly string[] ProtocolPrefixes = new[] { "http://", "https://" };
    }
}

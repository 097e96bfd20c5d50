/*
 * Validates JWT bearer tokens with the standard handler and then requires the token's tenant name
 * to match the tenant parsed from the request host, unless the request is exempted. ValidateToken
 * runs the default handler first, so signature and lifetime failures throw before any tenant
 * check. It then reads the current request through the shared IHttpContextAccessor and skips the
 * comparison for paths containing "abp/application", for internal calls and for requests carrying
 * an X-WOPI-TimeStamp header. GetCurrentTenantFromDomain tries each configured domain format
 * against the host and uses the first placeholder value of the first format that matches.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Text.Formatting;

namespace Melteria.Shared.MutliTenantcy
{
    [Dependency(ServiceLifetime.Singleton, ReplaceServices = true, TryRegister = true)]
    public class MelteriaJwtBearerValidator : ISecurityTokenValidator, ISingletonDependency
    {
        /// <summary>
        /// Does all token parsing and validation; the capability members below only forward to it.
        /// </summary>
        private readonly JwtSecurityTokenHandler _defaultHandler;
        private readonly IHttpContextAccessor HttpContextAccessor;
        /// <summary>
        /// Host patterns with placeholders for FormattedStringValueExtracter; must be non-null,
        /// since GetCurrentTenantFromDomain calls Select on it for every request that is not
        /// exempted.
        /// </summary>
        private readonly string[] DomainFormat;
        private readonly string ValidIssuer;
        /// <summary>
        /// Stripped from the start of the host before matching, so a format can be compared with a
        /// bare host name.
        /// </summary>
        private static readonly string[] ProtocolPrefixes = { "http://", "https://" };

        public MelteriaJwtBearerValidator(
            IHttpContextAccessor httpContextAccessor,
            string validIssuer,
            string[] domainFormat)
        {
            _defaultHandler = new JwtSecurityTokenHandler();
            HttpContextAccessor = httpContextAccessor;
            ValidIssuer = validIssuer;
            DomainFormat = domainFormat;
        }

        public bool CanValidateToken => _defaultHandler.CanValidateToken;

        public int MaximumTokenSizeInBytes
        {
            get => _defaultHandler.MaximumTokenSizeInBytes;
            set => _defaultHandler.MaximumTokenSizeInBytes = value;
        }

        public bool CanReadToken(string securityToken)
        {
            return _defaultHandler.CanReadToken(securityToken);
        }

        public ClaimsPrincipal ValidateToken(string securityToken, TokenValidationParameters validationParameters, out SecurityToken validatedToken)
        {
            var result = _defaultHandler.ValidateToken(securityToken, validationParameters, out validatedToken);

            if (HttpContextAccessor.HttpContext.Request.Path.Value.Contains("abp/application")) //Ignore to avoid caching
            {
                return result;
            }

            if (IsInternalCall(HttpContextAccessor.HttpContext)) //Ignore if Melteria Internal
            {
                return result;
            }

            if (HttpContextAccessor.HttpContext.Request.Headers.ContainsKey("X-WOPI-TimeStamp")) //Ignore if Collabora to ensure they can see any
            {
                return result;
            }

            // A token without a tenant id keeps this empty name, so it passes only when the host
            // matches no domain format, because GetCurrentTenantFromDomain then also returns
            // empty.
            string tenantName = string.Empty;
            if (result.Identity?.FindTenantId().HasValue == true)
            {
                tenantName = result.Identity.FindTenantName();
            }
 
            // The comparison ignores case, e.g. token tenant "ACME" on host "acme.example.com"
            // with format "{0}.example.com" yields "acme" and passes.
            if(!string.Equals(tenantName, GetCurrentTenantFromDomain(), StringComparison.OrdinalIgnoreCase) ){
                throw new SecurityTokenException("Invalid Tenant");
            }

            return _defaultHandler.ValidateToken(securityToken, validationParameters, out validatedToken);
        }

        // Internal calls carry the value of the "MelteriaInternalHeader" setting that every service shares
        internal static bool IsInternalCall(HttpContext httpContext)
        {
            // Read from configuration on each call; when the setting is missing or empty, no
            // request counts as internal, whatever header it sends.
            var internalHeaderValue = httpContext.RequestServices.GetRequiredService<IConfiguration>()["MelteriaInternalHeader"];
            return !internalHeaderValue.IsNullOrEmpty() && httpContext.Request.Headers["MelteriaInternalHeader"] == internalHeaderValue;
        }

        private string GetCurrentTenantFromDomain()
        {

            // Host.Value excludes the scheme but keeps any port, so the formats must allow for a
            // port if clients send one.
            var hostName = HttpContextAccessor.HttpContext?.Request.Host.Value.RemovePreFix(ProtocolPrefixes);
            // The sequence is lazy, so the Any and First calls below each run the extraction again
            // over the formats.
            var parsedDomains = DomainFormat.Select(x => FormattedStringValueExtracter.Extract(hostName, x, true));
            if (!parsedDomains.Any(x => x.IsMatch))
            {
                return string.Empty;
            }
            // Matches[0] is the first placeholder in the format, e.g. format "{0}.example.com" and
            // host "acme.example.com" give "acme".
            return parsedDomains.First(x => x.IsMatch).Matches[0].Value;
            

        }
}
}

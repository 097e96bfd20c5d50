/*
 * Resolves the tenant name for a request from its Host value by trying each configured domain
 * format in order and taking the first placeholder value of the first format that matches.
 * Protocol prefixes are stripped from the formats once at construction and from the host on each
 * request, so both sides compare bare host strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Volo.Abp.AspNetCore.MultiTenancy;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Text.Formatting;

namespace Melteria.Shared.MutliTenantcy
{
    public class MultiDomainTenantResolveContributor : HttpTenantResolveContributorBase
    {
        public const string ContributorName = "Domain";

        public override string Name => ContributorName;
        private static readonly string[] ProtocolPrefixes = { "http://", "https://" };
        private readonly List<string> _domainFormat;
        public MultiDomainTenantResolveContributor(List<string> domainFormat)
        {
            _domainFormat = domainFormat.Select(x => x.RemovePreFix(ProtocolPrefixes)).ToList();
        }

        protected override Task<string?> GetTenantIdOrNameFromHttpContextOrNullAsync(ITenantResolveContext context, HttpContext httpContext)
        {
            if (!httpContext.Request.Host.HasValue)
            {
                return Task.FromResult((string)null);
            }
            string hostName = httpContext.Request.Host.Value.RemovePreFix(ProtocolPrefixes);

            var parsedDomain = _domainFormat.Select(x => FormattedStringValueExtracter.Extract(hostName, x, true)).FirstOrDefault(x => x.IsMatch);
            // Set even when no format matched, so the request ends here with a null tenant name
            // instead of being passed to later resolvers.
            context.Handled = true;
            return Task.FromResult(parsedDomain?.Matches[0].Value);
        }

    }
}

// Stand-in for the package Owl.TokenWildcardIssuerValidator, which no registry here serves: an issuer
// validator whose valid issuers may hold "{0}" for any run of text.
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.Text.Formatting;

namespace Owl.TokenWildcardIssuerValidator
{
    public static class TokenWildcardIssuerValidator
    {
        public static readonly IssuerValidator IssuerValidator = (issuer, securityToken, validationParameters) =>
        {
            var validIssuers = (validationParameters.ValidIssuers ?? Enumerable.Empty<string>())
                .Append(validationParameters.ValidIssuer)
                .Where(validIssuer => !validIssuer.IsNullOrEmpty());
            if (validIssuers.Any(validIssuer => FormattedStringValueExtracter.Extract(issuer, validIssuer, ignoreCase: true).IsMatch))
            {
                return issuer;
            }

            throw new SecurityTokenInvalidIssuerException($"Issuer '{issuer}' is not valid.") { InvalidIssuer = issuer };
        };
    }
}

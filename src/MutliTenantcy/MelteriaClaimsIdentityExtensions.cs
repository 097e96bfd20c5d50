/*
 * Reads a tenant name claim from an identity, returning null when the identity is not a
 * ClaimsIdentity, has no such claim, or the claim's value is blank.
 */
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using JetBrains.Annotations;
using Volo.Abp;

namespace Melteria.Shared.MutliTenantcy
{
    public static class MelteriaClaimsIdentityExtensions
    {
        public static string FindTenantName([NotNull] this IIdentity identity)
        {
            Check.NotNull(identity, nameof(identity));
            
            // Only the first claim typed "TenantName" is used; any later duplicates are ignored.
            var claim = (identity as ClaimsIdentity)?.Claims?.FirstOrDefault(c =>
                c.Type == "TenantName");
            if (claim == null || claim.Value.IsNullOrWhiteSpace())
            {
                return null;
            }

            return claim.Value;
        }
    }
}

// Stand-in for the package Volo.Abp.Security, which Volo.Abp.MultiTenancy brings and no registry here
// serves: the tenant id claim of an identity.
using System.Security.Claims;

namespace System.Security.Principal
{
    public static class AbpClaimsIdentityExtensions
    {
        public static Guid? FindTenantId(this IIdentity identity)
        {
            var value = (identity as ClaimsIdentity)?.FindFirst("tenantid")?.Value;
            return Guid.TryParse(value, out var tenantId) ? tenantId : null;
        }
    }
}

// Stand-in for the package Volo.Abp.AspNetCore.Authentication.OpenIdConnect, which no registry here
// serves: ABP's OpenID Connect registration, handing on to ASP.NET Core's.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpOpenIdConnectExtensions
    {
        public static AuthenticationBuilder AddAbpOpenIdConnect(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<OpenIdConnectOptions> configureOptions)
        {
            return builder.AddOpenIdConnect(authenticationScheme, displayName, configureOptions);
        }
    }
}

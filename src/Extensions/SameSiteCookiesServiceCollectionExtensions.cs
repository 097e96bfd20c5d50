using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Microsoft.Extensions.DependencyInjection;

public static class SameSiteCookiesServiceCollectionExtensions
{
    /// <summary>
    /// Sends cookies marked SameSite=None without that mark to browsers that reject or mishandle it;
    /// UseCookiePolicy applies it.
    /// </summary>
    public static IServiceCollection AddSameSiteCookiePolicy(this IServiceCollection services)
    {
        return services.Configure<CookiePolicyOptions>(options =>
        {
            options.MinimumSameSitePolicy = SameSiteMode.Unspecified;
            options.OnAppendCookie = cookieContext => CheckSameSite(cookieContext.Context, cookieContext.CookieOptions);
            options.OnDeleteCookie = cookieContext => CheckSameSite(cookieContext.Context, cookieContext.CookieOptions);
        });
    }

    private static void CheckSameSite(HttpContext httpContext, CookieOptions options)
    {
        if (options.SameSite == SameSiteMode.None && DisallowsSameSiteNone(httpContext.Request.Headers.UserAgent.ToString()))
        {
            options.SameSite = SameSiteMode.Unspecified;
        }
    }

    private static bool DisallowsSameSiteNone(string userAgent)
    {
        // Safari on iOS 12 and on macOS 10.14 take None for Strict.
        if (userAgent.Contains("CPU iPhone OS 12") || userAgent.Contains("iPad; CPU OS 12"))
        {
            return true;
        }

        if (userAgent.Contains("Macintosh; Intel Mac OS X 10_14") && userAgent.Contains("Version/") && userAgent.Contains("Safari"))
        {
            return true;
        }

        // Chrome 50 to 69 rejects cookies marked None.
        return userAgent.Contains("Chrome/5") || userAgent.Contains("Chrome/6");
    }
}

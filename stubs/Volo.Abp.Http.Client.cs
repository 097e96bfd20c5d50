// Stand-in for the package Volo.Abp.Http.Client, which no registry here serves: the module applies the
// pre-configured proxy client actions to every HttpClient that IHttpClientFactory creates, the
// client's name standing for the remote service.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;

namespace Volo.Abp.Http.Client
{
    public class AbpHttpClientModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var options = context.Services.ExecutePreConfiguredActions<AbpHttpClientBuilderOptions>();
            context.Services.AddHttpClient();
            context.Services.AddSingleton<IConfigureOptions<HttpClientFactoryOptions>>(
                serviceProvider => new ProxyClientActionsConfigurer(options, serviceProvider));
        }

        private class ProxyClientActionsConfigurer : IConfigureNamedOptions<HttpClientFactoryOptions>
        {
            private readonly AbpHttpClientBuilderOptions _options;
            private readonly IServiceProvider _serviceProvider;

            public ProxyClientActionsConfigurer(AbpHttpClientBuilderOptions options, IServiceProvider serviceProvider)
            {
                _options = options;
                _serviceProvider = serviceProvider;
            }

            public void Configure(string name, HttpClientFactoryOptions options)
            {
                foreach (var action in _options.ProxyClientActions)
                {
                    // In this stub each action runs for every named client, receiving that
                    // client's name. In ABP these actions reach only the clients its proxy
                    // registration creates for remote services.
                    options.HttpClientActions.Add(client => action(name, _serviceProvider, client));
                }
            }

            public void Configure(HttpClientFactoryOptions options)
            {
                Configure(Microsoft.Extensions.Options.Options.DefaultName, options);
            }
        }
    }

    public class AbpHttpClientBuilderOptions
    {
        public List<Action<string, IServiceProvider, HttpClient>> ProxyClientActions { get; } = new();
    }
}

// Stand-in for the package Volo.Abp.MultiTenancy, which no registry here serves: the current tenant,
// the tenant store that reads the "Tenants" setting, and the tenant resolution options.
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }

        string Name { get; }

        bool IsAvailable { get; }

        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        private static readonly AsyncLocal<(Guid? Id, string Name)> Current = new();

        public Guid? Id => Current.Value.Id;

        public string Name => Current.Value.Name;

        public bool IsAvailable => Id.HasValue;

        public IDisposable Change(Guid? id, string name = null)
        {
            var parent = Current.Value;
            Current.Value = (id, name);
            return new DisposeAction(() => Current.Value = parent);
        }
    }

    public class TenantConfiguration
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public interface ITenantStore
    {
        Task<TenantConfiguration> FindAsync(string name);

        Task<TenantConfiguration> FindAsync(Guid id);
    }

    public interface ITenantResolveContext
    {
        bool Handled { get; set; }

        string TenantIdOrName { get; set; }

        IServiceProvider ServiceProvider { get; }
    }

    public class TenantResolveContext : ITenantResolveContext
    {
        public TenantResolveContext(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public bool Handled { get; set; }

        public string TenantIdOrName { get; set; }

        public IServiceProvider ServiceProvider { get; }
    }

    public interface ITenantResolveContributor
    {
        Task ResolveAsync(ITenantResolveContext context);
    }

    public class AbpTenantResolveOptions
    {
        public List<ITenantResolveContributor> TenantResolvers { get; } = new();
    }

    public class AbpMultiTenancyOptions
    {
        public bool IsEnabled { get; set; }
    }
}

namespace Volo.Abp.MultiTenancy.ConfigurationStore
{
    public class DefaultTenantStore : ITenantStore, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public DefaultTenantStore(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        private TenantConfiguration[] Tenants =>
            _configuration.GetSection("Tenants").Get<TenantConfiguration[]>() ?? Array.Empty<TenantConfiguration>();

        public Task<TenantConfiguration> FindAsync(string name)
        {
            return Task.FromResult(Tenants.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        public Task<TenantConfiguration> FindAsync(Guid id)
        {
            return Task.FromResult(Tenants.FirstOrDefault(t => t.Id == id));
        }
    }
}

// Stand-in for the Ixtetor.Vcp framework's module system, which no registry serves: AddApplication walks the
// [DependsOn] modules, dependencies first, runs every PreConfigureServices and then every ConfigureServices.
using System.Reflection;
using Ixtetor.Vcp.Auditing;
using Ixtetor.Vcp.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Ixtetor.Vcp.Modularity;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
{
    public Type[] DependedTypes { get; } = dependedTypes;
}

public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public abstract class VcpModule
{
    internal ServiceConfigurationContext ServiceConfigurationContext { get; set; }

    public virtual void PreConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }

    protected void PreConfigure<T>(Action<T> action) => ServiceConfigurationContext.Services.GetPreConfigureActions<T>().Add(action);

    protected void Configure<T>(Action<T> action) where T : class => ServiceConfigurationContext.Services.Configure(action);

    protected void Configure<T>(IConfiguration configuration) where T : class => ServiceConfigurationContext.Services.Configure<T>(configuration);
}

/// <summary>The PreConfigure actions of one type, kept in the service collection until a module runs them.</summary>
public class PreConfigureActionList<T> : List<Action<T>>;

public static class VcpModularityServiceCollectionExtensions
{
    public static IServiceCollection AddApplication<TModule>(this IServiceCollection services) where TModule : VcpModule
    {
        var modules = new List<VcpModule>();
        AddModule(typeof(TModule), modules);

        services.AddHttpContextAccessor();
        services.TryAddSingleton<IAuditingManager, AuditingManager>();
        services.TryAddSingleton<ISettingProvider, ConfigurationSettingProvider>();

        var context = new ServiceConfigurationContext(services);
        modules.ForEach(module => module.ServiceConfigurationContext = context);
        modules.ForEach(module => module.PreConfigureServices(context));
        modules.ForEach(module => module.ConfigureServices(context));
        return services;
    }

    private static void AddModule(Type moduleType, List<VcpModule> modules)
    {
        if (modules.Any(module => module.GetType() == moduleType))
        {
            return;
        }

        foreach (var dependedType in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
        {
            AddModule(dependedType, modules);
        }

        modules.Add((VcpModule)Activator.CreateInstance(moduleType));
    }

    public static IConfiguration GetConfiguration(this IServiceCollection services) =>
        services.Select(d => d.ImplementationInstance).OfType<HostBuilderContext>().Last().Configuration;

    public static PreConfigureActionList<T> GetPreConfigureActions<T>(this IServiceCollection services)
    {
        var actions = services.Select(d => d.ImplementationInstance).OfType<PreConfigureActionList<T>>().FirstOrDefault();
        if (actions == null)
        {
            services.AddSingleton(actions = new PreConfigureActionList<T>());
        }

        return actions;
    }

    public static void ExecutePreConfiguredActions<T>(this IServiceCollection services, T options) =>
        services.GetPreConfigureActions<T>().ForEach(action => action(options));
}

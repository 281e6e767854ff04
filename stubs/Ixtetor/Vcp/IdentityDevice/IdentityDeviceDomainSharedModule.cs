// Stand-in for the IdentityDevice module of the Ixtetor.Vcp framework, which no registry serves: devices, their
// grants and activations are kept in memory; its limits come from the configuration section IdentityDevice.
using Ixtetor.Vcp.IdentityDevice.DeviceClientInfo;
using Ixtetor.Vcp.IdentityDevice.Devices;
using Ixtetor.Vcp.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Vcp.IdentityDevice;

public class IdentityDeviceOptions
{
    public int MaxFailedAccessAttempts { get; set; } = 5;
    public TimeSpan LockoutDuration { get; set; } = TimeSpan.FromMinutes(5);
    public bool ActivationEnabled { get; set; } = true;
    public TimeSpan ActivationLifetime { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>The most devices granted to one user.</summary>
    public int MaxDeviceCount { get; set; } = 5;
    /// <summary>The most users one device is granted to.</summary>
    public int MaxPairedUserCount { get; set; } = 3;
}

public class IdentityDeviceDomainSharedModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<IdentityDeviceOptions>(context.Services.GetConfiguration().GetSection("IdentityDevice"));
        context.Services.AddSingleton<InMemoryIdentityDeviceManager>();
        context.Services.AddSingleton<IIdentityDeviceValidator>(sp => sp.GetRequiredService<InMemoryIdentityDeviceManager>());
        context.Services.AddSingleton<IIdentityDeviceManager>(sp => sp.GetRequiredService<InMemoryIdentityDeviceManager>());
        context.Services.AddSingleton<IIdentityDeviceChecker>(sp => sp.GetRequiredService<InMemoryIdentityDeviceManager>());
        context.Services.AddSingleton<IIdentityDeviceActivationManager>(sp => sp.GetRequiredService<InMemoryIdentityDeviceManager>());
        context.Services.AddSingleton<IDeviceClientInfoProvider, HeaderDeviceClientInfoProvider>();
    }
}

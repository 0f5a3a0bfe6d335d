/*
 * Builds what the tests run against: a config provider on a fresh temp file, a gateway factory
 * with the Kvaser and Peak plug-ins loaded, a DI container wired like the app's, and an
 * initialised gateway. Config feeds Gateways, Services and Open, and Service needs a container
 * from Services. The assembly attribute turns off parallel test runs, so these tests run one at a
 * time.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices.DeviceUtilities;
using CALVATOR.Helpers;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Network.CanOpen;
using CALVATOR.Network.J1939;
using CALVATOR.Plugin;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALVATOR.Tests;

/// <summary>Joins the app's own classes the way its container does, over the plug-ins built into ..\plugins.</summary>
public static class Rig
{
    public const uint KvaserChannel0 = 0;
    public const uint PeakChannel0 = 0x51;

    public static NetworkConfigProvider Config(GatewayType type, uint channel, Protocol protocol = Protocol.J1939, byte address = 0xF8)
    {
        // A new Guid-named file per call keeps one test's settings out of another's; the baud rate
        // is always 250K here.
        var provider = new NetworkConfigProvider(Path.Combine(Path.GetTempPath(), $"calvator-{Guid.NewGuid():N}.json"), new TestLogger<NetworkConfigProvider>());
        provider.Update(new NetworkConfig { GatewayType = type, Channel = channel, Protocol = protocol, BaudRate = BaudRate.Baud250K, Address = address });
        return provider;
    }

    public static GatewayFactoryProvider Gateways(INetworkConfigProvider config)
    {
        var gateways = new GatewayFactoryProvider(config);
        gateways.LoadPlugins([GatewayType.Kvaser, GatewayType.Peak]);
        return gateways;
    }

    /// <summary>The app's non-UI services, registered as App.ConfigureServices registers them, with the plug-ins loaded.</summary>
    public static ServiceProvider Services(INetworkConfigProvider config)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(config);
        services.AddSingleton<INetworkFactory, NetworkProvider>();
        services.AddSingleton<J1939DeviceTypeResolver>();
        services.AddSingleton<CanOpenDeviceTypeResolver>();
        // Both device services register under the same interface, and the router resolved in
        // Service chooses between them.
        services.AddTransient<IDeviceService<SwitchPackConfigModel>, VmSwitchJ1939>();
        services.AddTransient<IDeviceService<SwitchPackConfigModel>, VmSwitchCanOpen>();
        services.AddSingleton<IGatewayFactoryProvider, GatewayFactoryProvider>();
        services.AddTransient<IDeviceServiceRouter<SwitchPackConfigModel>, DeviceServiceRouter<SwitchPackConfigModel>>();
        var provider = services.BuildServiceProvider();
        // Plug-ins are loaded on the container's own singleton, so every service that takes
        // IGatewayFactoryProvider from this container sees them.
        provider.GetRequiredService<IGatewayFactoryProvider>().LoadPlugins([GatewayType.Kvaser, GatewayType.Peak]);
        return provider;
    }

    /// <summary>The device service the app's router picks for the configured protocol.</summary>
    public static IDeviceService<SwitchPackConfigModel> Service(ServiceProvider services)
        => services.GetRequiredService<IDeviceServiceRouter<SwitchPackConfigModel>>().GetService();

    public static bool Eventually(Func<bool> condition, int timeoutMs)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The condition is checked before the clock, so it gets one more try after the last sleep;
        // with timeoutMs 200 it is polled about every 50 ms, roughly five times, before false is
        // returned.
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>A gateway made as the app makes it: the configured one, initialised.</summary>
    public static ICanGateway Open(GatewayType type, uint channel)
    {
        var gateway = Gateways(Config(type, channel)).CreateConfiguredGateway();
        // A failed Initialise fails the calling test here rather than handing back an unusable
        // gateway.
        Assert.Equal(CanResultCode.Ok, gateway.Initialise());
        return gateway;
    }
}

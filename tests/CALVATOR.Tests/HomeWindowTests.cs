/*
 * Tests the network handler behaviour the home window relies on. One test scans for a SwitchModule
 * node on virtual channel 0. The other checks which handler the device repository listens to after
 * the protocol changes.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Network.J1939;
using Microsoft.Extensions.DependencyInjection;
using SwitchModule;

namespace CALVATOR.Tests;

public class HomeWindowTests
{
    [Theory]
    [InlineData(Protocol.J1939)]
    [InlineData(Protocol.CanOpen)]
    public void ScanWhileConnectedFindsAndReadsEveryModuleAgainAndDoesNothingOtherwise(Protocol protocol)
    {
        // The tool uses address 0xF8 under J1939 and node ID 0x7F under CANopen. The module gets
        // node ID 0x10 only under CANopen, since node ID 0 leaves its CANopen side off.
        var config = Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0, protocol, protocol == Protocol.J1939 ? (byte)0xF8 : (byte)0x7F);
        using var services = Rig.Services(config);
        using var module = new SwitchModule.SwitchModule(0, new SwitchModuleSettings
        {
            Name = new J1939Name { ManufacturerCode = 741 }.Value,
            NodeId = protocol == Protocol.CanOpen ? (byte)0x10 : (byte)0,
        });
        var network = services.GetRequiredService<INetworkFactory>().ObtainNetworkHandler(config);
        int found = 0;
        network.DeviceDiscovered += _ => Interlocked.Increment(ref found);

        // This Discover runs before Connect and must add nothing. Connect alone finds the module,
        // and the two-second wait checks that it is not reported a second time.
        network.Discover();
        network.Connect();
        try
        {
            Assert.True(Rig.Eventually(() => found == 1, 10000));
            Thread.Sleep(2000);
            Assert.Equal(1, found);

            // Once connected, a scan must report the module again, so the count reaches 2.
            network.Discover();
            Assert.True(Rig.Eventually(() => found == 2, 10000));
        }
        finally
        {
            network.Disconnect();
        }
    }

    [Fact]
    public void TheDeviceListFollowsTheNetworkOfTheNewProtocolAndListensToItOnce()
    {
        var config = Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0, Protocol.J1939);
        using var services = Rig.Services(config);
        var factory = services.GetRequiredService<INetworkFactory>();
        var devices = new DeviceRepository(factory, config, new TestLogger<DeviceRepository>());
        var j1939 = factory.ObtainNetworkHandler(config);

        var canOpenConfig = new NetworkConfig { GatewayType = GatewayType.Kvaser, Protocol = Protocol.CanOpen, BaudRate = BaudRate.Baud250K, Address = 0x7F };
        config.Update(canOpenConfig, force: true);
        // Applying the same update twice would show up below as extra invocation targets if each
        // update subscribed again.
        config.Update(canOpenConfig, force: true);
        var canOpen = factory.ObtainNetworkHandler(config);

        Assert.NotSame(j1939, canOpen);
        // The old J1939 handler must have no subscribers left, and the CANopen handler exactly one
        // each, both from the repository. A protocol change therefore moves the listener rather
        // than adding another.
        Assert.Null(j1939.DeviceDiscovered);
        Assert.Null(j1939.DeviceRemoved);
        Assert.Same(devices, Assert.Single(canOpen.DeviceDiscovered!.GetInvocationList()).Target);
        Assert.Same(devices, Assert.Single(canOpen.DeviceRemoved!.GetInvocationList()).Target);
    }
}

/*
 * Tests the tool's J1939 path against a SwitchModule node on virtual channel 0, and against raw
 * gateways that play other nodes. Discovery, address claim and removal go through the handler from
 * the network factory. Reads and writes of settings go through the configuration service, which
 * talks to the module by control byte. A Refused set in the module settings makes the module
 * answer chosen writes with a negative acknowledgement, so tests can check which bytes are written
 * and how failures are reported.
 */
using System.Diagnostics;
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Helpers;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Network.J1939;
using Microsoft.Extensions.DependencyInjection;
using SwitchModule;

namespace CALVATOR.Tests;

public class J1939Tests
{
    /// <summary>
    /// SwitchTypes packs into three per byte at two bits each. Backlight holds two channels per
    /// switch: channel 1 of switch i is Backlight[2i] and channel 2 is Backlight[2i+1]. Mode is not
    /// set, so it keeps the run-mode default 0x01.
    /// </summary>
    private static SwitchModuleSettings SixSwitchModule() => new()
    {
        Name = new J1939Name { ManufacturerCode = 741, IdentityNumber = 42 }.Value,
        Address = 0x80,
        ProgrammedAddress = 0x80,
        SoftwareIdentification = "\u0002VOCM*2.1.0*",
        SerialNumber = 4321,
        BaudRate = 1,
        Type = 0,
        StatusQueryPgn = 0xFF10,
        PeriodicPgn = 0xFF11,
        SwitchTypes = [0, 1, 2, 0, 1, 3],
        Backlight = [1, 0, 0, 1, 1, 1, 0, 0, 1, 0, 0, 1],
        DefaultBacklightIntensity = 200,
        DefaultFunctionIntensity = 150,
        AutoSleep = 1,
        Orientation = 1,
    };

    [Fact]
    public void ConnectFindsTheModuleAndRemovesItOnceItIsDetached()
    {
        var config = Rig.Config(GatewayType.Peak, Rig.PeakChannel0);
        using var services = Rig.Services(config);
        var settings = SixSwitchModule();
        settings.Name |= 5UL << 49 | 2UL << 60;   // vehicle system 5, industry group 2, where J1939 puts them
        var module = new SwitchModule.SwitchModule(0, settings);
        var network = services.GetRequiredService<INetworkFactory>().ObtainNetworkHandler(config);
        var found = new TaskCompletionSource<CANNodeModel>();
        var removed = new TaskCompletionSource<byte>();
        network.DeviceDiscovered += node => found.TrySetResult(node);
        network.DeviceRemoved += address => removed.TrySetResult(address);
        // Connect must find the module without an explicit Discover, and the reported node must
        // carry details read from the module, not just its claim.
        network.Connect();
        try
        {
            Assert.True(found.Task.Wait(10000));
            var node = found.Task.Result;
            Assert.Equal((0x80, 0x80, EcuTypes.SixSwitchVM, 4321), (node.ClaimedAddress, node.ProgrammedAddress, node.EcuType, node.SerialNumber));
            // The match is on the end of the string because the software identification starts
            // with a field-count byte.
            Assert.EndsWith("VOCM*2.1.0*", node.SW_Version);
            Assert.Equal(0xF8, config.Current.Address);
            Assert.Equal((5, 2, settings.Name), (node.Name.VehicleSystem, node.Name.IndustryGroup, node.Name.Value));

            // Disposing the module takes its port off the bus, so it stops answering. The tool
            // must then report address 0x80 as removed.
            module.Dispose();
            Assert.True(removed.Task.Wait(10000));
            Assert.Equal(0x80, removed.Task.Result);
        }
        finally
        {
            module.Dispose();
            network.Disconnect();
        }
    }

    [Fact]
    public void AModuleWithALowerNameOnTheToolsAddressMovesTheToolToTheNextOne()
    {
        // The tool starts on 0x80, the module's address. On a claim for its own address, the
        // module keeps the address when its NAME is lower and reclaims it, so the tool is expected
        // to move to 0x81.
        var config = Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0, address: 0x80);
        using var services = Rig.Services(config);
        using var module = new SwitchModule.SwitchModule(0, SixSwitchModule());
        var listener = Rig.Open(GatewayType.Peak, Rig.PeakChannel0);
        var network = services.GetRequiredService<INetworkFactory>().ObtainNetworkHandler(config);
        var toolClaims = new List<byte>();
        var claimedBeforeReported = new List<bool>();
        // Each time the tool reports a new address, this records whether the listener had already
        // seen a claim for it. The same lock as the listener's list guards it.
        config.OnChangedToolAddress += () => { lock (toolClaims) claimedBeforeReported.Add(toolClaims.Contains(config.Current.Address)); };
        network.Connect();
        try
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 4500)
            {
                var (code, id, data) = listener.ReceiveMessage(100);
                // Bits 8 to 23 equal to 0xEEFF mark an address claim sent to all. A NAME other
                // than the module's marks the claim as the tool's, and the source byte is the
                // address claimed.
                if (code == CanResultCode.Ok && (id >> 8 & 0xFFFF) == 0xEEFF && BitConverter.ToUInt64(data) != module.Settings.Name)
                    lock (toolClaims) toolClaims.Add((byte)id);
            }

            Assert.Equal(0x81, config.Current.Address);
            Assert.All(claimedBeforeReported, Assert.True);   // an address is taken only after the tool has claimed it
            Assert.Equal(0x80, toolClaims.First());
            Assert.Equal(0x81, toolClaims.Last());
            // The trace must be 0x80 first, then 0x81 after losing, with no return to 0x80 once
            // the tool has left it.
            Assert.DoesNotContain((byte)0x80, toolClaims.SkipWhile(a => a == 0x80));
        }
        finally
        {
            network.Disconnect();
            listener.Close();
        }
    }

    [Fact]
    public void ReadReturnsTheModulesSettings()
    {
        using var services = Rig.Services(Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0));
        using var module = new SwitchModule.SwitchModule(0, SixSwitchModule());

        // Each setting is read by a proprietary request for its control byte, then checked against
        // SixSwitchModule.
        var result = Rig.Service(services).ReadConfiguration(new CANNodeModel { ClaimedAddress = 0x80, Protocol = Protocol.J1939 });

        Assert.Equal(CanResultCode.Ok, result.Result);
        var m = result.Value;
        Assert.Equal((0x80, 4321, 1), (m.VmProgrammedAddress, m.VmSerialNumber, m.VmBaudRate));
        Assert.Equal((0xFF10, 0xFF11), (m.VmStatusQueryMsgPGN, m.VmPeriodicMsgPGN));
        Assert.Equal((DeviceType.SixSwitches, DeviceMode.RunMode), (m.VmType, m.VmMode));
        Assert.Equal((200, 150, 1, 1), (m.VmDefaultIntensityBacklight, m.VmDefaultIntensityFunctionInd, m.VmAutoSleepEnabled, m.VmOrientation));
        Assert.Equal([SwitchType.TwoPosition, SwitchType.ThreePosition, SwitchType.Disabled, SwitchType.TwoPosition, SwitchType.ThreePosition, SwitchType.UnUsed], m.Switches.Select(s => s.Type));
        Assert.Equal([true, false, true, false, true, false], m.Switches.Select(s => s.IsChannel1On));
        Assert.Equal([false, true, true, false, false, true], m.Switches.Select(s => s.IsChannel2On));
        // A freshly read model must report no changes; otherwise a later write would send settings
        // nobody edited.
        Assert.False(m.IsAnyPropertyChanged() || m.HaveAnySwitchesChanged());
    }

    [Fact]
    public void WriteChangesOnlyTheChangedSettingsAndLeavesTheModuleInRunMode()
    {
        using var services = Rig.Services(Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0));
        var settings = SixSwitchModule();
        // The edits below map to control bytes 0xEB, 0x85, 0xC2, 0xCA and 0xCD. Any write to a
        // refused byte would fail the whole write.
        settings.Refused = [0xEA, 0xE1, 0xCC, 0x84];   // what is not changed must not be written
        using var module = new SwitchModule.SwitchModule(0, settings);
        var service = Rig.Service(services);
        var node = new CANNodeModel { ClaimedAddress = 0x80, Protocol = Protocol.J1939 };
        var model = service.ReadConfiguration(node).Value;

        model.VmAutoSleepEnabled = 0;
        model.VmDefaultIntensityBacklight = 120;
        model.VmOrientation = 0;
        model.Switches[1].Type = SwitchType.Disabled;
        model.Switches[2].IsChannel1On = true;

        // The module accepts a setting write only in mode 0x05 and with eight data bytes, and
        // takes orientation only with 0x55, 0xAA after the value. The service must therefore enter
        // configuration mode and end in run mode 0x01.
        Assert.Equal(ConfigurationCodes.Success, service.WriteConfiguration(node, model));
        Assert.Empty(service.Problems);
        Assert.Equal(0x01, settings.Mode);
        var after = service.ReadConfiguration(node).Value;
        // 150 was not edited, and its byte 0x84 is refused, so it must be unchanged.
        Assert.Equal((0, 120, 0, 150), (after.VmAutoSleepEnabled, after.VmDefaultIntensityBacklight, after.VmOrientation, after.VmDefaultIntensityFunctionInd));
        Assert.Equal(SwitchType.Disabled, after.Switches[1].Type);
        Assert.True(after.Switches[2].IsChannel1On);
    }

    [Fact]
    public void AWriteTheModuleRefusesFailsAndIsReported()
    {
        using var services = Rig.Services(Rig.Config(GatewayType.Peak, Rig.PeakChannel0));
        var settings = SixSwitchModule();
        settings.Refused = [0x85];
        using var module = new SwitchModule.SwitchModule(0, settings);
        var service = Rig.Service(services);
        var node = new CANNodeModel { ClaimedAddress = 0x80, Protocol = Protocol.J1939 };
        var model = service.ReadConfiguration(node).Value;
        model.VmDefaultIntensityBacklight = 10;
        model.VmAutoSleepEnabled = 0;

        Assert.Equal(ConfigurationCodes.Failed, service.WriteConfiguration(node, model));
        // 133 is 0x85, the refused default backlight intensity byte, in decimal.
        Assert.Contains("control byte 133", Assert.Single(service.Problems));
        // The intensity stays 200, while auto sleep, a separate byte, is still applied, and the
        // module is back in run mode despite the failure.
        Assert.Equal((200, 0, 0x01), (settings.DefaultBacklightIntensity, settings.AutoSleep, settings.Mode));
    }

    [Fact]
    public void ANegativeAcknowledgementFromAnotherNodeForAnotherPgnDoesNotFailAWrite()
    {
        var settings = SixSwitchModule();
        using var module = new SwitchModule.SwitchModule(0, settings);
        var tool = Rig.Open(GatewayType.Kvaser, Rig.KvaserChannel0);
        var otherNode = Rig.Open(GatewayType.Peak, Rig.PeakChannel0);
        try
        {
            // A negative acknowledgement (0x01) from 0x90 to all, about PGN 0x00FECA rather than
            // the proprietary PGN. ChangeMode must ignore it and wait for the module's own
            // acknowledgement.
            otherNode.SendMessage(0x18E8FF90, [0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xCA, 0xFE, 0x00], 8, true);

            Assert.Equal(CanResultCode.Ok, J1939Writers.ChangeMode(tool, 0xF8, 0x80, DeviceMode.ConfigMode));
            // Mode bytes are applied in any mode, so this write needs no earlier
            // configuration-mode step.
            Assert.Equal(0x05, settings.Mode);
        }
        finally
        {
            tool.Close();
            otherNode.Close();
        }
    }

    [Fact]
    public void ABroadcastWhoseDataNeverComesEndsInTimeout()
    {
        var tool = Rig.Open(GatewayType.Kvaser, Rig.KvaserChannel0);
        var module = Rig.Open(GatewayType.Peak, Rig.PeakChannel0);
        // The gateway playing the module answers the tool's request with only the connection
        // management frame.
        var announce = Task.Run(() =>
        {
            var (code, _, _) = module.ReceiveMessage(2000);
            if (code == CanResultCode.Ok)   // the request: announce 9 bytes in 2 packets, and send none
                module.SendMessage(0x1CECFF80, [0x20, 9, 0, 2, 0xFF, 0xDA, 0xFE, 0x00], 8, true);
        });
        try
        {
            // With 400 ms to wait for the two data packets that never come, the reader must report
            // Timeout with null data rather than partial bytes.
            var (result, data) = J1939Protocol.RequestPGNAndReadBAMTPResponse(tool, 0xF8, 0x80, 0xFEDA, 400);

            Assert.True(announce.Wait(3000));
            Assert.Equal((CanResultCode.Timeout, null), (result, data));
        }
        finally
        {
            tool.Close();
            module.Close();
        }
    }

    [Fact]
    public void TheStatusMessageCarriesTwelveChannelsAheadOfTheBrightness()
    {
        // Bytes 2 to 4 carry twelve two-bit channels, with the first channel in the top bits. Byte
        // 2, 0b11_10_01_00, gives 3, 2, 1, 0; byte 3 gives four 0s; byte 4 gives four 1s. Byte 0
        // (0) is six switches, byte 1 (1) is run mode, and byte 5 is brightness 50.
        Assert.True(J1939SwitchMessageDecoders.DecodeSwitchStatusMessage([0x00, 0x01, 0b11_10_01_00, 0x00, 0b01_01_01_01, 50, 0xFF, 0xFF], out var status));

        Assert.Equal((DeviceType.SixSwitches, DeviceMode.RunMode, 50), (status.Type, status.Mode, status.Brightness));
        Assert.Equal([3, 2, 1, 0, 0, 0, 0, 0, 1, 1, 1, 1], status.ChannelStatus.Select(c => (int)c));
    }

    [Fact]
    public void AReadWhereNoModuleAnswersEndsInTimeout()
    {
        using var services = Rig.Services(Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0));

        // No module is on the bus, so nothing answers at 0x42 and the read must end in Timeout.
        var result = Rig.Service(services).ReadConfiguration(new CANNodeModel { ClaimedAddress = 0x42, Protocol = Protocol.J1939 });

        Assert.Equal(CanResultCode.Timeout, result.Result);
    }
}

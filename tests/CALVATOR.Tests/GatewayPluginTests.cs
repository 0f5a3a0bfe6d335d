/*
 * Tests the Kvaser and PEAK gateway plug-ins end to end over the in-memory virtual CAN bus, where
 * channel n of either vendor is the same virtual channel. This lets a gateway of one vendor act as
 * the other node for a gateway of the other. Each test closes every gateway it opened in finally,
 * because the bus keeps its port list in static state that later tests share.
 */
using System.Diagnostics;
using CALVATOR.CommonContracts;
using CALVATOR.Plugin;

namespace CALVATOR.Tests;

public class GatewayPluginTests
{
    [Fact]
    public void TheConnectionDialogListsBothVendorsWithTheirChannels()
    {
        // The configuration names only a PEAK gateway, yet both vendors must be listed. PEAK
        // channel numbers are the PcanChannel handle values 0x51 and 0x52, while Kvaser is
        // expected to report indexes 0 and 1.
        var snapshot = new AvailableGatewayInfoSnapshot(Rig.Gateways(Rig.Config(GatewayType.Peak, Rig.PeakChannel0)));

        var gateways = snapshot.GetAvailableGateways()!;

        Assert.Equal([GatewayType.Kvaser, GatewayType.Peak], gateways.Select(g => g.Type).OrderBy(t => t));
        Assert.Equal([0, 1], gateways.Single(g => g.Type == GatewayType.Kvaser).Channels.Select(c => c.Num));
        Assert.Equal([0x51, 0x52], gateways.Single(g => g.Type == GatewayType.Peak).Channels.Select(c => c.Num));
        Assert.All(gateways.SelectMany(g => g.Channels), c => Assert.False(string.IsNullOrEmpty(c.Name)));
    }

    [Theory]
    [InlineData(GatewayType.Kvaser, Rig.KvaserChannel0, GatewayType.Peak, Rig.PeakChannel0)]
    [InlineData(GatewayType.Peak, Rig.PeakChannel0, GatewayType.Kvaser, Rig.KvaserChannel0)]
    public void AFrameReachesAGatewayOfTheOtherPluginOnTheSameChannel(GatewayType senderType, uint senderChannel, GatewayType receiverType, uint receiverChannel)
    {
        var sender = Rig.Open(senderType, senderChannel);
        var receiver = Rig.Open(receiverType, receiverChannel);
        // A gateway on the next channel index shows that delivery is per channel, because it must
        // time out. The sender must also time out, since the bus never hands a frame back to the
        // port that wrote it.
        var otherChannel = Rig.Open(receiverType, receiverChannel + 1);
        try
        {
            // 0x18EF80F8 is an extended J1939 id: priority 6, PGN 0xEF00 to address 0x80 from
            // 0xF8. The length 3 means only three data bytes travel.
            Assert.Equal(CanResultCode.Ok, sender.SendMessage(0x18EF80F8, [1, 2, 3], 3, true));

            var (code, id, data) = receiver.ReceiveMessage(500);
            Assert.Equal((CanResultCode.Ok, 0x18EF80F8u), (code, id));
            Assert.Equal([1, 2, 3], data);
            Assert.Equal(CanResultCode.Timeout, otherChannel.ReceiveMessage(100).error);
            Assert.Equal(CanResultCode.Timeout, sender.ReceiveMessage(100).error);
        }
        finally
        {
            sender.Close();
            receiver.Close();
            otherChannel.Close();
        }
    }

    [Fact]
    public void AKvaserGatewayIsMadeAndOpensAt83KAnd62K()
    {
        // Each rate goes through the whole path from configuration to gateway, and each gateway is
        // closed before the next one opens the same channel.
        foreach (var rate in new[] { BaudRate.Baud83K, BaudRate.Baud62K })
        {
            var config = Rig.Config(GatewayType.Kvaser, Rig.KvaserChannel0);
            config.Current.BaudRate = rate;
            var gateway = Rig.Gateways(config).CreateConfiguredGateway()!;
            Assert.Equal(CanResultCode.Ok, gateway.Initialise());
            gateway.Close();
        }
    }

    [Theory]
    [InlineData(GatewayType.Kvaser, Rig.KvaserChannel0)]
    [InlineData(GatewayType.Peak, Rig.PeakChannel0)]
    public void AFilterSkipsFilteredFramesReturnsTheOkOneAndStopsAtNack(GatewayType type, uint channel)
    {
        var other = Rig.Open(type == GatewayType.Peak ? GatewayType.Kvaser : GatewayType.Peak, type == GatewayType.Peak ? Rig.KvaserChannel0 : Rig.PeakChannel0);
        var gateway = Rig.Open(type, channel);
        // Data byte 1 is accepted, 2 ends the read with Nack, and any other value is Filtered and
        // skipped.
        CanResultCode Filter(CanMessage m) => m.Data[0] switch { 1 => CanResultCode.Ok, 2 => CanResultCode.Nack, _ => CanResultCode.Filtered };
        try
        {
            other.SendMessage(0x100, [0], 1, false);
            other.SendMessage(0x101, [1], 1, false);
            // The frame carrying 0 is filtered out, so this read must return 0x101, the second
            // frame sent.
            var read = gateway.ReceiveMessage(Filter, 1000);
            Assert.Equal((CanResultCode.Ok, 0x101), (read.Code, read.Msg!.ID));

            other.SendMessage(0x102, [2], 1, false);
            var watch = Stopwatch.StartNew();
            Assert.Equal(CanResultCode.Nack, gateway.ReceiveMessage(Filter, 3000).Code);
            // Nack must end the read at once instead of waiting out the 3000 ms timeout; the
            // one-second bound checks this.
            Assert.True(watch.ElapsedMilliseconds < 1000);

            // Nothing is left queued after the Nack frame, so one more read times out.
            Assert.Equal(CanResultCode.Timeout, gateway.ReceiveMessage(Filter, 200).Code);
        }
        finally
        {
            other.Close();
            gateway.Close();
        }
    }

    [Fact]
    public void TwoPeakGatewaysOnOneChannelShareOneWorkerAndEachReceivesWhatAnotherNodeSends()
    {
        var node = Rig.Open(GatewayType.Kvaser, Rig.KvaserChannel0);
        var app = Rig.Gateways(Rig.Config(GatewayType.Peak, Rig.PeakChannel0));
        var first = app.CreateConfiguredGateway();
        var second = app.CreateConfiguredGateway();
        first.Initialise();
        second.Initialise();
        try
        {
            node.SendMessage(0x705, [0x05], 1, false);
            var (code, id, _) = first.ReceiveMessage(500);
            Assert.Equal((CanResultCode.Ok, 0x705u), (code, id));
            // Each gateway gets its own copy of the node's frame, because the PEAK worker enqueues
            // every frame it receives into each registered queue.
            Assert.Equal(0x705u, second.ReceiveMessage(500).id);

            first.SendMessage(0x181, [0x01], 1, false);
            Assert.Equal(0x181u, node.ReceiveMessage(500).id);
            // The frame from first leaves through the port that both gateways share. The bus does
            // not return a frame to its writer, so second receives nothing.
            Assert.NotEqual(CanResultCode.Ok, second.ReceiveMessage(200).error);
        }
        finally
        {
            node.Close();
            first.Close();
            second.Close();
        }
    }
}

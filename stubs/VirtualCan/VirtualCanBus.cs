// Stand-in: an in-memory virtual CAN bus. There is no CAN hardware here; the stand-ins of the
// Kvaser and PEAK libraries (stubs/canlibCLSNET, stubs/Peak.Can.Basic) and the stand-in switch
// module all talk over this bus. The n-th channel of either library is the same virtual channel.
using System.Collections.Concurrent;

namespace VirtualCan;

/// <summary>One CAN frame on the virtual bus.</summary>
public record VirtualCanFrame(uint Id, byte[] Data, bool Extended, long TimeStamp);

/// <summary>A handle open on one virtual channel: it receives every frame that another handle on that channel writes.</summary>
public sealed class VirtualCanPort : IDisposable
{
    private readonly BlockingCollection<VirtualCanFrame> _received = new();

    internal VirtualCanPort(int channel) => Channel = channel;

    public int Channel { get; }

    /// <summary>Writes a frame to every other port open on this channel.</summary>
    public void Write(uint id, byte[] data, int dlc, bool extended) => VirtualCanBus.Deliver(this, id, data.Take(dlc).ToArray(), extended);

    /// <summary>Waits up to <paramref name="timeoutMs"/> for the next frame.</summary>
    public bool TryRead(out VirtualCanFrame frame, int timeoutMs) => _received.TryTake(out frame!, Math.Max(0, timeoutMs));

    /// <summary>Drops the frames received and not read yet.</summary>
    public void Clear()
    {
        while (_received.TryTake(out _)) { }
    }

    internal void Receive(VirtualCanFrame frame) => _received.Add(frame);

    public void Dispose() => VirtualCanBus.Close(this);
}

public static class VirtualCanBus
{
    /// <summary>How many virtual channels each interface stand-in reports.</summary>
    public const int ChannelCount = 2;

    private static readonly List<VirtualCanPort> _ports = [];
    private static readonly long _start = Environment.TickCount64;

    public static VirtualCanPort Open(int channel)
    {
        if (channel < 0 || channel >= ChannelCount)
            throw new ArgumentOutOfRangeException(nameof(channel), channel, "No such virtual CAN channel");
        var port = new VirtualCanPort(channel);
        lock (_ports)
            _ports.Add(port);
        return port;
    }

    internal static void Close(VirtualCanPort port)
    {
        lock (_ports)
            _ports.Remove(port);
    }

    internal static void Deliver(VirtualCanPort from, uint id, byte[] data, bool extended)
    {
        lock (_ports)
        {
            var frame = new VirtualCanFrame(id, data, extended, Environment.TickCount64 - _start);
            foreach (var port in _ports)
            {
                if (port != from && port.Channel == from.Channel)
                    port.Receive(frame);
            }
        }
    }
}

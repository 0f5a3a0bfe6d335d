// Stand-in for PEAK PCAN-Basic for .NET (Peak.Can.Basic), which no registry serves here. It has only the
// types and members that the PEAK plug-in calls, and carries frames over the in-memory virtual CAN bus
// (stubs/VirtualCan): Usb01 is virtual channel 0, Usb02 channel 1. On a machine with PEAK hardware,
// PEAK's own Peak.Can.Basic.dll takes its place.
using System.Collections.Concurrent;
using VirtualCan;

namespace Peak.Can.Basic;

public enum PcanChannel : uint
{
    Usb01 = 0x51,
    Usb02 = 0x52,
}

public enum Bitrate
{
    Pcan1000,
    Pcan500,
    Pcan250,
    Pcan125,
    Pcan100,
    Pcan83,
    Pcan50,
}

[Flags]
public enum PcanStatus : uint
{
    OK = 0,
    BusLight = 0x04,
    BusHeavy = 0x08,
    BusOff = 0x10,
    IllegalHandle = 0x1400,
    BusPassive = 0x40000,
}

public enum MessageType
{
    Standard,
    Extended,
}

public enum FilteringState
{
    /// <summary>No filter: every frame reaches the queue.</summary>
    Disabled,
}

public class PcanMessage
{
    public uint ID { get; set; }
    public byte DLC { get; set; }
    public byte[] Data { get; set; } = new byte[8];
    public MessageType MsgType { get; set; }
}

public class PcanChannelInformation
{
    public PcanChannel ChannelHandle { get; set; }
    public string? DeviceName { get; set; }
    public int ControllerNumber { get; set; }
}

public class MessageAvailableEventArgs(int queueIndex) : EventArgs
{
    public int QueueIndex { get; } = queueIndex;
}

public static class Api
{
    internal static int ToVirtualChannel(PcanChannel channel) => (int)channel - (int)PcanChannel.Usb01;

    public static PcanStatus GetAttachedChannels(out PcanChannelInformation[] channels)
    {
        channels = Enum.GetValues<PcanChannel>()
            .Select(c => new PcanChannelInformation { ChannelHandle = c, DeviceName = $"Virtual PCAN-USB {c}", ControllerNumber = 0 })
            .ToArray();
        return PcanStatus.OK;
    }

    public static PcanStatus GetStatus(PcanChannel channel) => Enum.IsDefined(channel) ? PcanStatus.OK : PcanStatus.IllegalHandle;

    /// <summary>Frames are written to the virtual bus at once, so a reset has no pending transmit frames to discard.</summary>
    public static PcanStatus Reset(PcanChannel channel) => GetStatus(channel);
}

/// <summary>
/// Reads one channel in the background into receive queues. A queue takes frames from the moment
/// its filtering state is set; clearing a queue empties it and takes it off the bus until then.
/// </summary>
public class Worker(PcanChannel channel, Bitrate bitrate, bool listenOnly)
{
    private readonly ConcurrentDictionary<int, ConcurrentQueue<(PcanMessage Msg, ulong Time)>> _queues = new();
    private VirtualCanPort? _port;
    private CancellationTokenSource? _cts;
    private Task? _reader;

    public event EventHandler<MessageAvailableEventArgs>? MessageAvailable;

    public void Start(bool clearQueues, bool resetChannel, bool traceEnabled)
    {
        if (_port is not null)
            return;
        _port = VirtualCanBus.Open(Api.ToVirtualChannel(channel));
        _cts = new CancellationTokenSource();
        _reader = Task.Run(() => Read(_port, _cts.Token));
    }

    public void Stop(bool clearQueues, bool resetChannel, bool traceEnabled)
    {
        _cts?.Cancel();
        _reader?.Wait();
        _port?.Dispose();
        _port = null;
    }

    private void Read(VirtualCanPort port, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (!port.TryRead(out var frame, 50))
                continue;
            var msg = new PcanMessage
            {
                ID = frame.Id,
                DLC = (byte)frame.Data.Length,
                Data = frame.Data,
                MsgType = frame.Extended ? MessageType.Extended : MessageType.Standard
            };
            foreach (var (index, queue) in _queues)
            {
                queue.Enqueue((msg, (ulong)frame.TimeStamp * 1000));
                MessageAvailable?.Invoke(this, new MessageAvailableEventArgs(index));
            }
        }
    }

    public void ClearReceiveQueue(int queueIndex) => _queues.TryRemove(queueIndex, out _);

    public void SetFilteringState(int queueIndex, FilteringState state, bool resetQueue)
    {
        var queue = _queues.GetOrAdd(queueIndex, _ => new());
        if (resetQueue)
            queue.Clear();
    }

    public bool Dequeue(int queueIndex, out PcanMessage message, out ulong timestamp)
    {
        message = null!;
        timestamp = 0;
        if (!_queues.TryGetValue(queueIndex, out var queue) || !queue.TryDequeue(out var entry))
            return false;
        (message, timestamp) = entry;
        return true;
    }

    public bool Transmit(PcanMessage message, out PcanStatus status)
    {
        status = PcanStatus.OK;
        if (_port is null || listenOnly)
        {
            status = PcanStatus.IllegalHandle;
            return false;
        }
        _port.Write(message.ID, message.Data, message.DLC, message.MsgType == MessageType.Extended);
        return true;
    }
}

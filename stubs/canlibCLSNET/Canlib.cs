// Stand-in for Kvaser CANlib for .NET (canlibCLSNET), which no registry serves here. It has only the
// members that the Kvaser plug-in calls, and carries frames over the in-memory virtual CAN bus
// (stubs/VirtualCan). On a machine with Kvaser hardware, Kvaser's own canlibCLSNET.dll takes its place.
using VirtualCan;

namespace canlibCLSNET;

/// <summary>
/// Serves the CANlib calls from a table of integer handles, each opening a virtual-bus port on
/// canBusOn and closing it on canBusOff; unlike Kvaser's CANlib, library initialization, open flags
/// and bit timing have no effect here.
/// </summary>
public static class Canlib
{
    public enum canStatus
    {
        canOK = 0,
        canERR_PARAM = -1,
        canERR_NOMSG = -2,
        canERR_NOTFOUND = -3,
        canERR_INVHANDLE = -10,
    }

    public const int canCHANNELDATA_CHANNEL_NAME = 13;
    public const int canOPEN_ACCEPT_VIRTUAL = 0x0020;
    public const int canIOCTL_FLUSH_TX_BUFFER = 11;
    public const int canMSG_STD = 0x0002;
    public const int canMSG_EXT = 0x0004;
    public const int canMSG_ERROR_FRAME = 0x0020;
    public const long canSTAT_ERROR_PASSIVE = 0x0001;
    public const long canSTAT_BUS_OFF = 0x0002;

    private class Handle(int channel)
    {
        public int Channel { get; } = channel;
        public VirtualCanPort? Port { get; set; }
    }

    private static readonly Dictionary<int, Handle> _handles = [];
    private static int _nextHandle;

    public static void canInitializeLibrary()
    {
    }

    public static canStatus canGetNumberOfChannels(out int channelCount)
    {
        channelCount = VirtualCanBus.ChannelCount;
        return canStatus.canOK;
    }

    /// <summary>
    /// Only the channel name item is served here, and any other item gives canERR_PARAM, where
    /// Kvaser's CANlib answers many more items.
    /// </summary>
    public static canStatus canGetChannelData(int channel, int item, out object? buffer)
    {
        buffer = null;
        if (channel < 0 || channel >= VirtualCanBus.ChannelCount || item != canCHANNELDATA_CHANNEL_NAME)
            return canStatus.canERR_PARAM;
        buffer = $"Virtual Kvaser channel {channel}";
        return canStatus.canOK;
    }

    public static int canOpenChannel(int channel, int flags)
    {
        if (channel < 0 || channel >= VirtualCanBus.ChannelCount)
            return (int)canStatus.canERR_NOTFOUND;
        lock (_handles)
        {
            _handles[_nextHandle] = new Handle(channel);
            return _nextHandle++;
        }
    }

    public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp, int syncmode)
        => Find(handle) is null ? canStatus.canERR_INVHANDLE : canStatus.canOK;

    public static canStatus canBusOn(int handle)
    {
        var h = Find(handle);
        if (h is null)
            return canStatus.canERR_INVHANDLE;
        h.Port ??= VirtualCanBus.Open(h.Channel);
        return canStatus.canOK;
    }

    public static canStatus canBusOff(int handle)
    {
        var h = Find(handle);
        if (h is null)
            return canStatus.canERR_INVHANDLE;
        h.Port?.Dispose();
        h.Port = null;
        return canStatus.canOK;
    }

    public static canStatus canClose(int handle)
    {
        canBusOff(handle);
        lock (_handles)
            return _handles.Remove(handle) ? canStatus.canOK : canStatus.canERR_INVHANDLE;
    }

    /// <summary>
    /// The flags are always 0, so error-passive or bus-off is never reported, where Kvaser's CANlib
    /// reports the controller's bus state.
    /// </summary>
    public static canStatus canReadStatus(int handle, out long flags)
    {
        flags = 0;
        return Find(handle) is null ? canStatus.canERR_INVHANDLE : canStatus.canOK;
    }

    /// <summary>Frames are written to the virtual bus at once, so a flush has nothing left to discard.</summary>
    public static canStatus canIoCtl(int handle, int func, ref object? buffer)
        => Find(handle) is null ? canStatus.canERR_INVHANDLE : canStatus.canOK;

    public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
    {
        id = dlc = flag = 0;
        time = 0;
        var port = Find(handle)?.Port;
        if (port is null)
            return canStatus.canERR_INVHANDLE;
        if (!port.TryRead(out var frame, (int)timeout))
            return canStatus.canERR_NOMSG;
        id = (int)frame.Id;
        dlc = frame.Data.Length;
        frame.Data.CopyTo(msg, 0);
        flag = frame.Extended ? canMSG_EXT : canMSG_STD;
        time = frame.TimeStamp;
        return canStatus.canOK;
    }

    public static canStatus canWriteWait(int handle, int id, byte[] msg, int dlc, int flag, long timeout)
    {
        var port = Find(handle)?.Port;
        if (port is null)
            return canStatus.canERR_INVHANDLE;
        port.Write((uint)id, msg, dlc, (flag & canMSG_EXT) != 0);
        return canStatus.canOK;
    }

    private static Handle? Find(int handle)
    {
        lock (_handles)
            return _handles.GetValueOrDefault(handle);
    }
}

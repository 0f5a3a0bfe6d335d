/*
 * Wraps the Kvaser CANlib driver behind the program's CAN gateway contracts. A baud-rate enum is
 * mapped to CANlib bit-rate values, and three classes run the same channel scan: they start the
 * library and list each channel whose name query succeeds. KVASERGateway holds one driver handle:
 * Initialise must run before status reads, sends, receives or flushes, and Close takes the bus off
 * and closes that handle. The plugin class supplies a factory that builds gateways from a channel
 * number and baud rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALVATOR.CommonContracts;

using canlibCLSNET;

namespace CALVATOR.KvaserGateway
{
    public static class BaudRateExtensions
    {
        // Kvaser CANlib's predefined bit rates (canBITRATE_1M = -1 ... canBITRATE_83K = -8)
        public static int ToKvaserValue(this BaudRate rate) => rate switch
        {
            BaudRate.Baud50K => -7,
            BaudRate.Baud62K => -6,
            BaudRate.Baud83K => -8,
            BaudRate.Baud100K => -5,
            BaudRate.Baud250K => -3,
            BaudRate.Baud125K => -4,
            BaudRate.Baud500K => -2,
            BaudRate.Baud1M => -1,
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, "Unsupported baud rate")
        };
    }

    public class KvaserChannelFinder : IChannelFinder
    {
        public IReadOnlyList<CanChannelInfo> FindChannels()
        {
            // The library is initialised on every call, before any channel query.
            Canlib.canInitializeLibrary();

            var channels = new List<CanChannelInfo>();

            // If the channel count cannot be read, an empty list is returned rather than an
            // exception.
            if (Canlib.canGetNumberOfChannels(out int numChannels) == Canlib.canStatus.canOK)
            {
                for (int ch = 0; ch < numChannels; ch++)
                {
                    // Channels whose name query fails are skipped, so indexes can have gaps: with
                    // three channels and channel 1 failing, the list holds 0 and 2.
                    if (Canlib.canGetChannelData(ch, Canlib.canCHANNELDATA_CHANNEL_NAME, out var descr) == Canlib.canStatus.canOK)
                    {
                        string name = $"Kvaser channel {ch}";
                        // Falls back to "Kvaser channel N" unless the driver returns a non-blank
                        // string.
                        if (descr is string s && !string.IsNullOrWhiteSpace(s))
                            name = s;

                        channels.Add(new CanChannelInfo(
                            i: ch,
                            name: name,
                            c: 0
                        ));
                    }
                }
            }

            return channels;
        }
    }

    public class KVASERGateway : ICanGateway
    {
        private readonly int _channel;
        private readonly int _baudRate;
        /// <summary>
        /// Set only by Initialise; every other member uses it and assumes the channel is open.
        /// </summary>
        private int canHandle;
        public event Action<bool>? OnBusChange;
        /// <summary>
        /// Both accessors throw; receive filtering goes through the filter argument of
        /// ReceiveMessage instead.
        /// </summary>
        public Func<uint, bool> Filter { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public KVASERGateway(int channel, BaudRate baudRate)
        {
            _channel = channel;
            _baudRate = baudRate.ToKvaserValue();
        }

        bool busActive = false;

        /// <summary>
        /// The setter raises OnBusChange on every assignment, even an unchanged value, so each
        /// received frame notifies subscribers again.
        /// </summary>
        public bool BusActive { get => busActive; private set { busActive = value; OnBusChange?.Invoke(value); } }

        public CanBusState BusState()
        {
            long status;
            Canlib.canReadStatus(canHandle, out status);
            // Only the bus-off flag maps to BusOff; any other status, error passive included, is
            // reported as BusOn.
            if ((status & Canlib.canSTAT_BUS_OFF) != 0)
                return CanBusState.BusOff;
            else
                return CanBusState.BusOn;
        }

        public void Close()
        {
            long status;
            // Status is read before going bus off so the error-passive check below sees the state
            // the bus was in while active.
            Canlib.canReadStatus(canHandle, out status);
            Canlib.canBusOff(canHandle);
            if ((status & Canlib.canSTAT_ERROR_PASSIVE) != 0)
            {
                object ioCtlArg = null;
                Canlib.canIoCtl(canHandle, Canlib.canIOCTL_FLUSH_TX_BUFFER, ref ioCtlArg);
            }
            Canlib.canClose(canHandle);
        }

        public CanResultCode Initialise()
        {
            Canlib.canInitializeLibrary();

            // canOPEN_ACCEPT_VIRTUAL lets virtual channels be opened as well as hardware ones;
            // only the bus-on result below is checked.
            canHandle = Canlib.canOpenChannel(_channel, Canlib.canOPEN_ACCEPT_VIRTUAL);
            Canlib.canSetBusParams(canHandle, _baudRate, 0, 0, 0, 0, 0);

            if (Canlib.canBusOn(canHandle) != Canlib.canStatus.canOK)
                return CanResultCode.InitialisationFailed;

            return CanResultCode.Ok;
        }

        public (CanResultCode error, uint id, byte[] buffer) ReceiveMessage(int timeoutMs)
        {
            byte[] data = new byte[8];
            // Frames are read into an 8-byte buffer and trimmed to dlc, so dlc 3 returns the first
            // three bytes; on failure the buffer is null and canERR_NOMSG maps to Timeout.
            var status = Canlib.canReadWait(canHandle, out int id, data, out int dlc, out int flags, out long timestamp, timeoutMs);
            if (status == Canlib.canStatus.canOK)
                return (CanResultCode.Ok, (uint)id, data.Take(dlc).ToArray());
            else
                return (status == Canlib.canStatus.canERR_NOMSG ? CanResultCode.Timeout : CanResultCode.ReadFailed, (uint)id, null);
        }

        public CanReadResult ReceiveMessage(Func<CanMessage, CanResultCode> filter, int timeoutMs)
        {
            // Subtracting TickCount values stays correct across the int wraparound.
            int start = Environment.TickCount;

            byte[] data = new byte[8];
            while (Environment.TickCount - start < timeoutMs)
            {
                var status = Canlib.canReadWait(
                    canHandle,
                    out int id,
                    data,
                    out int dlc,
                    out int flags,
                    out long timestamp,
                    100);

                if (status == Canlib.canStatus.canOK)
                {
                    // An error frame marks the bus inactive and ends the read at once.
                    if ((flags & Canlib.canMSG_ERROR_FRAME) != 0)
                    {
                        BusActive = false;
                        return CanReadResult.Error(CanResultCode.ErrorFrame);
                    }

                    // A zero-length frame gets null Data, not an empty array.
                    byte[]? frameData = dlc > 0 ? data.Take(dlc).ToArray() : null;
                    var message = new CanMessage
                    {
                        Data = frameData,
                        ID = id,
                        TimeStamp = timestamp
                    };
                    // Any valid frame marks the bus active, whether or not the filter accepts it.
                    BusActive = true;

                    if (filter == null)
                        return CanReadResult.Success(message);

                    var filterResult = filter(message);

                    if (filterResult == CanResultCode.Ok)
                        return CanReadResult.Success(message);

                    // A filter result other than Ok or Nack drops the frame and keeps waiting
                    // within the same overall timeout.
                    if (filterResult == CanResultCode.Nack)
                        return CanReadResult.Error(filterResult);
                }
                else if (status != Canlib.canStatus.canERR_NOMSG)
                {
                    return CanReadResult.ReadFailed();
                }
            }

            return CanReadResult.Timeout();
        }

        public CanResultCode SendMessage(uint id, byte[] data, int dlc, bool extended)
        {
            // Waits up to 50 ms for the write; extended selects canMSG_EXT, otherwise flags are 0
            // and data and dlc go to the driver unchanged.
            if (Canlib.canWriteWait(canHandle, (int)id, data, dlc, extended ? Canlib.canMSG_EXT : 0, 50) != Canlib.canStatus.canOK)
                return CanResultCode.WriteFailed;

            return CanResultCode.Ok;
        }

        /// <summary>
        /// Uses no handle from this gateway, so it can run before Initialise.
        /// </summary>
        public IReadOnlyList<CanChannelInfo> FindChannels()
        {
            Canlib.canInitializeLibrary();

            var channels = new List<CanChannelInfo>();

            if (Canlib.canGetNumberOfChannels(out int numChannels) == Canlib.canStatus.canOK)
            {
                for (int ch = 0; ch < numChannels; ch++)
                {
                    if (Canlib.canGetChannelData(ch, Canlib.canCHANNELDATA_CHANNEL_NAME, out var descr) == Canlib.canStatus.canOK)
                    {
                        string name = $"Kvaser channel {ch}";
                        if (descr is string s && !string.IsNullOrWhiteSpace(s))
                            name = s;

                        channels.Add(new CanChannelInfo(
                            i: ch,
                            name: name,
                            c: 0
                        ));
                    }
                }
            }

            return channels;
        }

        public void FlushTx()
        {
            // Discards frames still queued for transmission; needs the handle opened by
            // Initialise.
            object ioCtlArg = new int();
            Canlib.canIoCtl(
                    canHandle,
                    Canlib.canIOCTL_FLUSH_TX_BUFFER,
                    ref ioCtlArg);
        }
    }
    public class KvaserGatewayPlug : IGatewayPlugin
    {
        public CanGatewayFactory GetFactory()
        {
            // The channel value is cast to int before it reaches the gateway constructor.
            return (channel, baud) => new KVASERGateway((int)channel, baud);
        }

        public IReadOnlyList<CanChannelInfo> FindChannels()
        {
            // Runs the same scan as KvaserChannelFinder, with the same skipping and naming rules.
            Canlib.canInitializeLibrary();

            var channels = new List<CanChannelInfo>();

            if (Canlib.canGetNumberOfChannels(out int numChannels) == Canlib.canStatus.canOK)
            {
                for (int ch = 0; ch < numChannels; ch++)
                {
                    if (Canlib.canGetChannelData(ch, Canlib.canCHANNELDATA_CHANNEL_NAME, out var descr) == Canlib.canStatus.canOK)
                    {
                        string name = $"Kvaser channel {ch}";
                        if (descr is string s && !string.IsNullOrWhiteSpace(s))
                            name = s;

                        channels.Add(new CanChannelInfo(
                            i: ch,
                            name: name,
                            c: 0
                        ));
                    }
                }
            }
            return channels;
        }
    }
}

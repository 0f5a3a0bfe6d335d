/*
 * Exposes PCAN hardware through the ICanGateway contract so that several gateways can share one
 * channel. Every gateway from the plugin's factory uses one ChannelWorkerManager, which starts a
 * Worker for a channel on first use and gives each gateway its own receive queue index. Initialise
 * must run before sending or receiving: it claims a queue and subscribes to MessageAvailable,
 * whose handler fills a blocking collection that ReceiveMessage drains with a timeout. Close frees
 * the queue, and freeing a channel's last queue stops its worker.
 */
using Peak.Can.Basic;
using CALVATOR.CommonContracts;
using BasicCanMessage = CALVATOR.CommonContracts.CanMessage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace CALVATOR.PeakPlugin
{
    /// <summary>
    /// Tracks which receive queue indices on one channel are taken; indices run from 0 to maxQueues
    /// minus 1, three by default.
    /// </summary>
    public class ChannelQueues
    {
        readonly int _maxQueues;
        readonly HashSet<int> _usedQueues;
        public ChannelQueues(int maxQueues = 3)
        {
            _maxQueues = maxQueues;
            _usedQueues = new HashSet<int>();
        }

        /// <summary>
        /// Returns the lowest free index, so with 0 and 2 taken the next call gets 1; once all are
        /// taken it throws, which Initialise turns into InitialisationFailed.
        /// </summary>
        public int AllocateQueue()
        {
            for (int q = 0; q < _maxQueues; q++)
            {
                if (!_usedQueues.Contains(q))
                {
                    _usedQueues.Add(q);
                    return q;
                }
            }
            throw new InvalidOperationException("No available queues.");
        }

        public void FreeQueue(int queue) => _usedQueues.Remove(queue);
        public bool IsEmpty => _usedQueues.Count == 0;
    }

    public class ChannelWorkerManager
    {
        /// <summary>
        /// One entry per channel, holding its shared worker and the queue indices handed out on it.
        /// </summary>
        readonly ConcurrentDictionary<PcanChannel, ChannelEntry> _channels = new();

        /// <summary>
        /// The bitrate is only used when the channel has no entry yet; later callers get the
        /// existing worker whatever rate they pass.
        /// </summary>
        public (Worker Worker, int Queue) OpenChannel(PcanChannel channel, Bitrate rate)
        {
            var entry = _channels.GetOrAdd(channel, ch =>
            {
                var w = new Worker(ch, rate, false);
                w.Start(false, false, false);
                return new ChannelEntry(w);
            });

            int queue = entry.Queues.AllocateQueue();
            return (entry.Worker, queue);
        }

        /// <summary>
        /// Unknown channels are ignored; freeing the last index in use removes the entry and stops
        /// its worker, so the next OpenChannel starts a new one.
        /// </summary>
        public void CloseQueue(PcanChannel channel, int queue)
        {
            if (_channels.TryGetValue(channel, out var entry))
            {
                entry.Queues.FreeQueue(queue);
                if (entry.Queues.IsEmpty && _channels.TryRemove(channel, out var removed))
                {
                    removed.Worker.Stop(false, false, false);
                }
            }
        }

        class ChannelEntry
        {
            public readonly Worker Worker;
            public ChannelQueues Queues;
            public ChannelEntry(Worker worker)
            {
                Worker = worker;
                Queues = new ChannelQueues();
            }
        }
    }

    public class PeakGateway : ICanGateway
    {
        readonly PcanChannel _channel;
        readonly Bitrate _baudrate;
        readonly ChannelWorkerManager _workers;

        int _queue;
        Worker? _worker;
        readonly BlockingCollection<ReceivedPcan> _messageQueue;

        public PeakGateway(uint channel, BaudRate baudRate, ChannelWorkerManager channelWorker)
        {
            _channel = (PcanChannel)channel;
            _baudrate = baudRate.ToPeakValue();
            _workers = channelWorker;
            _messageQueue = new BlockingCollection<ReceivedPcan>();
        }

        public event Action<bool>? OnBusChange;
        public Func<uint, bool> Filter { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public void FlushTx()
        {
            Api.Reset(_channel);
        }

        /// <summary>
        /// Ordered from most to least severe so BusState reports the worst flag set, e.g. a status
        /// with both BusPassive and BusLight bits yields PassiveError.
        /// </summary>
        static readonly (PcanStatus Mask, CanBusState State)[] _busStatePriority =
        {
            (PcanStatus.BusOff, CanBusState.BusOff),
            (PcanStatus.BusPassive, CanBusState.PassiveError),
            (PcanStatus.BusHeavy, CanBusState.BusHeavy),
            (PcanStatus.BusLight, CanBusState.BusWarning)
        };

        public CanBusState BusState()
        {
            var status = Api.GetStatus(_channel);
            foreach (var (mask, state) in _busStatePriority)
            {
                if ((status & mask) != 0)
                    return state;
            }
            return CanBusState.BusOn;
        }

        /// <summary>
        /// A channel in the heavy-error state is reset before the gateway unsubscribes and gives up
        /// its queue.
        /// </summary>
        public void Close()
        {
            if (BusState() == CanBusState.BusHeavy)
            {
                Api.Reset(_channel);
            }
            if (_worker != null)
                _worker.MessageAvailable -= OnMessageAvailable;
            _workers.CloseQueue(_channel, _queue);
        }

        /// <summary>
        /// Fires for every queue on the shared worker, so events for other indices are ignored and
        /// at most one frame per event moves into this gateway's collection.
        /// </summary>
        void OnMessageAvailable(object? sender, MessageAvailableEventArgs e)
        {
            if (_worker != null && e.QueueIndex == _queue && _worker.Dequeue(_queue, out var msg, out var ts))
            {
                _messageQueue.Add((msg, ts));
            }
        }

        /// <summary>
        /// Any failure, such as every queue index on the channel being taken, is reported as
        /// InitialisationFailed instead of thrown.
        /// </summary>
        public CanResultCode Initialise()
        {
            try
            {
                var (w, q) = _workers.OpenChannel(_channel, _baudrate);
                _queue = q;
                _worker = w;
                // Frames already waiting on this queue index are dropped before the handler is
                // attached.
                _worker.ClearReceiveQueue(q);
                _worker.MessageAvailable += OnMessageAvailable;
                _worker.SetFilteringState(q, FilteringState.Disabled, false);
                return CanResultCode.Ok;
            }
            catch (Exception)
            {
                return CanResultCode.InitialisationFailed;
            }
        }

        public (CanResultCode, uint, byte[]) ReceiveMessage(int timeout)
        {
            var result = ReceiveMessage(filter: null, timeout);
            if(result.Code == CanResultCode.Ok && result is not null)
                return (result.Code, (uint)result.Msg.ID, result.Msg.Data);
            return (result.Code, 0, null);
        }

        /// <summary>
        /// Ok accepts a frame, Nack ends the wait with that error, and any other filter code
        /// discards the frame and keeps waiting. A timeout of zero or less returns Timeout without
        /// looking at the collection.
        /// </summary>
        public CanReadResult ReceiveMessage(Func<CanMessage, CanResultCode>? filter, int timeoutMs)
        {
            if (_worker is null)
                return CanReadResult.Error(CanResultCode.NoGateway);

            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // Each wait uses only the time left, e.g. a 100 ms timeout with 30 ms gone waits
                // at most 70 ms.
                int remaining = timeoutMs - (int)sw.ElapsedMilliseconds;
                if (_messageQueue.TryTake(out var pcanMsg, remaining))
                {
                    // Only the first DLC bytes of the PCAN data buffer are copied into the
                    // message.
                    byte[] data = new byte[pcanMsg.Message.DLC];
                    Array.Copy((byte[])pcanMsg.Message.Data, data, pcanMsg.Message.DLC);
                    var msg = new BasicCanMessage
                    {
                        Data = data,
                        ID = (int)pcanMsg.Message.ID,
                        TimeStamp = (long)pcanMsg.Timestamp
                    };

                    if (filter is null)
                        return CanReadResult.Success(msg);

                    CanResultCode code = filter(msg);
                    if (code == CanResultCode.Ok)
                        return CanReadResult.Success(msg);
                    if (code == CanResultCode.Nack)
                        return CanReadResult.Error(code); 
                }
            }

            return CanReadResult.Error(CanResultCode.Timeout);
        }

        /// <summary>
        /// The PCAN status from Transmit is discarded; only its success flag decides between Ok and
        /// WriteFailed.
        /// </summary>
        public CanResultCode SendMessage(uint id, byte[] data, int dlc, bool extended)
        {
            if (_worker == null)
                return CanResultCode.NoGateway;
            var msg = new PcanMessage
            {
                ID = id,
                DLC = (byte)dlc,
                Data = data,
                MsgType = extended ? MessageType.Extended : MessageType.Standard
            };
            PcanStatus status;
            return _worker.Transmit(msg, out status) ? CanResultCode.Ok : CanResultCode.WriteFailed;
        }
    }

    /// <summary>
    /// The implicit conversions let the event handler add a plain (message, timestamp) tuple to the
    /// collection.
    /// </summary>
    internal record struct ReceivedPcan(PcanMessage Message, ulong Timestamp)
    {
        public static implicit operator (PcanMessage, ulong)(ReceivedPcan value)
        {
            return (value.Message, value.Timestamp);
        }

        public static implicit operator ReceivedPcan((PcanMessage, ulong) value)
        {
            return new ReceivedPcan(value.Item1, value.Item2);
        }
    }

    public class PeakGatewayPlugin : IGatewayPlugin
    {
        /// <summary>
        /// Shared by every gateway the factory creates, so gateways on the same channel share one
        /// worker and its queue indices.
        /// </summary>
        private readonly ChannelWorkerManager _channelWorkerManager = new();
        
        public IReadOnlyList<CanChannelInfo> FindChannels()
        {
            var channels = new List<CanChannelInfo>();
        
            Api.GetAttachedChannels(out PcanChannelInformation[] info);

            foreach (var channel in info)
            {
                string deviceName = channel.DeviceName ?? string.Empty;
        
                channels.Add(new CanChannelInfo(
                    (int)channel.ChannelHandle,
                    deviceName,
                    channel.ControllerNumber));
            }
            return channels;
        }

        public CanGatewayFactory GetFactory()
        {
            return (channel, baudrate)
                => new PeakGateway(channel, baudrate, _channelWorkerManager);
        }
    }    
}

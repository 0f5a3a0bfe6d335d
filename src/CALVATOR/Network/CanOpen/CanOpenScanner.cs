/*
 * Watches a CAN gateway for CANopen nodes. Start launches two loops on one token. The listen loop
 * accepts heartbeat and status frames, records each node ID with the time it was last seen, and
 * raises OnDeviceDetected for IDs not yet recorded. The vanish loop raises OnDeviceRemoved for IDs
 * unseen for more than two seconds and forgets them, so a node that speaks again later is detected
 * again. Both loops share the found-node dictionary and end on cancellation, and the listen loop
 * closes the gateway on its way out.
 */
using CALVATOR.CommonContracts;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CALVATOR.Network.CanOpen
{
    public class CanOpenTracker
    {
        public CanOpenTracker( byte nodeID, DateTime lastSeen)
        {
            NodeID = nodeID;
            LastSeen = lastSeen;

        }
        public byte NodeID { get; set; }
        public DateTime LastSeen { get; set; }
    }


    public class CanOpenScanner
    {
        /// <summary>
        /// Seconds without a heartbeat or status frame before a node is reported as removed.
        /// </summary>
        private const int CAN_DEVICE_LOST_CHECK = 2;
        private readonly ICanGateway _gateway;
        private bool _running;
        /// <summary>
        /// Maps each node ID to the last UTC time a frame came from it. The listen loop writes it
        /// while the vanish loop prunes it at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<byte,DateTime> _foundDevices;
        private readonly TimeSpan _timeout;
        
        private Task? _listenLoop;
        private Task? _clearLoop;
        public CanOpenScanner(ICanGateway gateway)
        {
            _gateway= gateway;
            _foundDevices =new ConcurrentDictionary<byte, DateTime>();
            _timeout =  TimeSpan.FromSeconds(CAN_DEVICE_LOST_CHECK);
        }

        public event Action<byte,int> OnDeviceDetected;
        public event Action<byte > OnDeviceRemoved;
        

        public void Start(CancellationToken token)
        {
            // Loops are launched only when not already running. A repeated Start keeps the
            // existing loops and only clears the recorded nodes, so each live node is reported as
            // detected again on its next frame.
            if (!_running)
            {
                _listenLoop=Task.Run(() => ListenForNodes(token),token);
                _clearLoop = Task.Run(() => CheckVanished(token), token);
            }
            _running = true;
            _foundDevices.Clear();
        }
        public void Wait()
        {
            _listenLoop?.Wait();
            _clearLoop?.Wait();
        }

      

        private void CheckVanished(CancellationToken token)
        {
           
        
            while (!token.IsCancellationRequested)
            {
                

                // Iterate over a snapshot of current entries
                foreach (var device in _foundDevices)
                {
                    // Check for potentially removed devices
                    if (DateTime.UtcNow - device.Value > _timeout)
                    {
                        OnDeviceRemoved?.Invoke(device.Key);
                        _foundDevices.TryRemove(device);
                        foreach (var item in _foundDevices)
                        {
                            Debug.Write(item.Key + " ");
                        }
                    }    
                }
                // Checks about every 10 ms until cancellation.
                Thread.Sleep(10);
            }
        }
        private void ListenForNodes(CancellationToken token)
        {

            // The gateway is initialised on the listen task, and a two-byte frame is sent on
            // COB-ID 0 before listening begins.
            _gateway.Initialise();
            _gateway.SendMessage(0x00, [0x81, 0x00], 2, false);
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Each wait lasts up to 100 ms. Results other than Ok, such as a timeout, just
                    // go round the loop again.
                    var canReadResult = _gateway.ReceiveMessage(NodeMessageFilter, 100);
                    

                    if (canReadResult.Code == CanResultCode.Ok && canReadResult.Msg != null)
                    {
                        (_, int id) = CanOpenMessageHelpers.DecodeCOBID(canReadResult.Msg.ID);

                        // The low seven bits give the node ID, so 0x70A gives 10. An ID of 0 is
                        // ignored.
                        if (id != 0x00)
                        {
                            // The serial passed here is always 0.
                            if (!_foundDevices.ContainsKey(Convert.ToByte(id)))
                                OnDeviceDetected?.Invoke((byte)id,0);

                            // Each accepted frame refreshes the time so the vanish loop keeps the
                            // node.
                            _foundDevices[Convert.ToByte(id)] = DateTime.UtcNow;
                        }
                    }

                    Thread.Sleep(10);
                }
            }
            catch (OverflowException)
            {

            }
            finally
            {
                // The gateway is closed however the loop ends, including an OverflowException that
                // breaks out of it.
                _gateway.Close();
            }


            // Marks the scanner stopped so a later Start launches fresh loops.
            Stop();
        }

        private void Stop()
        {
            _running = false;
            _foundDevices.Clear();
        }

        internal static CanResultCode NodeMessageFilter(CanMessage msg)
        {
            // Accepts heartbeat (0x700..0x77F) and status (0x180..0x1FF) COB-IDs from any node.
            // The payload is checked only for being non-null.
            if (msg == null || msg.Data == null)
                return CanResultCode.Filtered;

            // Accept CANopen heartbeat and status messages, reject everything else
            return (CanOpenMessageHelpers.IsHeartbeatMessage(msg.ID) || CanOpenMessageHelpers.IsStatusMessage(msg.ID))
                ? CanResultCode.Ok
                : CanResultCode.Filtered;
        }

    }
}

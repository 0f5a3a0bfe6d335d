/*
 * Runs a CANopen network session. Connect creates the configured gateway, attaches a scanner whose
 * detect and remove events become queued device-update commands, and starts a background task
 * running ProcessDeviceUpdates next to the scanner's loops, all on one cancellation token.
 * Disconnect cancels that token and blocks until the scanner and worker tasks end.
 * OnNewDeviceDetected opens a separate gateway connection for each node so the resolver can
 * identify the device before DeviceDiscovered is raised.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Models;
using CALVATOR.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;


namespace CALVATOR.Network.CanOpen
{
    internal class CanOpenNetwork : NetworkBase<int>
    {
        CanOpenScanner _nodeScanner;
        readonly INetworkConfigProvider configProvider;
        readonly IGatewayFactoryProvider gatewayFactory;
        private readonly CanOpenDeviceTypeResolver _deviceResolver;
        private CancellationTokenSource? _cts;
        private Task? _worker;
        ICanGateway? _gateway;

        public CanOpenNetwork(INetworkConfigProvider configProvider, IGatewayFactoryProvider gatewayFactory, CanOpenDeviceTypeResolver resolver )
        {
            this.configProvider = configProvider;
            this.gatewayFactory = gatewayFactory;
            this._deviceResolver = resolver;
            
        }
       /// <summary>
       /// A session counts as connected while a token source exists. Disconnect clears it only
       /// after the background tasks have finished, so IsConnected stays true while they wind down.
       /// </summary>
       public override bool IsConnected => _cts != null;
       public override void Connect()
       {
            // Start your background worker here
            _cts = new CancellationTokenSource();

            // Commands left over from an earlier session are dropped before the new scanner can
            // queue more.
            _requestQueue.Clear();
            _gateway = gatewayFactory.CreateConfiguredGateway() ?? throw new InvalidOperationException("Configured gateway could not be created.");
            _nodeScanner = new CanOpenScanner(_gateway);
            _nodeScanner.OnDeviceDetected += _nodeScanner_OnDeviceDetected;
            _nodeScanner.OnDeviceRemoved += _nodeScanner_OnDeviceRemoved;
           
            _worker = Task.Run(() => ProcessDeviceUpdates(_cts.Token));
            // Start runs the scanner's listen loop and vanish-check loop on the thread pool and
            // returns at once.
            _nodeScanner.Start(_cts.Token);

        }
        public override void Disconnect()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }

            // These waits block the caller until the scanner's loops and the worker notice the
            // cancellation; the scanner closes its gateway as its listen loop ends.
            _nodeScanner?.Wait();
            _worker?.Wait();
            _cts = null;
        }

        public override void Discover()
        {
            // Start on a running scanner forgets the nodes found, so each is found and read again
            if (_cts != null)
            {
                // When not connected, Discover does nothing.
                _nodeScanner.Start(_cts.Token);
            }
        }

        public override async Task<ObservableCollection<CANNodeModel>> EnumerateDevicesAsync()
        {
            return await Task.Run(() => EnumerateDevices());
        }

        public override ObservableCollection<CANNodeModel> EnumerateDevices()
        {
            // Returns an empty collection, so the async variant also yields no nodes.
            return [];
        }

        /// <summary>
        /// Scanner events run on the scanner's own tasks and are only turned into queued commands
        /// here.
        /// </summary>
        private void _nodeScanner_OnDeviceDetected(byte nodeId, int serial) => QueueDeviceUpdate(new DeviceUpdateCommand<int>(nodeId, DeviceUpdateCommands.AddDevice, serial));

        private void _nodeScanner_OnDeviceRemoved(byte nodeId) => QueueDeviceUpdate(new DeviceUpdateCommand<int>(nodeId, DeviceUpdateCommands.RemoveDevice));

        /// <summary>
        /// Both addresses start as the node ID the scanner saw. The resolver may fill in more of
        /// the node.
        /// </summary>
        public override void OnNewDeviceDetected(byte nodeID, int serial)
        {
            CANNodeModel node = new CANNodeModel
            {
                ClaimedAddress = nodeID,
                ProgrammedAddress = nodeID,
                Protocol = Protocol.CanOpen,
            };

            // The type query uses a fresh gateway connection, separate from the one the scanner
            // reads. It is initialised here and closed after the query.
            ICanGateway? connection = gatewayFactory.CreateConfiguredGateway()  ?? throw new InvalidOperationException("Configured gateway could not be created.");
           
            if(connection!=null)
            {
                connection.Initialise();
                
                // DeviceDiscovered is raised only when the resolver could determine the type;
                // otherwise the node is dropped.
                if (_deviceResolver.TryDetermineType(connection, configProvider.Current, node))
                {
                    DeviceDiscovered?.Invoke(node);
                }
                connection.Close();

            }
            
        }
    }
}

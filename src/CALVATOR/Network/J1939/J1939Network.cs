/*
 * Runs a J1939 network session over a CAN gateway. Connect starts a cancellable worker for queued
 * device updates, builds a fresh gateway and claim manager, routes the manager's events into that
 * queue and starts it; Disconnect cancels and waits for both. For each newly detected device, a
 * separate gateway connection queries the device in turn for programmed address, software
 * identification, type and serial number, then raises DeviceDiscovered with the filled model. The
 * Read helpers all request the proprietary PGN with a control byte and decode fixed bytes of the
 * reply.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Converters;
using CALVATOR.Devices;
using CALVATOR.Models;
using CALVATOR.Plugin;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static CALVATOR.Network.J1939.J1939MessageHelper;

namespace CALVATOR.Network.J1939
{
    public class J1939Network : NetworkBase<J1939Name>
    {
        public J1939ClaimManager ClaimManager { get; set; }
        private readonly IGatewayFactoryProvider _gatewayFactory;
        private readonly INetworkConfigProvider _configProvider;
        private readonly J1939DeviceTypeResolver _deviceResolver;

   
        /// <summary>
        /// Connected means a cancellation source exists. Connect sets it, and Disconnect clears it
        /// only after the claim manager and worker have finished.
        /// </summary>
        public override bool IsConnected => _cts != null;
       

        private CancellationTokenSource? _cts;
        private Task? _worker;
        private ICanGateway _gateway;


        public J1939Network(INetworkConfigProvider config, IGatewayFactoryProvider gatewayFactory, J1939DeviceTypeResolver deviceResolver)
        {
            _gatewayFactory = gatewayFactory;
            _configProvider = config;
            _deviceResolver = deviceResolver;
            // The constructor throws when no gateway can be built, so an instance always starts
            // with one; Connect replaces it with a new gateway.
            _gateway = _gatewayFactory.CreateConfiguredGateway()
                       ?? throw new InvalidOperationException("Configured gateway could not be created.");
            _gateway.OnBusChange += OnBusActive;

        }

        private void OnBusActive(bool state)
        {
        }

        /// <summary>
        /// Adds handlers to the current ClaimManager. Reclaims are queued as removals, and a
        /// claimed address is written into the current config and announced. Each call adds another
        /// set of handlers, which is why it runs once per newly created ClaimManager.
        /// </summary>
        private void WireClaimEvents()
        {
            if (ClaimManager == null)
                return;

            ClaimManager.OnDeviceDetected += (a, n) => QueueDeviceUpdate(new(a, DeviceUpdateCommands.AddDevice, n));
            ClaimManager.OnDeviceRemoved += (a, _) => QueueDeviceUpdate(new(a, DeviceUpdateCommands.RemoveDevice));
            ClaimManager.OnDeviceReclaim += (a, _) => QueueDeviceUpdate(new(a, DeviceUpdateCommands.RemoveDevice));
            ClaimManager.OnAddressClaimed += a => { _configProvider.Current.Address = a; _configProvider.ToolAddressUpdated(); };
        }



        /// <summary>
        /// Each query step runs only if the previous one succeeded. DeviceDiscovered fires only
        /// once the programmed address, software identification and serial number have all been
        /// read. The type lookup result is not checked, so the model is raised whether or not a
        /// type was resolved. The connection is created here and closed at the end.
        /// </summary>
        public override void OnNewDeviceDetected(byte address, J1939Name name)
        {



            var connection = _gatewayFactory.CreateConfiguredGateway()
                            ?? throw new InvalidOperationException("Configured gateway could not be created.");

            connection.Initialise();

            var model = new CANNodeModel
            {
                ClaimedAddress = address,
                Name = name,
                Protocol = Protocol.J1939
            };


            // Blocking 200 ms pauses here and before later requests hold the calling thread.
            Task.Delay(200).Wait();
            var (ok, addr) = ReadProgrammedAddress(connection, address);
            if (ok)
            {
                model.ProgrammedAddress = addr;
                Task.Delay(200).Wait();
                var (err, data) = J1939Protocol.RequestPGNAndReadBAMTPResponse(
                       connection: connection,
                       sourceAddress: _configProvider.Current.Address,
                       destinationAddress: address,
                       requestedPGN: SOFTWARE_IDENTIFICATION_NUMBER_PGN,
                       timeoutMs: 500);


                if (err == CanResultCode.Ok && data != null)
                {
                    // The whole reassembled payload is decoded as UTF-8 and stored as the software
                    // version, which the type resolver then checks.
                    var swNumber = Encoding.UTF8.GetString(data, 0, data.Length);
                    model.SW_Version = swNumber;
                    _deviceResolver.TryDetermineType(connection, _configProvider.Current, model);


                    var (success, serialNumber) = ReadSerialNumber(connection, address);

                    if (success)
                    {
                        model.SerialNumber = serialNumber;
                        DeviceDiscovered?.Invoke(model);

                        Task.Delay(200).Wait();

                        // Look if we can retreive serializable system description
                        var (resultCode, replyData) = J1939Protocol.RequestPGNAndReadBAMTPResponse(
                             connection: connection,
                             sourceAddress: _configProvider.Current.Address,
                             destinationAddress: address,
                             requestedPGN: 0xFDC5,
                             timeoutMs: 500);

                        if (resultCode == CanResultCode.Ok && replyData != null)
                        {
                            var jsonString = Encoding.UTF8.GetString(replyData, 0, replyData.Length);
                        }

                    }


                }


            }

            connection.Close();

        }

        /// <summary>
        /// The queue is cleared first, so updates left from an earlier session are dropped. The
        /// token and queue worker exist before the claim manager starts reporting devices.
        /// </summary>
        public override void Connect()
        {
            _cts = new CancellationTokenSource();
            _requestQueue.Clear();

            _worker = Task.Run(() => ProcessDeviceUpdates(_cts.Token));
          
            _gateway = _gatewayFactory.CreateConfiguredGateway()
                      ?? throw new InvalidOperationException("Configured gateway could not be created.");
            _gateway.OnBusChange += OnBusActive;


            ClaimManager = new J1939ClaimManager(_gateway, _configProvider.Current.Address);

            WireClaimEvents();

            
            ClaimManager.Start(_cts.Token);
        }

        public override async Task<ObservableCollection<CANNodeModel>> EnumerateDevicesAsync()
        {
            return await Task.Run(() => EnumerateDevices());
        }
        /// <summary>
        /// Broadcasts a request from source address 249 for the proprietary PGN with the
        /// serial-number control byte. It then polls up to 100 times with a 10 ms timeout, printing
        /// each result code to the console. Finally it reads the baud rate and software
        /// identification of address 129, closes the connection and returns an empty collection.
        /// </summary>
        public override ObservableCollection<CANNodeModel> EnumerateDevices()
        {
            var connection = _gatewayFactory.CreateConfiguredGateway()
                            ?? throw new InvalidOperationException("Configured gateway could not be created.");

            connection.Initialise();

            // Request PGN 0xEA00 has PF 0xEA, below 0xF0, so the destination goes into PS. With
            // priority 6 this gives 0x18000000 | 0xEA0000 | 0xFF00 | 0xF9 = 0x18EAFFF9.
            var canID = MakeCanID(6, GET_PGN_ID, CAN_BROADCAST_ADDRESS, 249);
            var data = J1939MessageHelper.MakeGetPGNMessage(PROPRIETARY_PGN, J1939VmSwitchControlBytes.SERIAL_NUMBER);
            connection.SendMessage(canID, data, data.Length, extended: true);

            // To find the addresses of the connected devices we can simply read out all RX 
            // messages since they do not need us do request a page to find there address
            for (int i = 0; i < 100; i++)
            {
                (var resultCode, var rxId, var rxData) = connection.ReceiveMessage(10);

                System.Console.WriteLine(resultCode.ToString());

            }


            var (success, baudrate) = ReadBaudRate(connection, 129);


            var x = J1939Protocol.RequestPGNAndReadBAMTPResponse(
                       connection: connection,
                       sourceAddress: _configProvider.Current.Address,
                       destinationAddress: 129,
                       requestedPGN: SOFTWARE_IDENTIFICATION_NUMBER_PGN,
                       timeoutMs: 400);




            connection.Close();
            return [];
        }

        /// <summary>
        /// Returns the raw speed code from reply byte 1, not a bit rate. It returns (false, 0) on
        /// any error or null reply.
        /// </summary>
        public (bool, int) ReadBaudRate(ICanGateway connection, byte targetAddress)
        {
            // ——— Read PGN 61184 ———
            var (err, resp) = J1939Protocol.ReadPGN(
                     connection: connection,
                     sourceAddress: _configProvider.Current.Address,
                     targetAddress: targetAddress,
                     requestedPGN: PROPRIETARY_PGN,
                     controlByte: J1939VmSwitchControlBytes.SET_BAUD_RATE,
                     timeoutMs: 400);

            if (err == CanResultCode.Ok && resp != null)
            {
                byte speed = resp[1];
                return (true, speed);
            }
            return (false, 0);
        }

        public (bool, int) ReadSerialNumber(ICanGateway connection, byte targetAddress)
        {
            var (err, resp) = J1939Protocol.ReadPGN(
                connection: connection,
                sourceAddress: _configProvider.Current.Address,
                targetAddress: targetAddress,
                requestedPGN: PROPRIETARY_PGN,
                controlByte: J1939VmSwitchControlBytes.SERIAL_NUMBER,
                timeoutMs: 400);

            // ——— Read Serial Number (manu. code 238)———
            if (err == CanResultCode.Ok && resp != null)
            {
                // Little-endian 16-bit value from bytes 1 and 2: bytes 0x34 and 0x12 give 0x1234 =
                // 4660.
                int sn = resp[1] | (resp[2] << 8);
                return (true, sn);
            }
            return (false, 0);
        }

        public (bool, byte) ReadProgrammedAddress(ICanGateway connection, byte targetAddress)
        {
            var (err, resp) = J1939Protocol.ReadPGN(
                       connection: connection,
                       sourceAddress: _configProvider.Current.Address,
                       targetAddress: targetAddress,
                       requestedPGN: PROPRIETARY_PGN,
                       controlByte: J1939VmSwitchControlBytes.PROGRAMMED_ADDRESS,
                       timeoutMs: 400);

            if (err == CanResultCode.Ok && resp != null)
            {
                // Byte 1 of the reply holds the programmed address.
                return (true, resp[1]);
            }
            return (false, 0);
        }

        /// <summary>
        /// Cancels first so the claim manager and worker can stop, then waits for both. Only then
        /// does it clear the source, so IsConnected stays true until shutdown is done.
        /// </summary>
        public override void Disconnect()
        {
            _cts?.Cancel();
            ClaimManager?.Wait();
            _worker?.Wait();
            _cts = null;
        }

        public override void Discover()
        {
            // Does nothing when no ClaimManager is set, as before the first Connect.
            ClaimManager?.SendCommand("scan");
        }
   
     


    }
}

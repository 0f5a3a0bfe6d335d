/*
 * Reads and writes the configuration of a J1939 switch-pack module over a CAN gateway that is
 * opened and closed on each call. A read chains SwitchDeviceBuilderJ1939 queries and builds a
 * result model. A write puts the device into config mode, sends a proprietary PGN write only for
 * each property marked as changed, collects failed writes in Problems and then returns the device
 * to run mode. EnterMode updates the model's VmMode from a status read, and WriteConfiguration
 * uses that value to decide whether to write. The async and non-generic interface members run the
 * same blocking methods.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Devices.DeviceUtilities;
using CALVATOR.Extensions;
using CALVATOR.Models;
using CALVATOR.Network.J1939;
using CALVATOR.Plugin;
using static CALVATOR.Network.J1939.J1939VmSwitchControlBytes;

namespace CALVATOR.Helpers
{
    /// <summary>
    /// The router matches this name to Protocol.J1939 when picking a service.
    /// </summary>
    [Protocol("J1939")]
    public class VmSwitchJ1939 : IDeviceService<SwitchPackConfigModel>, IJ1939Protocol
    {
        private readonly IGatewayFactoryProvider _gatewayFactory;
        private readonly INetworkConfigProvider _networkConfigProvider;
        private readonly ILogger<VmSwitchJ1939> _logger;

        /// <summary>
        /// WriteConfiguration adds entries here and nothing in this class clears them, so they
        /// build up across writes on the same instance.
        /// </summary>
        public List<string> Problems { get; set; } = new();

        public VmSwitchJ1939(IGatewayFactoryProvider gatewayFactory, INetworkConfigProvider networkConfigProvider, ILogger<VmSwitchJ1939> logger)
        {
            _gatewayFactory = gatewayFactory;
            _networkConfigProvider = networkConfigProvider;
            _logger = logger;
        }

        // ReadConfiguration
        public ConfigDataReadRequestResult<SwitchPackConfigModel> ReadConfiguration(CANNodeModel model)
        {
            var canGateway = _gatewayFactory.CreateConfiguredGateway();
            if (canGateway is null)
            {
                // When no gateway can be created, the result is returned at once and the bus is
                // never touched.
                return new ConfigDataReadRequestResult<SwitchPackConfigModel>(CanResultCode.NoGateway);
            }

            canGateway.Initialise();

            // The reads run in the chained order against the node's claimed address. Build then
            // puts together the result from whatever the chain collected.
            var request = new SwitchDeviceBuilderJ1939(canGateway, model.ClaimedAddress, _networkConfigProvider);
            var result = request.ReadSetPGN()
                .ReadSwitchModuleStatus()
                .ReadPhysicalSwitchTypes()
                .ReadProgrammedAddress()
                .ReadSerialNumber()
                .ReadBaudRate()
                .ReadDefaultLEDBrightness()
                .ReadDefaultLEDFuncBrightness()
                .ReadSwitchBacklightLEDStatus()
                .ReadSwitchAutoSleep()
                .ReadSwitchOrientation()
                .Build();

            canGateway.Close();

            return result;
        }

        // Write
        static private J1939WriteRequest CreateBuilder<T>(byte controlByte, T value, Func<(byte, T), byte[]> encoder)
        {
            return new J1939WriteRequest()
            {
                Pgn = J1939MessageHelper.PROPRIETARY_PGN,
                EncoderFunction = J1939Protocol.Bind((controlByte, value), encoder),
                ControlByte = controlByte
            };
        }

        public ConfigurationCodes WriteConfiguration(CANNodeModel node, SwitchPackConfigModel deviceModel)
        {
            var result = ConfigurationCodes.Failed;

            // A gateway that cannot be created raises InvalidOperationException to the caller.
            ICanGateway? canGateway = _gatewayFactory.CreateConfiguredGateway() ?? throw new InvalidOperationException("Configured gateway could not be created.");
            if (canGateway is null)
            {
                return ConfigurationCodes.Failed;
            }

            canGateway.Initialise();

            // Enter config mode to write everything
            EnterMode(DeviceMode.ConfigMode, node, deviceModel, canGateway);

            // EnterMode updates VmMode only after it has confirmed the mode with a status read. If
            // the mode change or the read failed, VmMode is not config mode and no writes are
            // sent.
            if (deviceModel.VmMode == DeviceMode.ConfigMode)
            {
                List<J1939WriteRequest> requests = [];

                BuildWriteList(deviceModel, requests);

                foreach (var request in requests)
                {
                    if (request.EncoderFunction is not null)
                    {
                        // Waits 200 ms before each write. Each write goes from the configured
                        // source address to the node's claimed address and waits for an
                        // acknowledgement.
                        Task.Delay(200).Wait();
                        request.ResultCode = J1939Protocol.WritePGNReadAck<(byte, int)>(canGateway, _networkConfigProvider.Current.Address, node.ClaimedAddress, request.Pgn, request.EncoderFunction);
                        if (request.ResultCode != CanResultCode.Ok)
                        {
                            // A failed write is logged and the loop goes on, so one failure does
                            // not stop the remaining writes.
                            Problems.Add(request.ErrorReport());
                        }
                    }
                }

                // A request only counts when its code is Ok. An empty request list, meaning
                // nothing changed, still counts as success.
                bool allWritesSucceeded = !requests.Any(a => a.ResultCode != CanResultCode.Ok);

                if (allWritesSucceeded)
                {
                    result = ConfigurationCodes.Success;
                }

                // Change back to run mode after writes (needed for AutoSleep to function)
                EnterMode(DeviceMode.RunMode, node, deviceModel, canGateway);
            }
            else
            {
                // The result stays Failed, and the device is not sent back to run mode on this
                // path.
                _logger.LogError("Error, unable to enter config mode when writing.");
            }

            canGateway.Close();
            return result;
        }

        /// <summary>
        /// Returns early when the model already reports the target mode, unless forced is set.
        /// ChangeMode is tried up to 3 times, 100 ms apart. If it fails, the method logs and
        /// returns with VmMode unchanged.
        /// </summary>
        private void EnterMode(DeviceMode targetMode, CANNodeModel node, SwitchPackConfigModel deviceModel, ICanGateway connection, bool forced = false)
        {
            _logger.LogInformation($"Changing mode from {deviceModel.VmMode} to {targetMode}");

            if (deviceModel.VmMode == targetMode && !forced)
                return;

            var result = RetryHelper.TryUntilSuccess<CanResultCode?>(
                action: () => J1939Writers.ChangeMode(connection, _networkConfigProvider.Current.Address, node.ClaimedAddress, targetMode),
                successCondition: r => r == CanResultCode.Ok,
                maxAttempts: 3,
                delay: TimeSpan.FromMilliseconds(100)
            );

            if (result != CanResultCode.Ok)
            {
                _logger.LogError($"Failed to enter {targetMode} mode, error = {result}");
                return;
            }

            _logger.LogDebug("Successfully switched to CONFIG mode.");

            int pgnToUse = deviceModel.VmStatusQueryMsgPGN;
            // The status query uses the PGN from before the user edited it. The new status-query
            // PGN only reaches the device through the SET_PGN write in BuildWriteList.
            if (deviceModel.IsPropertyChanged(nameof(SwitchPackConfigModel.VmStatusQueryMsgPGN)))
            {
                pgnToUse = deviceModel.VmStatusQueryMsgPGNPrevious;
            }

            var status = J1939SwitchReaders.ReadSwitchModuleStatus(connection, pgnToUse, _networkConfigProvider.Current.Address, node.ClaimedAddress);
            // A missing or failed status read leaves VmMode as it was, which WriteConfiguration
            // reads as failing to enter config mode.
            if (status is not null && status.IsSuccess)
            {
                deviceModel.VmMode = status.Value.Mode;
            }
        }

        /// <summary>
        /// Adds one request for each changed setting, and requests are sent in this order. A
        /// switch-level request is added when any switch changed that property, and it encodes the
        /// whole Switches collection. The backlight write covers a change on either LED channel.
        /// The two SET_PGN requests are told apart by their sub-control byte.
        /// </summary>
        private static void BuildWriteList(SwitchPackConfigModel deviceModel, List<J1939WriteRequest> builders)
        {
            builders.AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmAutoSleepEnabled)),
                    CreateBuilder(VM_AUTO_SLEEP_OPTION_BYTE, deviceModel.VmAutoSleepEnabled , tuple => J1939SwitchEncoders.EncodeSingleByteMessage(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmDefaultIntensityBacklight)),
                    CreateBuilder(DEFAULT_INTENSITY_ALL_CHANNELS, (byte)deviceModel.VmDefaultIntensityBacklight, tuple => J1939SwitchEncoders.EncodeSingleByteMessage(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmDefaultIntensityFunctionInd)),
                    CreateBuilder(DEFAULT_FUNC_INTENSITY_ALL_CHANNELS, (byte)deviceModel.VmDefaultIntensityFunctionInd, tuple => J1939SwitchEncoders.EncodeSingleByteMessage(tuple)))
                .AppendIf(deviceModel.Switches.AnyNamedChanged(nameof(SwitchConfigModel.Type)),
                    CreateBuilder(PHYSICAL_SWITCH_TYPES, deviceModel.Switches, tuple => J1939SwitchEncoders.SwitchTypes(tuple)))
                .AppendIf(deviceModel.Switches.AnyNamedChanged(nameof(SwitchConfigModel.BackLightLEDChannel1)) 
                || deviceModel.Switches.AnyNamedChanged(nameof(SwitchConfigModel.BackLightLEDChannel2)),
                    CreateBuilder(BACKLIGHT_STATUS, deviceModel.Switches, tuple => J1939SwitchEncoders.EncodeSwitchBacklightStatus(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmBaudRate)),
                    CreateBuilder(SET_BAUD_RATE, (byte)deviceModel.VmBaudRate, tuple => J1939SwitchEncoders.EncodeSingleByteMessage(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmProgrammedAddress)),
                    CreateBuilder(PROGRAMMED_ADDRESS, (byte)deviceModel.VmProgrammedAddress, tuple => J1939SwitchEncoders.EncodeSingleByteMessage(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof (deviceModel.VmOrientation)),
                    CreateBuilder(VM_ORIENTATION_OPTION, (byte)deviceModel.VmOrientation, tuple => J1939SwitchEncoders.EncodeOrientationMessage(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmPeriodicMsgPGN)),
                    CreateBuilder(SET_PGN, ((byte)SetPGNSubControl.SwitchStatusPGN, deviceModel.VmPeriodicMsgPGN), tuple => J1939SwitchEncoders.EncodeSetNewPGN(tuple)))
                .AppendIf(deviceModel.IsPropertyChanged(nameof(deviceModel.VmStatusQueryMsgPGN)),
                    CreateBuilder(SET_PGN, ((byte)SetPGNSubControl.QueryResponsePGN, deviceModel.VmStatusQueryMsgPGN), tuple => J1939SwitchEncoders.EncodeSetNewPGN(tuple)));
        }

        // Async, just consume the blocking sync methods
        public async Task<ConfigDataReadRequestResult<SwitchPackConfigModel>> ReadConfigurationAsync(CANNodeModel node)
        {
            return await Task.Run(() => ReadConfiguration(node));
        }

        public async Task<ConfigurationCodes> WriteConfigurationAsync(CANNodeModel node, SwitchPackConfigModel deviceModel)
        {
            return await Task.Run(() => WriteConfiguration(node, deviceModel));
        }

        /// <summary>
        /// The non-generic interface members pass through to the typed methods. A deviceModel that
        /// is not a SwitchPackConfigModel throws InvalidCastException.
        /// </summary>
        object IDeviceService.ReadConfiguration(CANNodeModel node) => ReadConfiguration(node);
        /// <summary>
        /// Reading t.Result in the continuation raises the read's exception again, wrapped in an
        /// AggregateException, if the read faulted.
        /// </summary>
        Task<object> IDeviceService.ReadConfigurationAsync(CANNodeModel node) => ReadConfigurationAsync(node).ContinueWith(t => (object)t.Result);

        ConfigurationCodes IDeviceService.WriteConfiguration(CANNodeModel node, object deviceModel) => WriteConfiguration(node, (SwitchPackConfigModel)deviceModel);

        public Task<ConfigurationCodes> WriteConfigurationAsync(CANNodeModel node, object deviceModel)
        {
            return WriteConfigurationAsync(node, (SwitchPackConfigModel)deviceModel);
        }
    }
}

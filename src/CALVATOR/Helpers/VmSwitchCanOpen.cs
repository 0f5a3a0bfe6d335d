/*
 * Reads and writes a switch pack's configuration over CANopen, taking a gateway from the factory
 * for each call and closing it at the end. A read chains SwitchDeviceBuilderCanOpen steps into one
 * result. A write first moves the device to config mode through EnterMode, then sends one SDO for
 * each changed item that BuildWriteList queues, and finally asks for run mode again. EnterMode
 * keeps deviceModel.VmMode in step with the device, and WriteConfiguration uses that field to
 * decide whether to write. The async and object-typed members forward to these blocking methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Devices.DeviceUtilities;
using CALVATOR.Extensions;
using CALVATOR.Models;
using CALVATOR.Network.CanOpen;
using CALVATOR.Plugin;
using CALVATOR.Services;
using Microsoft.Extensions.Logging;
using static CALVATOR.Network.CanOpen.CanOpenMessageHelpers;

namespace CALVATOR.Helpers
{

    [Protocol("CanOpen")]
    public class VmSwitchCanOpen : IDeviceService<SwitchPackConfigModel>, IDeviceService
    {
        private readonly IGatewayFactoryProvider _gatewayFactory;
        private readonly INetworkConfigProvider _networkConfigProvider;
        private readonly ILogger<VmSwitchCanOpen> _logger;
        /// <summary>
        /// Holds one error report per failed SDO write. Entries are only ever added, so reports
        /// from earlier writes on the same instance stay in the list.
        /// </summary>
        public List<string> Problems { get; set; } = new();

        public VmSwitchCanOpen(IGatewayFactoryProvider gatewayFactory, INetworkConfigProvider networkConfigProvider, ILogger<VmSwitchCanOpen> logger)
        {
            _gatewayFactory = gatewayFactory;
            _networkConfigProvider = networkConfigProvider;
            _logger = logger;
        }

        /// <summary>
        /// Returns NoGateway without any bus traffic when the factory gives no gateway; otherwise
        /// the builder's result is returned after the gateway is closed.
        /// </summary>
        public ConfigDataReadRequestResult<SwitchPackConfigModel> ReadConfiguration(CANNodeModel model)
        {
            var canAdapter = _gatewayFactory.CreateConfiguredGateway();
            if (canAdapter == null)
                return new(CanResultCode.NoGateway);

            canAdapter.Initialise();

            var returnValue = new SwitchDeviceBuilderCanOpen(canAdapter, model.ClaimedAddress, _networkConfigProvider)
                    .ReadNodeID()
                    .ReadDeviceType()
                    .ReadModeType()
                    .ReadSerialNumber()
                    .ReadBaudRate()
                    .ReadPhysicalSwitchTypes()
                    .ReadBacklightLEDStatus()
                    .ReadFuncIndDefBright()
                    .ReadBackDefBright()
                    .ReadBacklightLEDStatus()
                    .ReadSwitchAutoSleep()
                    .Build();

            canAdapter.Close();

            return returnValue;
        }

        /// <summary>
        /// The payload is produced late. Index, sub-index and value are bound together with the
        /// encoder, and the write loop calls EncoderFunction with no arguments to get the bytes.
        /// </summary>
        private static CanOpenWriteRequest CreateBuilder<T>(ushort index, byte subIndex, T value, Func<(ushort index, byte subIndex, T value), byte[]> encoder) =>
            new()
            {
                Index = index,
                SubIndex = subIndex,
                EncoderFunction = CanOpenProtocol.Bind((index, subIndex, value), encoder)
            };

        /// <summary>
        /// Returns Success only when config mode was reached and every queued write returned Ok.
        /// With no changed items the list is empty and the run counts as Success. A factory that
        /// returns null throws InvalidOperationException instead of yielding Failed.
        /// </summary>
        public ConfigurationCodes WriteConfiguration(CANNodeModel node, SwitchPackConfigModel deviceModel)
        {
            var returnValue = ConfigurationCodes.Failed;
            var connection = _gatewayFactory.CreateConfiguredGateway()
                                  ?? throw new InvalidOperationException("Configured gateway could not be created.");

            if (connection == null)
                return ConfigurationCodes.Failed;

            connection.Initialise();

            // EnterMode changes deviceModel.VmMode only after the device reports the new mode, so
            // the check below shows whether config mode was actually reached. If the model already
            // says ConfigMode, no mode write is sent at all.
            EnterMode(DeviceMode.ConfigMode, node, deviceModel, connection);

            // Write attempt if we successfully entered config mode
            if (deviceModel.VmMode == DeviceMode.ConfigMode)
            {
                var builders = new List<CanOpenWriteRequest>();
                // Only changed items get a request, in the fixed order that BuildWriteList sets.
                BuildWriteList(deviceModel, builders);

                foreach (var builder in builders)
                {
                    if (builder.EncoderFunction != null)
                    {
                        // Blocks the thread for 200 ms before each write, so n queued writes add
                        // at least n × 200 ms; for example, 3 writes wait 600 ms in total.
                        Task.Delay(200).Wait(); // Delay between writes
                        // The code is stored on the request so that the check after the loop can
                        // scan every request, including the failed ones.
                        builder.ResultCode = CanOpenProtocol.WriteSDO(connection, node.ClaimedAddress, builder.Index, builder.SubIndex, builder.EncoderFunction());

                        if (builder.ResultCode != CanResultCode.Ok)
                        {
                            Problems.Add(builder.ErrorReport());
                        }
                    }
                }

                // Only consider it a success if we had a complete run with no failures
                if (!builders.Any(a => a.ResultCode != CanResultCode.Ok))
                {
                    // One failed write leaves returnValue at Failed, even though all later writes
                    // were still attempted.
                    returnValue = ConfigurationCodes.Success;
                }
                else
                {
                    foreach (var a in Problems)
                    {
                    }
                }

                // Always try to return to the operational mode
                EnterMode(DeviceMode.RunMode, node, deviceModel, connection);
            }
            else
            {
                // In this branch no writes are sent and no return to run mode is attempted.
                _logger.LogInformation("Error, unable to enter config mode when writing.");
            }

            connection.Close();
            return returnValue;
        }

        /// <summary>
        /// Writes the target mode byte to the config parameter object, then reads the mode back
        /// into deviceModel.VmMode. Setting forced sends the write even when the model already
        /// shows the target mode.
        /// </summary>
        private void EnterMode(DeviceMode targetMode, CANNodeModel node,  SwitchPackConfigModel deviceModel, ICanGateway connection, bool forced = false)
        {
            _logger.LogInformation($"Changing mode from {deviceModel.VmMode} to {targetMode}");

            // We don't need to change mode if we're in the right one
            if (deviceModel.VmMode == targetMode && !forced)
            {
                return;
            }

            // RetryHelper runs the mode write with maxAttempts 5 and a 100 ms delay, and only
            // CanResultCode.Ok counts as success.
            CanResultCode modeResult = RetryHelper.TryUntilSuccess(() =>
                CanOpenProtocol.WriteSDO(connection, node.ClaimedAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_MODE_TYPE, new byte[] { Convert.ToByte(targetMode) }),
                r => r == CanResultCode.Ok, maxAttempts: 5, delay: TimeSpan.FromMilliseconds(100)
            );

            if (modeResult != CanResultCode.Ok)
            {
                _logger.LogError($"Failed to enter {targetMode} mode, error = {modeResult}");
                // Returning here leaves deviceModel.VmMode unchanged, and that is how
                // WriteConfiguration learns the switch failed.
                return;
            }

            _logger.LogDebug($"Successfully switched to {targetMode} mode.");

            // Read back the mode to sync local model
            var currentMode = CanOpenSwitchReaders.ReadModeType(connection, node.ClaimedAddress);
            // If the read-back fails, the model keeps its old mode, so WriteConfiguration skips
            // the writes even though the mode write itself returned Ok.
            if (currentMode.IsSuccess)
            {
                deviceModel.VmMode = currentMode.Value;
            }
        }

        /// <summary>
        /// Appends one request per changed item in this order: node ID, mode, baud rate, function
        /// indicator brightness, backlight brightness, switch types, LED status, auto sleep; the
        /// list order is the write order. Switch types and LED status each encode the whole
        /// Switches collection, and a change on either backlight channel queues the single LED
        /// status write. Convert.ToByte throws OverflowException for brightness values outside 0 to
        /// 255 instead of wrapping them.
        /// </summary>
        private static void BuildWriteList(SwitchPackConfigModel deviceModel, List<CanOpenWriteRequest> builders)
        {
            builders
                                  .AppendIf(deviceModel.IsPropertyChanged("VmProgrammedAddress"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_NODE_ID, deviceModel.VmProgrammedAddress, tuple => CanOpenSwitchEncoders.EncodeByte(tuple)) })
                                  .AppendIf(deviceModel.IsPropertyChanged("VmMode"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_MODE_TYPE, (byte)deviceModel.VmMode, tuple => CanOpenSwitchEncoders.EncodeByte(tuple)) })
                                  .AppendIf(deviceModel.IsPropertyChanged("VmBaudRate"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_BAUD_RATE, deviceModel.VmBaudRate, tuple => CanOpenSwitchEncoders.EncodeByte(tuple)) })
                                  .AppendIf(deviceModel.IsPropertyChanged("VmDefaultIntensityFunctionInd"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_FUNC_IND_DEF_BRIGHT, Convert.ToByte(deviceModel.VmDefaultIntensityFunctionInd), tuple => CanOpenSwitchEncoders.EncodeByte(tuple)) })
                                  .AppendIf(deviceModel.IsPropertyChanged("VmDefaultIntensityBacklight"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_BACK_DEF_BRIGHT, Convert.ToByte(deviceModel.VmDefaultIntensityBacklight), tuple => CanOpenSwitchEncoders.EncodeByte(tuple)) })
                                  .AppendIf(deviceModel.Switches.AnyNamedChanged("Type"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_SWITCH_TYPE, deviceModel.Switches, tuple => CanOpenSwitchEncoders.EncodeSwitchTypes(tuple)) })
                                  .AppendIf(deviceModel.Switches.AnyNamedChanged("BackLightLEDChannel1") || deviceModel.Switches.AnyNamedChanged("BackLightLEDChannel2"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_LED_STATUS, deviceModel.Switches, tuple => CanOpenSwitchEncoders.EncodeBacklightLEDStatus(tuple)) })
                                  .AppendIf(deviceModel.IsPropertyChanged("VmAutoSleepEnabled"), new CanOpenWriteRequest[] { CreateBuilder(CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_AUTO_SLEEP, deviceModel.VmAutoSleepEnabled, tuple => CanOpenSwitchEncoders.EncodeByte(tuple)) });
        }

        /// <summary>
        /// Runs the blocking read, with its retries and waits, on a thread-pool thread so callers
        /// can await it.
        /// </summary>
        public async Task<ConfigDataReadRequestResult<SwitchPackConfigModel>> ReadConfigurationAsync(CANNodeModel node) =>
            await Task.Run(() => ReadConfiguration(node));

        public async Task<ConfigurationCodes> WriteConfigurationAsync(CANNodeModel node, SwitchPackConfigModel deviceModel) =>
            await Task.Run(() => WriteConfiguration(node, deviceModel));

        /// <summary>
        /// These members serve callers that hold only the non-generic IDeviceService.
        /// </summary>
        object IDeviceService.ReadConfiguration(CANNodeModel node) => ReadConfiguration(node);

        /// <summary>
        /// If the read task faults, t.Result rethrows its exception as an AggregateException inside
        /// the continuation task.
        /// </summary>
        Task<object> IDeviceService.ReadConfigurationAsync(CANNodeModel node) =>
            ReadConfigurationAsync(node).ContinueWith(t => (object)t.Result);

        /// <summary>
        /// The cast throws InvalidCastException when deviceModel is not a SwitchPackConfigModel.
        /// </summary>
        ConfigurationCodes IDeviceService.WriteConfiguration(CANNodeModel node, object deviceModel) => WriteConfiguration(node, (SwitchPackConfigModel)deviceModel);

        /// <summary>
        /// The cast runs synchronously before any task is started, so a wrong model type throws
        /// here and does not come back as a faulted task.
        /// </summary>
        public Task<ConfigurationCodes> WriteConfigurationAsync(CANNodeModel node, object deviceModel)
        {
            return WriteConfigurationAsync(node, (SwitchPackConfigModel)deviceModel);
        }
    }
}

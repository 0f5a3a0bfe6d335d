using CALVATOR.CommonContracts;
using CALVATOR.Extensions;
using CALVATOR.Helpers;
using CALVATOR.Models;
using Microsoft.Extensions.Logging;
using System;


namespace CALVATOR.Services
{
    /// <summary>
    /// Fluent builder. Each Read call sends one request, in call order. After the first failure the
    /// later reads are skipped, and Build returns that code with a null model.
    /// </summary>
    public class SwitchDeviceBuilderCanOpen
    {
        private readonly ICanGateway _canGateway;
        private readonly byte _nodeAddress;
        private readonly INetworkConfigProvider _networkConfigProvider;
        private CanResultCode _currentResult = CanResultCode.Ok;
        private readonly SwitchPackConfigModel _model;

        /// <summary>
        /// Initializes a new instance of the <see cref="SwitchDeviceBuilderCanOpen"/> class with
        /// the specified network interface.
        /// </summary>
        /// <remarks>
        /// All FluentAPI methods will use the provided network interface to communicate with the underlying hardware. 
        /// </remarks>
        /// <param name="canGateway">The CAN interface to use for communication with the device.</param>
        public SwitchDeviceBuilderCanOpen(ICanGateway canGateway, byte nodeAddress, INetworkConfigProvider networkConfigProvider)
        {
            _canGateway = canGateway;
            _nodeAddress = nodeAddress;
            _networkConfigProvider = networkConfigProvider;
            // The model is created once, so a builder fills a single model and Build always
            // returns this same instance.
            _model = new SwitchPackConfigModel();
        }

        /// <summary>
        /// Internal helper method to execute an action for a specific define property.
        /// It will cascade evaluation to update the result on failure, or assign the data on success.
        /// </summary>
        private SwitchDeviceBuilderCanOpen BindField<T>(
            Func<ICanGateway, byte, ConfigDataReadRequestResult<T>> reader,
            Action<SwitchPackConfigModel, T> setter)
        {
            // After a failure, no further requests are sent on the bus.
            if (_currentResult != CanResultCode.Ok)
                return this;

            var result = reader(_canGateway, _nodeAddress);
            // When the value is null, the model field is left unset and the read's own result code
            // is stored. Only a non-Ok code stops the later reads.
            if (result.IsSuccess && result.Value != null)
            {
                setter(_model, result.Value);
            }
            else
            {
                _currentResult = result.Result; // This halts further evaluation
            }
            return this;
        }



        public SwitchDeviceBuilderCanOpen ReadNodeID()
        {
            return BindField(CanOpenSwitchReaders.ReadNodeID, (d, val) => d.VmProgrammedAddress = val);
        }

        public SwitchDeviceBuilderCanOpen ReadSerialNumber()
        {
            return BindField(CanOpenSwitchReaders.ReadSerialNumber, (d, val) => d.VmSerialNumber = val);
        }

        public SwitchDeviceBuilderCanOpen ReadBaudRate()
        {
            return BindField(CanOpenSwitchReaders.ReadBaudRate, (d, val) => d.VmBaudRate = val);
        }

        public SwitchDeviceBuilderCanOpen ReadPhysicalSwitchTypes()
        {
            return BindField(
                CanOpenSwitchReaders.ReadPhysicalSwitchType,
                (d, val) => d.AddSwitchType(val));
        }

        public SwitchDeviceBuilderCanOpen ReadSwitchAutoSleep()
        {
            return BindField(CanOpenSwitchReaders.ReadAutoSleep, (d, val) => d.VmAutoSleepEnabled = val);
        }

        /// <summary>
        /// Reads the backlight LED status and adds the list of <see cref="BacklightLEDStatus"/> records to the model.
        /// </summary>
        public SwitchDeviceBuilderCanOpen ReadBacklightLEDStatus()
        {

            return BindField(
                CanOpenSwitchReaders.ReadBacklightLEDStatus,
                (d, v) => d.AddBacklightStatus(v));
        }

        /// <summary>
        /// Sends a request for the default backlight brightness and decodes the response.
        /// </summary>
        public SwitchDeviceBuilderCanOpen ReadBackDefBright()
        {
            return BindField(CanOpenSwitchReaders.ReadBackDefBright, (d, val) => d.VmDefaultIntensityBacklight = val);
        }

        /// <summary>
        /// Sends a request for the default function indicator brightness and decodes the response.
        /// </summary>
        public SwitchDeviceBuilderCanOpen ReadFuncIndDefBright()
        {
            return BindField(CanOpenSwitchReaders.ReadFuncIndDefBright, (d, val) => d.VmDefaultIntensityFunctionInd = val);
        }

        public SwitchDeviceBuilderCanOpen ReadDeviceType()
        {
            return BindField(CanOpenSwitchReaders.ReadDeviceType, (d, val) => d.VmType = val);
        }

        public SwitchDeviceBuilderCanOpen ReadManufacturerCode()
        {
            return BindField(CanOpenSwitchReaders.ReadManufacturerCode, (d, val) => d.VmManufacturer = val);
        }

        public SwitchDeviceBuilderCanOpen ReadDeviceName()
        {
            return BindField(CanOpenSwitchReaders.ReadManufacturerDeviceName, (d, val) => d.VmECUIDString = val);
        }

        public SwitchDeviceBuilderCanOpen ReadSoftwareVersion()
        {
            return BindField(CanOpenSwitchReaders.ReadSoftwareVersion, (d, val) => d.VmSWIDString = val);
        }

        /// <summary>
        /// Reads the mode type and stores the <see cref="DeviceMode"/> value in the model.
        /// </summary>
        public SwitchDeviceBuilderCanOpen ReadModeType()
        {
            return BindField(CanOpenSwitchReaders.ReadModeType, (d, val) => d.VmMode = val);
        }
        /// <summary>
        /// Validates and builds the completed <see cref="SwitchPackConfigModel"/>. 
        /// Returns success if all fields were read successfully, otherwise returns the failure code.
        /// </summary>
        public ConfigDataReadRequestResult<SwitchPackConfigModel> Build()
        {
            // Build does not reset state; repeated calls return the same result.
            if (_currentResult != CanResultCode.Ok)
            {
                return new ConfigDataReadRequestResult<SwitchPackConfigModel>(_currentResult, null);
            }

            return new ConfigDataReadRequestResult<SwitchPackConfigModel>(_currentResult, _model);
        }



    }
}

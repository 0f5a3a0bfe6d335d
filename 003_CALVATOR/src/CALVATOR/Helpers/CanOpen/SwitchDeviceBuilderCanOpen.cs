using CALVATOR.CommonContracts;
using CALVATOR.Models;

namespace CALVATOR.Helpers
{
    public class SwitchDeviceBuilderCanOpen
    {
        private readonly byte _destinationAddress;
        private readonly ICanGateway _canGateway;
        private readonly INetworkConfigProvider _networkConfigProvider;
        private CanResultCode _currentResult = CanResultCode.Success;
        private readonly SwitchPackConfigModel _model;

        public SwitchDeviceBuilderCanOpen(ICanGateway canGateway, byte destinationAddress, INetworkConfigProvider networkConfigProvider)
        {
            _canGateway = canGateway;
            _destinationAddress = destinationAddress;
            _networkConfigProvider = networkConfigProvider;
            _model = new SwitchPackConfigModel();
        }

        public SwitchDeviceBuilderCanOpen ReadNodeID()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }

            var response = CanOpenSwitchReaders.ReadNodeID(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmProgrammedAddress = response.Value.Value;
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadDeviceType()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }

            var response = CanOpenSwitchReaders.ReadModeType(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmMode = (DeviceMode)response.Value;
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadSerialNumber()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }

            var response = CanOpenSwitchReaders.ReadSerialNumber(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmSerialNumber = ushort.Parse(response.Value.SerialNumber!);
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadBaudRate()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }
            var response = CanOpenSwitchReaders.ReadBaudRate(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmBaudRate = response.Value.Value;
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadPhysicalSwitchTypes()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }
            var response = CanOpenSwitchReaders.ReadSwitchType(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.AddSwitchType(response.Value);
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadBacklightLEDStatus()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }
            var response = CanOpenSwitchReaders.ReadSwitchBacklightLEDStatus(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.AddBacklightStatus(response.Value);
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadFuncIndDefBright()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }
            var response = CanOpenSwitchReaders.ReadDefaultFunctionLEDBrightness(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmDefaultIntensityFunctionInd = (byte)response.Value;
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadBackDefBright()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }
            var response = CanOpenSwitchReaders.ReadDefaultLEDBrightness(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmDefaultIntensityBacklight = (byte)response.Value;
            }
            else _currentResult = response.Result;
            return this;
        }

        public SwitchDeviceBuilderCanOpen ReadSwitchAutoSleep()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return this;
            }
            var response = CanOpenSwitchReaders.ReadSwitchAutoSleep(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                _model.VmAutoSleepEnabled = (byte)response.Value;
            }
            else _currentResult = response.Result;
            return this;
        }

        public ConfigDataReadRequestResult<SwitchPackConfigModel> Build()
        {
            if (_currentResult != CanResultCode.Success)
            {
                return new ConfigDataReadRequestResult<SwitchPackConfigModel>(_currentResult);
            }

            return new ConfigDataReadRequestResult<SwitchPackConfigModel>(_currentResult, _model);
        }
    }
}

/*
 * Reads a J1939 switch pack's configuration into one SwitchPackConfigModel through a chain of
 * calls, each of which sends one read through a J1939SwitchReaders function and copies the reply
 * onto the model. Every chained step goes through BindField, and all steps share _currentResult:
 * after the first failed read, each later step returns without touching the bus. The chain
 * therefore yields either a fully read model or the first error code. Build is called last to
 * collect the outcome, and ReadSetPGN has to run before ReadSwitchModuleStatus.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Models;
using System;

namespace CALVATOR.Helpers
{
    public class SwitchDeviceBuilderJ1939
    {
        private readonly byte _destinationAddress;
        private readonly ICanGateway _canGateway;
        private readonly INetworkConfigProvider _networkConfigProvider;
        /// <summary>
        /// Result shared by the whole chain. It starts as Ok and only a failed read overwrites it;
        /// nothing resets it, so one instance serves one chain and a retry needs a new builder.
        /// </summary>
        private CanResultCode _currentResult = CanResultCode.Ok;
        /// <summary>
        /// The setters fill this model in place and Build hands it out. Values read before a
        /// failure stay on it, but Build does not return them.
        /// </summary>
        private readonly SwitchPackConfigModel _model;

        public SwitchDeviceBuilderJ1939(ICanGateway canGateway, byte destinationAddress, INetworkConfigProvider networkConfigProvider)
        {
            _canGateway = canGateway;
            _destinationAddress = destinationAddress;
            _networkConfigProvider = networkConfigProvider;
            _model = new SwitchPackConfigModel();
        }

        /// <summary>
        /// Calls the reader with the gateway, the local address and the target device address, then
        /// applies setter on success. The local address is taken from the network config afresh on
        /// every call. Example: if ReadBaudRate fails with code E, ReadProgrammedAddress stops at
        /// the guard and Build later returns E.
        /// </summary>
        private SwitchDeviceBuilderJ1939 BindField<T>(
            Func<ICanGateway, byte, byte, ConfigDataReadRequestResult<T>> reader,
            Action<SwitchPackConfigModel, T> setter)
        {
            if (_currentResult != CanResultCode.Ok) return this;

            var response = reader(_canGateway, _networkConfigProvider.Current.Address, _destinationAddress);
            // A null value never reaches the setters, some of which call methods such as
            // AddSwitchType with it.
            if (response.IsSuccess && response.Value is not null)
            {
                setter(_model, response.Value);
            }
            else
            {
                // Any other outcome makes the reader's own result code the chain's result, which
                // blocks every later step.
                _currentResult = response.Result;
            }

            return this;
        }

        /// <summary>
        /// Same as the overload above, for readers that also need a PGN; the PGN is passed before
        /// the two addresses.
        /// </summary>
        private SwitchDeviceBuilderJ1939 BindField<T>(
            int pgn,
            Func<ICanGateway, int, byte, byte, ConfigDataReadRequestResult<T>> reader,
            Action<SwitchPackConfigModel, T> setter)
        {
            if (_currentResult != CanResultCode.Ok) return this;

            var response = reader(_canGateway, pgn, _networkConfigProvider.Current.Address, _destinationAddress);
            if (response.IsSuccess && response.Value is not null)
            {
                setter(_model, response.Value);
            }
            else
            {
                _currentResult = response.Result;
            }

            return this;
        }

        // ---- Start of actual builder methods
        public SwitchDeviceBuilderJ1939 ReadSerialNumber() =>
            BindField(
                J1939SwitchReaders.ReadSerialNumber,
                (d, val) => d.VmSerialNumber = val);

        public SwitchDeviceBuilderJ1939 ReadBaudRate() =>
            BindField(
                J1939SwitchReaders.ReadBaudRate,
                (d, val) => d.VmBaudRate = val);

        public SwitchDeviceBuilderJ1939 ReadProgrammedAddress() =>
            BindField(
                J1939SwitchReaders.ReadProgrammedAddress,
                (d, val) => d.VmProgrammedAddress = val);

        public SwitchDeviceBuilderJ1939 ReadPhysicalSwitchTypes() =>
            BindField(
                J1939SwitchReaders.ReadPhysicalSwitchTypes,
                (d, val) => d.AddSwitchType(val!));

        /// <summary>
        /// The PGN argument is read from _model when this method is called, not later. ReadSetPGN
        /// must therefore run earlier in the chain, or the query goes to whatever
        /// VmStatusQueryMsgPGN the model holds at that moment.
        /// </summary>
        public SwitchDeviceBuilderJ1939 ReadSwitchModuleStatus() =>
            BindField(
                _model.VmStatusQueryMsgPGN,
                J1939SwitchReaders.ReadSwitchModuleStatus,
                (d, val) =>
                {
                    d.VmType = val.Type;
                    d.VmMode = val.Mode;
                    d.VmBacklightBrightnessPercentage = val.Brightness;
                });

        public SwitchDeviceBuilderJ1939 ReadSwitchOrientation() =>
            BindField(
                J1939SwitchReaders.ReadSwitchOrientation,
                (d, val) => d.VmOrientation = val);

        public SwitchDeviceBuilderJ1939 ReadSwitchAutoSleep() =>
            BindField(
                J1939SwitchReaders.ReadSwitchAutoSleep,
                (d, val) => d.VmAutoSleepEnabled = val);

        public SwitchDeviceBuilderJ1939 ReadSwitchBacklightLEDStatus() =>
            BindField(
                J1939SwitchReaders.ReadSwitchBacklightLEDStatus,
                (d, v) => d.AddBacklightStatus(v));

        public SwitchDeviceBuilderJ1939 ReadDefaultLEDBrightness() =>
            BindField(
                J1939SwitchReaders.ReadDefaultLEDBrightness,
                (d, v) => d.VmDefaultIntensityBacklight = v);

        public SwitchDeviceBuilderJ1939 ReadDefaultLEDFuncBrightness() =>
            BindField(
                J1939SwitchReaders.ReadDefaultFunctionLEDBrightness,
                (d, v) => d.VmDefaultIntensityFunctionInd = v);

        /// <summary>
        /// One reply sets both PGNs: TimerPGN becomes the periodic message PGN, and SetPGN becomes
        /// the status query PGN that ReadSwitchModuleStatus uses.
        /// </summary>
        public SwitchDeviceBuilderJ1939 ReadSetPGN() =>
            BindField(
                J1939SwitchReaders.ReadSetPGN,
                (d, v) => { d.VmPeriodicMsgPGN = v.TimerPGN; d.VmStatusQueryMsgPGN = v.SetPGN; });

        // ---- End of Builder methods

        public ConfigDataReadRequestResult<SwitchPackConfigModel> Build()
        {
            // On failure only the code is returned, so callers never see a partly filled model.
            if (_currentResult != CanResultCode.Ok)
            {
                return new ConfigDataReadRequestResult<SwitchPackConfigModel>(_currentResult);
            }
            return new ConfigDataReadRequestResult<SwitchPackConfigModel>(_currentResult, _model);
        }
    }
}

/*
 * Presents one switch-pack node's configuration for editing, backed by a SwitchPackConfigModel
 * that the device service reads from and writes to the node. Most edits go through
 * SetTrackedValue, which updates the model and also raises CanWrite, computed from the model.
 * RefreshAsync and WriteAsync put up a loading overlay through State and ScreenDisabledText, and a
 * successful write is followed by a fresh read. Device repository events show the disconnected
 * overlay when the node leaves the device list and reread the configuration when it comes back.
 */
using CommunityToolkit.Mvvm.Input;
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Helpers;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CALVATOR.ViewModels
{
    public class SwitchPackConfigViewModel : ViewModelBase, IRefreshable, IRefreshableAsync
    {
        private readonly IDeviceService<SwitchPackConfigModel> _deviceService;
        private readonly CANNodeModel _node;
        /// <summary>
        /// Starts empty so bindings have values before the first read; LoadNewModel replaces it.
        /// </summary>
        private SwitchPackConfigModel _model = new SwitchPackConfigModel();
        private readonly INavigationService _navigationService;
        private NodeState _state;
        private string _screenDisabledText;
        private readonly DeviceRepository _deviceRepo;
        private readonly ILogger<SwitchPackConfigViewModel> _logger;

        public SwitchPackConfigViewModel(
            IDeviceService<SwitchPackConfigModel> switchService,
            CANNodeModel node,
            INavigationService navigator,
            DeviceRepository devices,
            ILogger<SwitchPackConfigViewModel> logger)
        {
            _deviceService = switchService;
            _node = node;
            _navigationService = navigator;
            _screenDisabledText = "";
            BackCommand = new RelayCommand(() => OnClickBack());
            // RelayCommand takes an Action, so these async lambdas become async void. The command
            // returns at the first await and does not wait for the read or write.
            ReadCommand = new RelayCommand(async () => await OnClickRead());
            WriteCommand = new RelayCommand(async () => await OnClickWrite());
            _deviceRepo = devices;
            _logger = logger;

            // These handlers let the repository hold this instance. DisconnectEvents removes both,
            // either on Back or when the repository raises NewNodeSelectedEvent.
            _deviceRepo.OnChanged += CheckNodeStillConnected;
            _deviceRepo.NewNodeSelectedEvent += DisconnectEvents;
        }
        ~SwitchPackConfigViewModel()
        {
            DisconnectEvents();
        }

        private void DisconnectEvents()
        {
            _deviceRepo.OnChanged -= CheckNodeStillConnected;
            _deviceRepo.NewNodeSelectedEvent -= DisconnectEvents;
        }

        /// <summary>
        /// This is async void because it serves as the OnChanged handler. If the node's claimed
        /// address is in the device list and State is NodeDisconnected, it rereads the
        /// configuration. If the address is missing and State is not yet NodeDisconnected, it shows
        /// the disconnected overlay. Other combinations do nothing, so repeated change events do
        /// not repeat the log line or the read.
        /// </summary>
        private async void CheckNodeStillConnected()
        {
            if (Devices.Any(d => Equals(d.ClaimedAddress, _node.ClaimedAddress)))
            {
                if (State == NodeState.NodeDisconnected)
                {
                    _logger.LogInformation($"Device 0x{_node.ClaimedAddress:X2} reconnected, refreshing configuration");
                    await RefreshAsync(); // Refresh the model
                }
            }
            else if (State != NodeState.NodeDisconnected)
            {
                _logger.LogWarning($"Device 0x{_node.ClaimedAddress:X2} disconnected");
                State = NodeState.NodeDisconnected;
                ScreenDisabledText = "Device Disconnected.";
            }
        }

        /// <summary>
        /// Raises CanWrite only when a tracked value actually changed. CanWrite is computed on each
        /// read, so bindings see a new value only after this notification.
        /// </summary>
        protected override bool SetTrackedValue<T>(T currentValue, T newValue, Action<T> setter, [CallerMemberName] string propertyName = "")
        {
            var changed = base.SetTrackedValue(currentValue, newValue, setter, propertyName);
            if (changed)
            {
                OnPropertyChanged(nameof(CanWrite));
            }
            return changed;
        }

        /// <summary>
        /// Returns the repository's own collection, not a copy.
        /// </summary>
        public ObservableCollection<CANNodeModel> Devices => _deviceRepo.Devices;

        public NodeState State
        {
            get => _state;
            set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged(nameof(State));
                    OnPropertyChanged(nameof(ScreenEnabled));
                }
            }
        }

        public ICommand BackCommand { get; }
        public ICommand ReadCommand { get; }
        public ICommand WriteCommand { get; }
        public bool CanWrite => _model.IsAnyPropertyChanged();

        /// <summary>
        /// A new collection is built on every read. Protocols other than J1939 and CanOpen throw.
        /// </summary>
        public ObservableCollection<string> BaudRates
        {
            get
            {
                if (_node.Protocol == Network.Protocol.J1939)
                    return new ObservableCollection<string>
                    {
                        "250kbps", "500kbps"
                    };
                if (_node.Protocol == Network.Protocol.CanOpen)
                    return new ObservableCollection<string>
                    {
                        "125kbps", "250kbps", "500kbps"
                    };
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Visible, meaning the overlay shows, for every state except NodeOK, so both loading and
        /// disconnected cover the screen.
        /// </summary>
        public Visibility ScreenEnabled => State != NodeState.NodeOK ? Visibility.Visible : Visibility.Hidden;
        public string ScreenDisabledText
        {
            get => _screenDisabledText;
            set
            {
                _screenDisabledText = value;
                OnPropertyChanged(nameof(ScreenDisabledText));
            }
        }

        public Protocol VmProtocol => _node.Protocol;

        public int VmSerialNumber => _model.VmSerialNumber;

        public string VmSWIDString => _node.SW_Version;

        /// <summary>
        /// Example: address 5 gives "0x05", because X2 pads to two uppercase hex digits.
        /// </summary>
        public string VmClaimedAddress => "0x" + _node.ClaimedAddress.ToString("X2");

        public byte VmProgrammedAddress
        {
            get => _model.VmProgrammedAddress;
            set
            {
                if (_model.VmProgrammedAddress != value)
                {
                    SetTrackedValue(_model.VmProgrammedAddress, value, v => _model.VmProgrammedAddress = v);
                    OnPropertyChanged(nameof(VmProgrammedAddress));
                }
            }
        }

        public string VmBaudRate
        {
            get
            {
                // Stored codes depend on protocol: 0 and 1 are J1939 250 and 500 kbps, and 2, 3
                // and 4 are CanOpen 500, 250 and 125 kbps. The getter ignores the protocol, and
                // any other code throws.
                return _model.VmBaudRate switch
                {
                    0 => "250kbps",
                    1 => "500kbps",
                    2 => "500kbps",
                    3 => "250kbps",
                    4 => "125kbps",
                    _ => throw new NotImplementedException(),
                };
            }
            // Example: "250kbps" stores 3 on a CanOpen node and 0 on a J1939 node. A string not
            // offered by BaudRates for the node's protocol throws before the model changes.
            set
            {
                byte baud;
                if (_node.Protocol == Network.Protocol.J1939)
                {
                    baud = value switch
                    {
                        "250kbps" => 0,
                        "500kbps" => 1,
                        _ => throw new NotImplementedException(),
                    };
                }
                else if (_node.Protocol == Network.Protocol.CanOpen)
                {
                    baud = value switch
                    {
                        "500kbps" => 2,
                        "250kbps" => 3,
                        "125kbps" => 4,
                        _ => throw new NotImplementedException(),
                    };
                }
                else
                {
                    throw new NotImplementedException();
                }
                SetTrackedValue(_model.VmBaudRate, baud, v => _model.VmBaudRate = v);
                OnPropertyChanged(nameof(VmBaudRate));
            }
        }

        /// <summary>
        /// CallerMemberName in a setter supplies the property name, so SetTrackedValue raises the
        /// change for VmPeriodicMsgPGN itself.
        /// </summary>
        public int VmPeriodicMsgPGN
        {
            get => _model.VmPeriodicMsgPGN;
            set
            {
                SetTrackedValue(_model.VmPeriodicMsgPGN, value, v => _model.VmPeriodicMsgPGN = v);
            }
        }

        public int VmStatusQueryMsgPGN
        {
            get => _model.VmStatusQueryMsgPGN;
            set
            {
                SetTrackedValue(_model.VmStatusQueryMsgPGN, value, v => _model.VmStatusQueryMsgPGN = v);
            }
        }

        public bool VmAutoSleepEnabled
        {
            // Inverted encoding: stored 0 means enabled. True writes 0, false writes 1, and any
            // nonzero stored value reads as disabled.
            get => _model.VmAutoSleepEnabled == 0;
            set
            {
                SetTrackedValue<byte>(_model.VmAutoSleepEnabled, (byte)(value ? 0 : 1), v => _model.VmAutoSleepEnabled = v);
            }
        }

        public byte VmOrientation => _model.VmOrientation;

        public SwitchOrientation SelectedRadioButtonOrientation
        {
            // Only stored 0 and 1 are readable. The setter stores the enum's integer value, and
            // Convert.ToByte throws OverflowException outside 0 to 255.
            get => _model.VmOrientation switch
            {
                0 => SwitchOrientation.Default,
                1 => SwitchOrientation.Reverse,
                _ => throw new NotImplementedException($"Unknown orientation value: {_model.VmOrientation}")
            };
            set => SetTrackedValue(_model.VmOrientation, Convert.ToByte((int)value), v => _model.VmOrientation = v);
        }

        public double VmDefaultIntensityBacklight
        {
            // The model keeps raw steps of 0.4. Example: raw 250 reads as 100.0, and setting 50
            // stores 50 / 0.4 = 125. Values below about -0.2 or above about 26214 make
            // Convert.ToUInt16 throw OverflowException.
            get => Math.Round(_model.VmDefaultIntensityBacklight * 0.4, 2);
            set
            {
                SetTrackedValue(_model.VmDefaultIntensityBacklight, Convert.ToUInt16(value / 0.4), v => _model.VmDefaultIntensityBacklight = v);
            }
        }

        public double VmDefaultIntensityFunctionInd
        {
            get => Math.Round(_model.VmDefaultIntensityFunctionInd * 0.4, 2);
            set
            {
                SetTrackedValue(_model.VmDefaultIntensityFunctionInd, Convert.ToUInt16(value / 0.4), v => _model.VmDefaultIntensityFunctionInd = v);
            }
        }

        public int VmManufacturer
        {
            // This property and the ones below it up to J1939KVBusInitialized write the model
            // directly, bypassing SetTrackedValue, so no CanWrite notification is raised.
            get => _model.VmManufacturer;
            set
            {
                if (_model.VmManufacturer != value)
                {
                    _model.VmManufacturer = value;
                    OnPropertyChanged(nameof(VmManufacturer));
                }
            }
        }

        public int VmSWVersionInt
        {
            get => _model.VmSWVersionInt;
            set
            {
                if (_model.VmSWVersionInt != value)
                {
                    _model.VmSWVersionInt = value;
                    OnPropertyChanged(nameof(VmSWVersionInt));
                }
            }
        }

        public string VmECUIDString
        {
            get => _model.VmECUIDString;
            set
            {
                if (_model.VmECUIDString != value)
                {
                    _model.VmECUIDString = value;
                    OnPropertyChanged(nameof(VmECUIDString));
                }
            }
        }

        public DeviceType VmType
        {
            get => _model.VmType;
            set
            {
                if (_model.VmType != value)
                {
                    _model.VmType = value;
                    OnPropertyChanged(nameof(VmType));
                }
            }
        }

        public DeviceMode VmMode
        {
            get => _model.VmMode;
            set
            {
                if (_model.VmMode != value)
                {
                    _model.VmMode = value;
                    OnPropertyChanged(nameof(VmMode));
                }
            }
        }

        public System.Collections.Generic.List<LogicalChannel> LogicalChannels
        {
            // The ! only silences the nullability warning; a null list in the model is returned as
            // null.
            get => _model.LogicalChannels!;
            set
            {
                // Assigning replaces the list reference. Changes made inside the list raise no
                // notification.
                _model.LogicalChannels = value;
                OnPropertyChanged(nameof(LogicalChannels));
            }
        }

        public LogicalChannelStatus[] VmLogicalChannelStatus
        {
            get => _model.VmLogicalChannelStatus!;
            set
            {
                _model.VmLogicalChannelStatus = value;
                OnPropertyChanged(nameof(VmLogicalChannelStatus));
            }
        }

        public int[] VmRelayOutputControlStatus
        {
            get => _model.VmRelayOutputControlStatus!;
            set
            {
                _model.VmRelayOutputControlStatus = value;
                OnPropertyChanged(nameof(VmRelayOutputControlStatus));
            }
        }

        public int VmBacklightBrightnessPercentage
        {
            get => _model.VmBacklightBrightnessPercentage;
            set
            {
                if (_model.VmBacklightBrightnessPercentage != value)
                {
                    _model.VmBacklightBrightnessPercentage = value;
                    OnPropertyChanged(nameof(VmBacklightBrightnessPercentage));
                }
            }
        }

        public int VmFunctionIndBrightnessPercentage
        {
            get => _model.VmFunctionIndBrightnessPercentage;
            set
            {
                if (_model.VmFunctionIndBrightnessPercentage != value)
                {
                    _model.VmFunctionIndBrightnessPercentage = value;
                    OnPropertyChanged(nameof(VmFunctionIndBrightnessPercentage));
                }
            }
        }

        public System.Collections.Generic.List<SwitchConfigModel> Switches
        {
            get => _model.Switches!;
            set
            {
                _model.Switches = value;
                OnPropertyChanged(nameof(Switches));
            }
        }

        public bool ParametersModified
        {
            get => _model.ParametersModified;
            set
            {
                if (_model.ParametersModified != value)
                {
                    _model.ParametersModified = value;
                    OnPropertyChanged(nameof(ParametersModified));
                }
            }
        }

        public bool J1939KVBusInitialized
        {
            get => _model.J1939KVBusInitialized;
            set
            {
                if (_model.J1939KVBusInitialized != value)
                {
                    _model.J1939KVBusInitialized = value;
                    OnPropertyChanged(nameof(J1939KVBusInitialized));
                }
            }
        }

        public short[] LEDTypeIndicator
        {
            // Null arrays in the model read as empty, unlike the other array properties above.
            get => _model.LEDTypeIndicator ?? Array.Empty<short>();
            set
            {
                _model.LEDTypeIndicator = value;
                OnPropertyChanged(nameof(LEDTypeIndicator));
            }
        }

        public byte[] LEDTypeBacklight
        {
            get => _model.LEDTypeBacklight ?? Array.Empty<byte>();
            set
            {
                _model.LEDTypeBacklight = value;
                OnPropertyChanged(nameof(LEDTypeBacklight));
            }
        }
        /// <summary>
        /// Replaces the whole model, so unsaved edits in the previous one are dropped, then
        /// notifies every property.
        /// </summary>
        public void LoadNewModel(SwitchPackConfigModel newModel)
        {
            _model = newModel;
            RaiseAllPropertiesChanged();
        }
        protected void RaiseAllPropertiesChanged()
        {
            // Reflects over every public readable property of the runtime type, so new properties
            // are re-notified without changes here.
            var properties = GetType().GetProperties()
                .Where(p => p.CanRead); // Only raise if the property is readable

            foreach (var property in properties)
            {
                // This directly calls the method that UI listens to
                OnPropertyChanged(property.Name);
            }
        }

        public void Refresh()
        {
            // Synchronous read. On failure it keeps the current model and leaves State and the
            // overlay untouched, unlike RefreshAsync.
            var result = _deviceService.ReadConfiguration(_node);
            if (result.Result == CanResultCode.Ok && result.Value != null)
                LoadNewModel(result.Value);
        }

        public async Task RefreshAsync()
        {
            _logger.LogInformation($"Reading from device 0x{_node.ClaimedAddress:x2}");

            // The text is set before State so the overlay shows the loading message as soon as
            // ScreenEnabled turns it visible.
            ScreenDisabledText = "Loading configuration from device...";
            State = NodeState.NodeLoading;
            var result = await _deviceService.ReadConfigurationAsync(_node);
            // On failure the previous model stays loaded and a modal error dialog waits until it
            // is dismissed.
            if (result.Result != CanResultCode.Ok)
            {
                _logger.LogError($"ERROR Reading device 0x{_node.ClaimedAddress:x2} - {(result.Result).ToString()}");
                MessageBox.Show("Failed to read switch configuration: " + result.Result.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // LoadNewModel to populate all the properties
                if (result.Value != null)
                {
                    LoadNewModel(result.Value);
                }
            }

            // A disconnect detected while the read was awaited keeps State at NodeDisconnected, so
            // the overlay stays up.
            if (State != NodeState.NodeDisconnected)
                State = NodeState.NodeOK;
            // Notifies again even when the read failed, so bindings pick up the final State.
            RaiseAllPropertiesChanged();
        }

        public async Task WriteAsync()
        {
            _logger.LogInformation($"Writing to device 0x{_node.ClaimedAddress:x2}");

            ScreenDisabledText = "Writing configuration to device...";
            State = NodeState.NodeLoading;

            var writeResult = await _deviceService.WriteConfigurationAsync(_node, _model);
            if (writeResult != ConfigurationCodes.Success)
            {
                _logger.LogError($"ERROR Writing to device 0x{_node.ClaimedAddress:x2} - {(writeResult).ToString()}");
                MessageBox.Show("Failed to write switch configuration: " + writeResult.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // The reread sets State to NodeOK unless the node is disconnected. ResetAll then
                // acts on whatever model is current: the freshly read one on success, or the
                // written one if the read failed.
                await RefreshAsync();

                _model.ResetAll();
            }

            if (State != NodeState.NodeDisconnected)
                State = NodeState.NodeOK;
            RaiseAllPropertiesChanged();
        }

        public void ControlScreen(ScreenState state)
        {
            // DisableScreen sets NodeLoading rather than NodeDisconnected, so the reconnect path
            // in CheckNodeStillConnected, which requires NodeDisconnected, does not fire
            // afterwards.
            if (Equals(state, ScreenState.DisableScreen))
            {
                ScreenDisabledText = "Device Disconnected.";
                State = NodeState.NodeLoading;
            }
            else
            {
                ScreenDisabledText = "Device Reconncted.";
                State = NodeState.NodeOK;
            }
        }

        private void OnClickBack()
        {
            // Unsubscribes before leaving, so this instance stops reacting to repository changes
            // once its page is gone.
            DisconnectEvents();
            // NavigateTo<T> ignores its parameter, so the null passed here has no effect.
            _navigationService.NavigateTo<DeviceListViewModel>(null!);
        }

        private async Task OnClickRead()
        {
            await RefreshAsync();
        }

        private async Task OnClickWrite()
        {
            await WriteAsync();
        }

        public enum ScreenState
        {
            DisableScreen,
            EnableScreen
        }
    }
}

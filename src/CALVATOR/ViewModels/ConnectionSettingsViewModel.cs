/*
 * Builds the state for a connection settings dialog. Each available gateway, channel, protocol,
 * baud rate and address is offered as an Option, and choosing one writes straight into a working
 * NetworkConfig that starts as a copy of the provider's current settings. Selections cascade: a
 * gateway change rebuilds the channel list, and a protocol change rebuilds the baud list and
 * resets the tool address. Each rebuild first tries to keep the value already in the working
 * config, then falls back to the first entry. IsValidConfig is computed on each read and
 * re-announced by every setter. The working config reaches the provider only through Connect
 * (apply, then close) or Save (persist).
 */
using CommunityToolkit.Mvvm.Input;
using CALVATOR.CommonContracts;
using CALVATOR.Helpers;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Network.J1939;
using CALVATOR.Plugin;
using CALVATOR.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace CALVATOR.ViewModels
{
    /// <summary>
    /// A display label paired with a boxed payload. Code that reads Value casts it back to whatever
    /// was stored: a GatewayInfo, a Protocol, a BaudRate, a channel number or an int address. A
    /// mismatched cast throws InvalidCastException.
    /// </summary>
    public class Option
    {
        public string Name { get; set; } = "";
        public required object Value { get; set; }
        /// <summary>
        /// Returning Name lets controls that show the object itself, without a display path, show
        /// the label. The ?? covers Name being set to null despite its "" default.
        /// </summary>
        public override string ToString() => Name ?? "";
    }
    public class ConnectionSettingsViewModel : ViewModelBase
    {

        /// <summary>
        /// Raised only after Connect has applied the config; Save leaves the dialog open.
        /// </summary>
        public event Action? RequestClose;

        private readonly IServiceProvider _services;
        private readonly INavigationService _navigator;
        private readonly INetworkFactory _network;
        private readonly INetworkConfigProvider _networkConfig;
        private readonly ILogger<DeviceListViewModel> _logger;
        private readonly IAvailableGatewayInfoSnapshot _gateways;

        private ObservableCollection<Option> _availableGateways;
        private ObservableCollection<Option> _availableDevices;
        private ObservableCollection<Option> _availableBaudRates;
        private ObservableCollection<Option> _availableProtocols;
        private ObservableCollection<Option> _availableAddresses;
        private Option? _selectedGateway;
        private Option? _selectedDevice;
        private Option? _selectedBaudRate;
        private Option? _selectedProtocol;
        private Option? _selectedAddress;

        /// <summary>
        /// Working copy that every selection setter writes into. The provider sees it only when
        /// Connect or Save passes it on.
        /// </summary>
        private NetworkConfig _newNetworkConfig;

        public ConnectionSettingsViewModel(DeviceRepository data,
            IServiceProvider services,
            ILogger<DeviceListViewModel> logger,
            IAvailableGatewayInfoSnapshot gateways,
            INetworkFactory network)
        {
            // 255 is above both valid ranges (J1939 up to 0xFD, CANopen up to 0x7F). Unless the
            // saved address passes the check at the end of the constructor, IsValidConfig starts
            // out false.
            _toolAddress = 255;
            _navigator = services.GetRequiredService<INavigationService>();
            _network = network;
            _networkConfig = services.GetRequiredService<INetworkConfigProvider>();
            _newNetworkConfig = new NetworkConfig();
            _services = services;
            _logger = logger;
            _gateways = gateways;

            // Seeding from the saved values lets the selection loops below pick the previously
            // used gateway, protocol, channel and baud rate.
            _newNetworkConfig.GatewayType = _networkConfig.Current.GatewayType;
            _newNetworkConfig.Channel = _networkConfig.Current.Channel;
            _newNetworkConfig.BaudRate = _networkConfig.Current.BaudRate;
            _newNetworkConfig.Protocol = _networkConfig.Current.Protocol;
            _newNetworkConfig.Address = _networkConfig.Current.Address;

            ConnectCommand = new RelayCommand(OnConnectClicked);
            SaveCommand = new RelayCommand(OnSaveClicked);

            //Gateway
            _availableGateways = new ObservableCollection<Option>();
            foreach(GatewayInfo g in _gateways.GetAvailableGateways())
            {
                _availableGateways.Add(new Option() { Name = g.Type.ToString(), Value = g });
            }
            
            foreach(Option o in _availableGateways)
            {
                if(((GatewayInfo)o.Value).Type == GatewayType.Peak)
                {
                    // Only the label changes; Value still holds the GatewayInfo that the selection
                    // code casts back.
                    o.Name = "PEAK";
                    OnPropertyChanged(nameof(AvailableGateways));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }

            //Setting previous setting to selected item
            foreach (Option o in _availableGateways)
            {
                if (((GatewayInfo)o.Value).Type == _newNetworkConfig.GatewayType)
                {
                    // Assigned to the field, not the property, so the setter's device-list rebuild
                    // does not run here; UpdateDeviceList is called explicitly below. If no
                    // gateway type matches, the selection stays null and the channel list stays
                    // empty.
                    _selectedGateway = o;
                    break;
                }
            }

            //Device Channel
            _availableDevices = new ObservableCollection<Option>();
            UpdateDeviceList();
            
            //Protocol
            _availableProtocols = new ObservableCollection<Option>()
            {
                new Option(){ Name = "J1939" , Value = Protocol.J1939 },
                new Option(){ Name = "CANopen" , Value = Protocol.CanOpen }
            };

            //Setting previous setting to selected item
            foreach (Option o in _availableProtocols)
            {
                if ((Protocol)o.Value == _newNetworkConfig.Protocol)
                {
                    // Set through the field so the protocol setter does not run. That setter would
                    // overwrite the saved address with the protocol default.
                    _selectedProtocol = o;
                    break;
                }
            }

            //Baud Rate
            _availableBaudRates = new ObservableCollection<Option>();
            // Must follow the protocol selection, because UpdateBaudList leaves the list empty
            // when no protocol is selected.
            UpdateBaudList();

            //Address
            _availableAddresses = new ObservableCollection<Option>()
            {
                new Option(){ Name = "0xF8" , Value = 248 },
            };
            // Set through the field, so the 248 is not written into the working config and Address
            // keeps its saved value.
            _selectedAddress = _availableAddresses.FirstOrDefault();
            if (_selectedProtocol is not null)
            {
                // Example: saved J1939 address 0x80 is within 0x00–0xFD and becomes the tool
                // address. Saved CANopen address 0x80 (128) is above 0x7F, so the tool address
                // stays 255.
                if (IsAddressValid((Protocol)_selectedProtocol.Value, _newNetworkConfig.Address))
                {
                    _toolAddress = _newNetworkConfig.Address;
                }
            }

        }

        private byte _toolAddress;

        /// <summary>
        /// Rebuilds the channel list from the selected gateway's channels. It keeps the channel
        /// whose number equals the working config's Channel, otherwise takes the first entry, or
        /// null when the list is empty. The assignment goes through SelectedDevice so the chosen
        /// channel is written back.
        /// </summary>
        private void UpdateDeviceList()
        {
            _availableDevices.Clear();
            if (_selectedGateway is not null)
            {
                foreach (CanChannelInfo d in ((GatewayInfo)_selectedGateway.Value).Channels)
                {
                    _availableDevices.Add(new Option() { Name = d.Name , Value = d.Num});
                }
            }

            foreach (Option o in _availableDevices)
            {
                if (Convert.ToUInt32(o.Value) == _newNetworkConfig.Channel)
                {
                    SelectedDevice = o;
                    return;
                }
            }
            SelectedDevice = _availableDevices.FirstOrDefault();
        }
        /// <summary>
        /// CANopen offers 125, 250 and 500 kbps; J1939 offers only 250 and 500. Example: a working
        /// config at 125 kbps switched to J1939 finds no match, so 250 kbps is selected and written
        /// into BaudRate.
        /// </summary>
        private void UpdateBaudList()
        {
            _availableBaudRates.Clear();

            if (_selectedProtocol is null) return;

            if ((Protocol)_selectedProtocol.Value == Protocol.CanOpen)
            {
                _availableBaudRates.Add(new Option() { Name = "125kbps", Value = BaudRate.Baud125K });
            }

            _availableBaudRates.Add(new Option() { Name = "250kbps", Value = BaudRate.Baud250K });
            _availableBaudRates.Add(new Option() { Name = "500kbps", Value = BaudRate.Baud500K });

            foreach (Option o in _availableBaudRates)
            {
                if ((BaudRate)o.Value == _newNetworkConfig.BaudRate)
                {
                    SelectedBaudRate = o;
                    return;
                }
            }
            SelectedBaudRate = _availableBaudRates.FirstOrDefault();
        }

        public ICommand ConnectCommand { get; }
        public ICommand SaveCommand { get; }

        /// <summary>
        /// Logs the working config, applies it with force: true, then asks the view to close. The
        /// command is created without a CanExecute delegate.
        /// </summary>
        private void OnConnectClicked()
        {
            _logger.LogInformation("Connection Settings:\n" + Helpers.ConvertInto.TabulatedString(_newNetworkConfig));
            _networkConfig.Update(_newNetworkConfig, force: true);
            RequestClose?.Invoke();
        }


        /// <summary>
        /// Persists the working config without applying it to the live connection and without
        /// closing.
        /// </summary>
        private void OnSaveClicked()
        {
            _networkConfig.Save(_newNetworkConfig);
            _logger.LogInformation("Connection Settings Saved:\n" + Helpers.ConvertInto.TabulatedString(_newNetworkConfig));

        }

        public string Name => "TestString";

        /// <summary>
        /// Validates the tool address against the selected protocol; SelectedAddress plays no part
        /// here.
        /// </summary>
        public bool IsValidConfig
        {
            get
            {
                return
                    _availableGateways.Count > 0 &&
                    _availableDevices.Count > 0 &&
                    _selectedGateway is not null &&
                    _selectedDevice is not null &&
                    _selectedBaudRate is not null &&
                    _selectedProtocol is not null &&
                    IsAddressValid((Protocol)_selectedProtocol.Value , _toolAddress);
            }
        }

        /// <summary>
        /// J1939 accepts 0–253 and CANopen accepts 1–127; any other protocol value is rejected.
        /// </summary>
        private bool IsAddressValid(Protocol protocol, byte address)
        {
            return protocol switch
            {
                Protocol.J1939 => (address >= 0x00 && address <= 0xFD),
                Protocol.CanOpen => (address >= 0x01 && address <= 0x7F),
                _ => false,
            };
        }


         

        // ------- properties -------
        public ObservableCollection<Option> AvailableGateways
        {
            get => _availableGateways;
            set { 
                // Reference comparison: assigning a different collection instance raises both
                // notifications, even if its contents are equal.
                if (_availableGateways != value) 
                { 
                    _availableGateways = value; 
                    OnPropertyChanged(nameof(AvailableGateways)); 
                    OnPropertyChanged(nameof(IsValidConfig));
                } 
            }
        }
         
        public ObservableCollection<Option> AvailableDevices
        {
            get => _availableDevices;
            set { 
                if (_availableDevices != value) 
                { 
                    _availableDevices = value; 
                    OnPropertyChanged(nameof(AvailableDevices)); 
                    OnPropertyChanged(nameof(IsValidConfig));
                } 
            }
        }
         
        public ObservableCollection<Option> AvailableBaudRates
        {
            get => _availableBaudRates;
            set
            {
                if (_availableBaudRates != value)
                {
                    _availableBaudRates = value;
                    OnPropertyChanged(nameof(AvailableBaudRates));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }
        public ObservableCollection<Option> AvailableProtocols
        {
            get => _availableProtocols;
            set
            {
                if (_availableProtocols != value)
                {
                    _availableProtocols = value;
                    OnPropertyChanged(nameof(AvailableProtocols));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }

        public ObservableCollection<Option> AvailableAddresses
        {
            get => _availableAddresses;
            set
            {
                if (_availableAddresses != value)
                {
                    _availableAddresses = value;
                    OnPropertyChanged(nameof(AvailableAddresses));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }


        public Option? SelectedGateway
        {
            get => _selectedGateway;
            set
            {
                // Null is ignored, so a binding cannot clear the gateway. GatewayType is written
                // before the channel list is rebuilt, and the rebuild matches on the current
                // Channel. Example: channel 1 stays selected if the new gateway also has a channel
                // numbered 1.
                if (_selectedGateway != value && value is not null)
                {
                    _selectedGateway = value;
                    _newNetworkConfig.GatewayType = ((GatewayInfo)_selectedGateway.Value).Type;
                    OnPropertyChanged(nameof(SelectedGateway));
                    OnPropertyChanged(nameof(IsValidConfig));
                    UpdateDeviceList();
                }
            }
        }
        public Option? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (_selectedDevice != value )
                {
                    _selectedDevice = value;
                    // Channel is written only while a gateway is selected. A null device leaves
                    // the last Channel in place.
                    if(_selectedGateway!=null && _selectedDevice != null)
                    {
                        _newNetworkConfig.Channel = Convert.ToUInt32(_selectedDevice.Value);
                    }
                    OnPropertyChanged(nameof(SelectedDevice));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }
        public Option? SelectedBaudRate
        {
            get => _selectedBaudRate;
            set
            {
                if (_selectedBaudRate != value)
                {
                    _selectedBaudRate = value;
                    // A null selection leaves BaudRate untouched, so a later rebuild of the list
                    // can still match it.
                    if (_selectedBaudRate != null)
                    {
                        _newNetworkConfig.BaudRate = (BaudRate)_selectedBaudRate.Value;
                    }
                    OnPropertyChanged(nameof(SelectedBaudRate));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }

        public Option? SelectedProtocol
        {
            get => _selectedProtocol;
            set
            {
                if (_selectedProtocol != value)
                {
                    _selectedProtocol = value;
                    if (_selectedProtocol != null)
                    {
                        _newNetworkConfig.Protocol = (Protocol)_selectedProtocol.Value;
                        UpdateBaudList();
                        // Runs after the protocol is stored and the baud list is rebuilt. It
                        // resets the tool address to the protocol's highest valid value: CANopen
                        // 127 (0x7F), J1939 253 (0xFD), otherwise 0. Going through ToolAddress
                        // also overwrites the working config's Address.
                        ToolAddress = (Protocol)_selectedProtocol.Value switch
                        {
                            Protocol.CanOpen => 127,
                            Protocol.J1939 => 253,
                            _ => 0,
                        };
                    }
                    // ToolAddressRange and ToolLabel depend only on the protocol, so they are
                    // re-announced here. ToolAddress is raised as well, because its setter stays
                    // silent when the reset value equals the old one.
                    OnPropertyChanged(nameof(SelectedProtocol));
                    OnPropertyChanged(nameof(IsValidConfig));
                    OnPropertyChanged(nameof(ToolAddress));
                    OnPropertyChanged(nameof(ToolAddressRange));
                    OnPropertyChanged(nameof(ToolLabel));

                }
            }
        }

        public Option? SelectedAddress
        {
            get => _selectedAddress;
            set
            {
                if (_selectedAddress != value)
                {
                    _selectedAddress = value;
                    if (_selectedAddress != null)
                    {
                        // Writes the same Address field as ToolAddress, so whichever was set last
                        // is what gets applied or saved.
                        _newNetworkConfig.Address = Convert.ToByte(_selectedAddress.Value);
                    }
                    OnPropertyChanged(nameof(SelectedAddress));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }

        public byte ToolAddress
        {
            get => _toolAddress;
            set
            {
                if (_toolAddress != value)
                {
                    _toolAddress = value;
                    // No range check is made here. An out-of-range value is still stored in the
                    // working config; only IsValidConfig reports it.
                    _newNetworkConfig.Address = _toolAddress;
                    OnPropertyChanged(nameof(ToolAddress));
                    OnPropertyChanged(nameof(IsValidConfig));
                }
            }
        }

        /// <summary>
        /// These ranges mirror IsAddressValid and must change together with it.
        /// </summary>
        public string ToolAddressRange
        {
            get
            {
               if (_selectedProtocol != null)
                {
                    return (Protocol)_selectedProtocol.Value switch
                    {
                        Protocol.CanOpen => "(0x01 - 0x7F)",
                        Protocol.J1939 => "(0x00 - 0xFD)",
                        _ => "",
                    };
                }
               else
                {
                    return "";
                }


            }
        }
        public string ToolLabel
        {
            get
            {
                if (_selectedProtocol != null)
                {
                    // CANopen calls the tool's address a node ID; J1939 calls it an address.
                    return (Protocol)_selectedProtocol.Value switch
                    {
                        Protocol.CanOpen => "Tool Node ID:",
                        Protocol.J1939 => "Tool Address:",
                        _ => "",
                    };
                }
               else
                {
                    return "";
                }


            }
        }

    }
}

/*
 * Main window view model that owns the current network handler, turns the network configuration
 * and connection state into status-bar strings, rebuilds the device tree from the device
 * repository, mirrors log events into a message list, and swaps the center view when a tree node
 * is selected. The network factory creates the handler from the config provider; the connect,
 * toggle and config-change paths replace it and then call UpdateUISettings, so bindings read the
 * getters again. Tree items carry the device address in their Name, and SelectedNode parses it
 * back to find the device. Device selection asks the view model factory for a screen and shows it
 * as CurrentViewModel.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Plugin;
using CALVATOR.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace CALVATOR.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private readonly DeviceRepository _deviceRepo;
        private readonly INetworkFactory _networkFactory;
        /// <summary>
        /// Not readonly, because the connect, toggle and config-change paths replace it. It is null
        /// after a toggle disconnect, which is why IsConnected checks for null.
        /// </summary>
        private INetwork _networkObject;
        private readonly INetworkConfigProvider _netConfig;
        private readonly IAvailableGatewayInfoSnapshot _gateways;
        private readonly IViewModelFactory _viewModelFactory;

        /// <summary>
        /// Collects every displayed log line, separated by newlines. It starts empty, so
        /// String.Join("\n", "", "12:00:00: x") gives "\n12:00:00: x", with a leading newline on
        /// the first entry.
        /// </summary>
        string messageText = "";
        public string MessageText
        {
            get { return messageText; }
            set
            {
                // Raises the change notification only when the text actually changes.
                if(messageText != value)
                {
                    messageText = value;
                    OnPropertyChanged(nameof(MessageText));
                }
            }
        }
        /// <summary>
        /// Backing field for CurrentViewModel; it stays null until the first device is selected.
        /// </summary>
        private ViewModelBase currentScreen;
        public  ObservableCollection<string> MessageList { get; } = new();

        private readonly ILogger<MainViewModel> _logger;
        /// <summary>
        /// Resolved through App.Services in the constructor instead of being injected like the
        /// other dependencies.
        /// </summary>
        private ProgressProvider _progressProvider;

        public MainViewModel(
            DeviceRepository data,
            INetworkFactory network,
            INetworkConfigProvider netConfig,
            IAvailableGatewayInfoSnapshot gateways,
            IViewModelFactory viewModelFactory,
            ILogger<MainViewModel> logger)  
        {
            _deviceRepo = data;
            _networkFactory = network;
            _netConfig = netConfig;
            // The handler is created here but not connected. Connect is only called by the
            // commands, or by a config change while already connected.
            _networkObject = _networkFactory.ObtainNetworkHandler(_netConfig);
            _gateways = gateways;
            _viewModelFactory = viewModelFactory;

            _logger = logger;

            this.ConnectCommand = new RelayCommand(() => OnConnectConnection());
            this.ConnectToggleCommand = new RelayCommand(() => OnToggleConnection());
            this.ScanCommand = new RelayCommand(() => OnScanCommand());

            // The change events are only subscribed when the provider is the concrete
            // NetworkConfigProvider. Any other INetworkConfigProvider never triggers these UI
            // refreshes.
            if (_netConfig is NetworkConfigProvider provider)
            {
                provider.OnChanged += OnNetworkConfigChanged;
                // A tool address change only refreshes NetAddress and DeviceTree, because the
                // tree's root header embeds NetAddress.
                provider.OnChangedToolAddress += () =>
                {
                    OnPropertyChanged(nameof(NetAddress));
                    OnPropertyChanged(nameof(DeviceTree));
                };
            }

            // Any repository change re-raises DeviceTree, so the bound TreeView reads a freshly
            // built tree.
            _deviceRepo.OnChanged += DeviceRepo_OnChanged;

            _progressProvider = App.Services.GetRequiredService<ProgressProvider>();
            _progressProvider.MessagesUpdated += UpdateMessageList;
        }

        private void DeviceRepo_OnChanged()
        {
            OnPropertyChanged(nameof(DeviceTree));
        }

        private void OnNetworkConfigChanged()
        {
            // Records the connection state before disconnecting, so the reconnect decision below
            // uses the state from before the change.
            bool connected = IsConnected();

            // Network object can only be changed while disconnected
            if (IsConnected())
            {
                _networkObject?.Disconnect();
            }
            // Builds a new handler from the updated config, whether or not the old one was
            // connected.
            _networkObject = _networkFactory.ObtainNetworkHandler(_netConfig);

            // Reconnect if was connected
            if (connected)
            {
                _networkObject.Connect();
            }
            UpdateUISettings();
        }

        /// <summary>
        /// Raises notifications for every status property. Each getter recomputes its text from the
        /// current config and connection state.
        /// </summary>
        private void UpdateUISettings()
        {
            OnPropertyChanged(nameof(NetGateway));
            OnPropertyChanged(nameof(NetProtocol));
            OnPropertyChanged(nameof(NetBaud));
            OnPropertyChanged(nameof(NetChannel));
            OnPropertyChanged(nameof(NetAddress));
            OnPropertyChanged(nameof(DeviceTree));
            OnPropertyChanged(nameof(ConnectedText));
        }

        private void UpdateMessageList(object sender, LogEvent logEvent)
        {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
            // finishes. MessageList and MessageText are bound to the UI.
            App.Current.Dispatcher.Invoke(() =>
            {
                // Display messages only if they are LogLevel = Information or higher
                if (logEvent.Level >= LogEventLevel.Information)
                {
                    // Display small one-line message in the status bar
                    string time = DateTime.Now.ToString("HH:mm:ss");
                    // Example: an Information event rendering "Connected" at 14:05:09 adds
                    // "14:05:09: Connected".
                    MessageList.Add(time + ": " + logEvent.RenderMessage());

                    // Appends the same timestamped line to the accumulated text instead of
                    // replacing it.
                    MessageText = String.Join("\n", MessageText, time + ": " + logEvent.RenderMessage());
                }
            });
        }

        /// <summary>
        /// Holds a list of all node configs from Viewmodel.
        /// </summary>
        public ObservableCollection<CANNodeModel> Devices
        {
            get
            {
                return _deviceRepo.Devices;
            }
        }

        /// <summary>
        /// Safe to call after the handler was set to null; null counts as disconnected.
        /// </summary>
        private bool IsConnected()
        {
            return _networkObject is not null && _networkObject.IsConnected;
        }

        public string NetGateway
        {
            get
            {
                // Each status getter returns "" when no config exists and a "-" placeholder when
                // disconnected. A real value is shown only while connected.
                if(_netConfig.Current == null)
                    return "";
                
                if (!IsConnected())
                    return "Gateway: -";

                // Gateway types not listed here produce "Gateway: " with no name.
                string interfaceType = _netConfig.Current.GatewayType switch
                {
                    GatewayType.Kvaser => "Kvaser",
                    GatewayType.Peak => "PEAK",
                    _ => "",
                };
                return "Gateway: " + interfaceType;
            }
        }

        public string NetProtocol
        {
            get
            {
                if (_netConfig.Current == null)
                    return "";

                if (!IsConnected())
                    return "Protocol: -";

                string protocolType = _netConfig.Current.Protocol switch
                {
                    Protocol.CanOpen => "CANopen",
                    Protocol.J1939 => "J1939",
                    _ => "",
                };
                return "Protocol: " + protocolType;
            }
        }

        public string NetBaud
        {
            get
            {
                if (_netConfig.Current == null)
                    return "";

                if (!IsConnected())
                    return "Baud: -";

                // Baud rates not listed here fall through to "Baud: Unknown".
                string baudRateText = _netConfig.Current.BaudRate switch
                {
                    BaudRate.Baud1M   => "1Mbps",
                    BaudRate.Baud500K => "500kbps",
                    BaudRate.Baud250K => "250kbps",
                    BaudRate.Baud125K => "125kbps",
                    BaudRate.Baud100K => "100kbps",
                    BaudRate.Baud50K  => "50kbps",
                    BaudRate.Baud83K  => "83kbps",
                    BaudRate.Baud62K  => "62kbps",
                    _                     => "Unknown",
                };
                return "Baud: " + baudRateText;
            }
        }

        public string NetChannel
        {
            get
            {
                if (_netConfig.Current == null)
                    return "";
                
                if (!IsConnected())
                    return "Device: -";

                // Takes the first available gateway of the configured type. If none exists, the
                // null gateway becomes an empty sequence through ?? [] and the result is "Device:
                // Unknown", as it is when no channel number matches.
                var gateway = _gateways.GetAvailableGateways().FirstOrDefault(g => g.Type == _netConfig.Current.GatewayType);

                foreach(CanChannelInfo ch in gateway?.Channels ?? [])
                {
                    if(ch.Num == _netConfig.Current.Channel)
                        return "Device: " + ch.Name;
                }
                return "Device: Unknown";
            }
        }

        public string NetAddress 
        {
            get
            {
                if (_netConfig.Current == null)
                    return "";
                
                if (!IsConnected())
                    return "-";

                // X2 formats the address as at least two uppercase hex digits; for example,
                // address 5 gives "0x05" and 171 gives "0xAB".
                return  "0x" + _netConfig.Current.Address.ToString("X2");
            }
        }

        /// <summary>
        /// Every read builds new TreeViewItem objects, so raising DeviceTree replaces the whole
        /// tree rather than updating it.
        /// </summary>
        public ObservableCollection<TreeViewItem> DeviceTree
        {
            get
            {
                // Top-level root collection for TreeView
                var rootItems = new ObservableCollection<TreeViewItem>();

                // Add tool root node
                rootItems.Add(new TreeViewItem()
                {
                    Header = "CalvaTor - " + NetAddress,
                    Name = "nodeTreeCalvaTorTool",
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Top // to align text a bit higher
                });

                // Create VM nodes group

                // VM/VM3/VM6 counters
                int vm3 = 0;
                // The counters start at zero, so the headers set below show zero until they are
                // rewritten after the device loop.
                int vm6 = 0;
                int other = 0;

                var claimedAddressesRootItem = new TreeViewItem()
                {
                    Header = $"VM Nodes ({vm3 + vm6})", // until scanned
                    Name = "nodeTreeGroupVM",
                    IsExpanded = true, // show it expanded by default
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Top // to align text a bit higher
                };

                // Sub add 3ch vms
                var vm3NodesItem = new TreeViewItem()
                {
                    Header = $"VM3 Nodes ({vm3})",
                    Name = "nodeTreeGroupVM3",
                    IsExpanded = true // show it expanded by default
                };
                claimedAddressesRootItem.Items.Add(vm3NodesItem);

                // Sub add 6ch vms
                var vm6NodesItem = new TreeViewItem()
                {
                    Header = $"VM6 Nodes ({vm6})",
                    Name = "nodeTreeGroupVM6",
                    IsExpanded = true // show it expanded by default
                };
                claimedAddressesRootItem.Items.Add(vm6NodesItem);

                // Add VM group with sub groups, make a claimed address item, and add to root
                rootItems.Add(claimedAddressesRootItem);

                // Create other nodes group
                var otherNodesRootItem = new TreeViewItem()
                {
                    Header = $"Other Nodes ({other})", // until scanned
                    Name = "nodeTreeGroupOther",
                    IsExpanded = true, // show it expanded by default
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Top // to align text a bit higher
                };
                rootItems.Add(otherNodesRootItem);

                // Assing VM nodes and all found custom nodes
                foreach (var item in Devices)
                {
                    // The header shows the address in hex, but Name uses decimal. For example,
                    // address 0x1A gets header "0x1A" and Name "vmNode26", which SelectedNode
                    // parses back as a decimal short.
                    var child = new TreeViewItem()
                    {
                        Header = $"0x{item.ClaimedAddress:X2}",
                        Name = $"vmNode{item.ClaimedAddress}"
                    };

                    // ThreeSwitchVM and SixSwitchVM devices go under the VM group; every other
                    // EcuType goes to Other Nodes.
                    if(item.EcuType == EcuTypes.ThreeSwitchVM)
                    {
                        vm3NodesItem.Items.Add(child); // VM3
                        vm3++;
                    }
                    else if(item.EcuType == EcuTypes.SixSwitchVM)
                    {
                        vm6NodesItem.Items.Add(child); // VM6
                        vm6++;
                    }
                    else
                    {
                        otherNodesRootItem.Items.Add(child); // Custom node
                        other++;
                    }
                }

                // Update group headers via counters
                claimedAddressesRootItem.Header = $"VM Nodes ({vm3 + vm6})";
                vm3NodesItem.Header = $"VM3 Nodes ({vm3})";
                vm6NodesItem.Header = $"VM6 Nodes ({vm6})";
                otherNodesRootItem.Header = $"Other Nodes ({other})";

                return rootItems;
            }
        }

        public ViewModelBase CurrentViewModel
        {
            get{ return currentScreen; }
            set{
                // Raises the notification on every assignment, even when the same view model is
                // set again.
                this.currentScreen = value;
                OnPropertyChanged(nameof(CurrentViewModel));
            }
        }

        // -----------------------------------

        #region Connect commands
        /// <summary>
        /// Handle connect button. Discard old connection if exists and connect, in this way we can guarantee that we have a network object with current settings.
        /// </summary>
        public ICommand ConnectCommand { get; }

        /// <summary>
        /// Disconnects and discards any existing handler and then creates and connects a new one,
        /// so the connection always uses the current config, whatever its previous state.
        /// </summary>
        private void OnConnectConnection()
        {
            if (_networkObject is not null)
            {
                _networkObject.Disconnect();
                _networkObject = null;
            }

            _networkObject = _networkFactory.ObtainNetworkHandler(_netConfig);
            _networkObject.Connect();

            UpdateUISettings();
        }

        /// <summary>
        /// Toggle for connection
        /// </summary>
        public ICommand ConnectToggleCommand { get; }

        /// <summary>
        /// Decides by the live connection state. An existing handler that is not connected is
        /// replaced without calling Disconnect.
        /// </summary>
        private void OnToggleConnection()
        {
            if (IsConnected())
            {
                _logger.LogInformation("Disconnecting from network");

                // Setting the handler to null makes IsConnected false, so ConnectedText reads
                // "Connect" after the refresh.
                _networkObject.Disconnect();
                _networkObject = null;
            }
            else
            {
                _logger.LogInformation("Connecting to network");

                // A fresh handler is obtained on every connect, so it picks up config changes made
                // while disconnected.
                _networkObject = _networkFactory.ObtainNetworkHandler(_netConfig);
                _networkObject.Connect();
            }

            UpdateUISettings();
        }

        /// <summary>
        /// Connect button display text
        /// </summary>
        public string ConnectedText
        {
            get
            {
                // Button text shows the action that the toggle will perform next.
                if(!IsConnected())
                    return "Connect";
                else
                    return "Disconnect";
            }
        }
        #endregion

        #region Scan commands
        /// <summary>
        /// Handle scan button command to re-trigger scanning procedure
        /// </summary>
        public ICommand ScanCommand { get; }

        private void OnScanCommand()
        {
            // Does nothing when no handler exists, for example after a toggle disconnect.
            _networkObject?.Discover();
        }
        #endregion

        /// <summary>
        /// Node selected in DeviceTree
        /// </summary>
        public TreeViewItem SelectedNode
        {
            // Write-only: the view pushes the selection in. The tool and group items have names
            // such as "nodeTreeGroupVM", which fail the parse, so only device items go further.
            set
            {
                // `vmNode{ClaimedAddress}` convert mathing addres
                if (value is null || !short.TryParse(value.Name.Replace("vmNode", ""), out short address))
                    return;

                // Nodes that need to be in blocking sub tree with selecting support
                foreach (var item in Devices)
                {
                    // Every device with this address is passed to OnDeviceSelected. Duplicate
                    // addresses therefore trigger one selection per match, and the last one
                    // becomes the view.
                    if(address == item.ClaimedAddress)
                    {
                        // Update the config screen/tab based on the device type
                        OnDeviceSelected(item);
                    }
                }
            }
        }

        public string AppVersionText
        {
            get
            {
                // Reads the product version from the running assembly's file metadata.
                var location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(location);
                // Drops build metadata after '+': "1.2.3+abc" becomes "v1.2.3". A null
                // ProductVersion gives just "v".
                return "v" + fvi.ProductVersion?.Split('+')[0];
            }
        }

        /// <summary>
        /// Raises NewNodeSelectedEvent before creating the screen. A null from the factory leaves
        /// the current view unchanged. The new view model is assigned before RefreshAsync is
        /// awaited, so it appears first and refreshes afterwards.
        /// </summary>
        private async void OnDeviceSelected(CANNodeModel node)
        {
            if (node == null) return;

            _logger.LogInformation($"Device selected: 0x{node.ClaimedAddress:X2}");

            // create vm nessage only when new VM node is selected
            _deviceRepo.NewNodeSelectedEvent?.Invoke();

            var viewModel = _viewModelFactory.Create(node);

            if (viewModel is null)
                return;

            CurrentViewModel = viewModel;

            if (viewModel is IRefreshableAsync refreshable)
                await refreshable.RefreshAsync();
        }
    }
}

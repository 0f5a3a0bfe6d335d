/*
 * Lists the repository's CAN nodes. Selecting one through ItemSelectedCommand navigates to a view
 * model built for that node, refreshes it when it supports async refresh, and logs the choice.
 * Protocol mirrors the current network config and is re-announced when the provider reports a
 * change.
 */
using CommunityToolkit.Mvvm.Input;
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Network.J1939;
using CALVATOR.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace CALVATOR.ViewModels
{
    public class DeviceListViewModel : ViewModelBase
    {
        private readonly DeviceRepository _deviceRepo;
        private readonly INavigationService _navigator;
        private readonly IViewModelFactory _viewModelFactory;
        private readonly ILogger<DeviceListViewModel> _logger;
        private readonly INetworkConfigProvider _networkConfig;
        private readonly ProgressProvider _progressProvider;


        public ObservableCollection<CANNodeModel> Devices => _deviceRepo.Devices;

        private CANNodeModel? _selectedItem;

        public DeviceListViewModel(
            DeviceRepository data,
            INavigationService navigator,
            IViewModelFactory viewModelFactory,
            ILogger<DeviceListViewModel> logger,
            INetworkConfigProvider networkConfig)
        {
            _deviceRepo = data;
            ItemSelectedCommand = new RelayCommand<CANNodeModel>(OnDeviceSelected);
            _navigator = navigator;
            _viewModelFactory = viewModelFactory;
            _logger = logger;
            // Resolved from the global App.Services rather than injected; GetService yields null
            // if no ProgressProvider is registered.
            _progressProvider = App.Services.GetService<ProgressProvider>();
            _networkConfig = networkConfig;

            // Only the concrete NetworkConfigProvider exposes OnChanged. With any other
            // implementation, Protocol is read once and never re-announced.
            if (_networkConfig is NetworkConfigProvider provider)
            {
                provider.OnChanged += OnNetworkConfigChanged;
            }

        }

        private void OnNetworkConfigChanged()
        {
            OnPropertyChanged(nameof(Protocol));
        }
        /// <summary>
        /// async void because the command takes an Action. Navigation happens before the refresh is
        /// awaited, so the new view is shown first and fills in afterwards.
        /// </summary>
        private async void OnDeviceSelected(CANNodeModel? node)
        {
            if (node is null)
                return;
             
            ViewModelBase viewModel = _viewModelFactory.Create(node);
            _navigator.NavigateTo(viewModel);


            if(viewModel is IRefreshableAsync viewModelAsync)
            {
                await viewModelAsync.RefreshAsync();
            }

            if(node.Name is null)
            {
                _logger.LogDebug("Item selected");
            }
            else
            {
                // The tabulated string is trimmed so surrounding whitespace does not end up in the
                // log line.
                string name = Helpers.ConvertInto.TabulatedString(node.Name).Trim();
                _logger.LogInformation("Device selected: " + name);
            }
        }



        public CANNodeModel? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (value != _selectedItem)
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }



        public ICommand ItemSelectedCommand { get; }

        public Protocol Protocol => _networkConfig.Current.Protocol;
    }




}

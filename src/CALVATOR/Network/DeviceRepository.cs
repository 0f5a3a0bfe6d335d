/*
 * Keeps a WPF-bound list of CAN nodes, sorted by address, in step with the network that the
 * factory returns for the current configuration. FollowNetwork attaches to that network's
 * discovery, removal and disconnect callbacks, after detaching from the network it followed
 * before. Each callback runs its change on the application dispatcher, so the ObservableCollection
 * is only changed there, and then raises OnChanged. When the network disconnects, the list is
 * cleared and the repository subscribes again, which can pick up a different network if the
 * configured protocol has changed.
 */
namespace CALVATOR.Network;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CALVATOR.Devices;
using CALVATOR.Models;
using Microsoft.Extensions.Logging;

public class DeviceRepository
{
    private INetwork? _network;
    private readonly ILogger<DeviceRepository> _logger;
    private readonly INetworkConfigProvider _netConfig;
    private readonly INetworkFactory _networkFactory;

    public ObservableCollection<CANNodeModel> Devices { get; } = [];

    public Action OnChanged;
    public Action NewNodeSelectedEvent;

    public DeviceRepository(INetworkFactory networkFactory, INetworkConfigProvider config, ILogger<DeviceRepository> logger)
    {
        _logger = logger;
        _netConfig = config;
        _networkFactory = networkFactory;
        // Subscribes before the constructor returns, so discoveries are not missed and the handler
        // below can rely on _network being non-null.
        FollowNetwork();

        // A connected network is followed again once it disconnects (OnDisconnected)
        if (config is NetworkConfigProvider provider)
        {
            provider.OnChanged += () =>
            {
                if (!_network!.IsConnected)
                    FollowNetwork();
            };
        }
    }

    private void FollowNetwork()
    {
        if (_network is not null)
        {
            // Detaching first stops a replaced network from still feeding this list, and stops
            // handlers being attached twice when the factory hands back the same instance.
            _network.DeviceDiscovered -= OnDeviceDiscovered;
            _network.DeviceRemoved -= OnDeviceRemoved;
            _network.Disconnected -= OnDisconnected;
        }

        _network = _networkFactory.ObtainNetworkHandler(_netConfig);
        _network.DeviceDiscovered += OnDeviceDiscovered;
        _network.DeviceRemoved += OnDeviceRemoved;
        _network.Disconnected += OnDisconnected;
    }

    private void OnDisconnected()
    {
        // BeginInvoke does not wait, so the clear is queued while FollowNetwork below runs at once
        // on the calling thread.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ClearList();
        });

        FollowNetwork();
    }

    private void OnDeviceDiscovered(CANNodeModel device)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A node whose address is already listed is ignored, so the first node seen at an
            // address stays.
            if (!Devices.Any(d => d.ClaimedAddress == device.ClaimedAddress))
            {
                Devices.Add(device);
                // The list is re-sorted by rebuilding it, so bound views see a clear followed by
                // adds; for example, 0x10 and 0x30 plus a new 0x20 become 0x10, 0x20, 0x30.
                var sorted = Devices.OrderBy(d => d.ClaimedAddress).ToList();
                Devices.Clear();
                foreach (var sortedDevice in sorted)
                {
                    Devices.Add(sortedDevice);
                }
                
                _logger.LogInformation("Adding device 0x" + device.ClaimedAddress.ToString("X2"));
                OnChanged?.Invoke();
            }
        });
    }

    private void OnDeviceRemoved(byte claimedAddress)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Console.WriteLine("Checking for 0x" + claimedAddress.ToString("X2"));
            _logger.LogTrace("Checking for 0x" + claimedAddress.ToString("X2"));
            // Only the first match is removed, which is enough because adds keep addresses unique.
            var matches = Devices.Where(d => d.ClaimedAddress == claimedAddress);
            if (matches != null && matches.Any())
            {
                CANNodeModel toRemove = matches.First();
                _logger.LogInformation("Removing device 0x" + toRemove.ClaimedAddress.ToString("X2"));
                Devices.Remove(toRemove);
                OnChanged?.Invoke();
            }

        });
    }

    public void ClearList()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Devices.Clear();
            OnChanged?.Invoke();
        });
    }
}

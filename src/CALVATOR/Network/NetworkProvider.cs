/*
 * Hands out one network per protocol and creates it on first request. The lock makes concurrent
 * callers asking for the same protocol get the same instance. A cached network keeps the config
 * provider it was built with, whatever provider is passed later. An unknown protocol throws
 * ArgumentException, and nothing is cached for it.
 */
namespace CALVATOR.Network;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using CALVATOR.Models;
using CALVATOR.Plugin;
using CALVATOR.Network.J1939;
using CALVATOR.Network.CanOpen;

public class NetworkProvider : INetworkFactory
{
    private readonly Dictionary<Protocol, INetwork> _networks = new Dictionary<Protocol, INetwork>();
    private IGatewayFactoryProvider _gatewayFactory;
    private readonly ILogger<NetworkProvider> _logger;
    private readonly J1939DeviceTypeResolver _j1939DeviceResolver;
    private readonly CanOpenDeviceTypeResolver _canOpenDeviceResolver;
    private object _networkLock = new object();

    public NetworkProvider(
        IGatewayFactoryProvider gatewayFactory,
        ILogger<NetworkProvider> logger,
        J1939DeviceTypeResolver j1939DeviceResolver,
        CanOpenDeviceTypeResolver canOpenDeviceResolver)
    {
        this._gatewayFactory = gatewayFactory;
        _logger = logger;
        _j1939DeviceResolver = j1939DeviceResolver;
        _canOpenDeviceResolver = canOpenDeviceResolver;
    }

    public INetwork ObtainNetworkHandler(INetworkConfigProvider configProvider)
    {
        var protocol = configProvider.Current.Protocol;
        INetwork? network = null;

        lock (_networkLock)
        {
            if (!_networks.TryGetValue(protocol, out network))
            {
                network = protocol switch
                {
                    Protocol.CanOpen => new CanOpenNetwork(configProvider, _gatewayFactory, _canOpenDeviceResolver),
                    Protocol.J1939 => new J1939Network(configProvider, _gatewayFactory, _j1939DeviceResolver),
                    _ => throw new ArgumentException("Uknown network type.")
                };
                _networks.Add(configProvider.Current.Protocol, network);
            }
        }

        return network;
    }
}

/*
 * Chooses which registered IDeviceService<TModel> handles a request, based on the protocol in the
 * current network configuration. GetService reads that protocol each time it is called. It maps
 * the protocol to a name and returns the first registered service whose concrete class carries a
 * ProtocolAttribute with the same name. An unknown protocol, or a name that no service carries,
 * ends in an exception and never returns null.
 */
using CALVATOR.Helpers;
using CALVATOR.Models;
using CALVATOR.Network;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Reflection;

namespace CALVATOR.Devices.DeviceUtilities
{
    public class DeviceServiceRouter<TModel> : IDeviceServiceRouter<TModel>
    {
        private readonly IServiceProvider _services;
        private readonly INetworkConfigProvider _config;

        public DeviceServiceRouter(IServiceProvider services, INetworkConfigProvider config)
        {
            _services = services;
            _config = config;
        }

        public IDeviceService<TModel> GetService()
        {
            // Reading _config.Current on every call means a protocol change in the configuration
            // applies to the next lookup without building a new router.
            return _config.Current.Protocol switch
            {
                Protocol.CanOpen => ResolveByName("CanOpen"),
                Protocol.J1939 => ResolveByName("J1939"),
                _ => throw new NotSupportedException($"Unsupported protocol: {_config.Current.Protocol}")
            };
        }

        private IDeviceService<TModel> Resolve<TProtocol>() where TProtocol : IProtocolMarker
        {
            return _services.GetServices<IDeviceService<TModel>>()
                .OfType<TProtocol>()
                .Cast<IDeviceService<TModel>>()
                .FirstOrDefault()
                ?? throw new InvalidOperationException("No service found for protocol");
        }

        /// <summary>
        /// Asks the container for every IDeviceService&lt;TModel&gt; registration and checks each
        /// one in order. The first match wins, and every service is resolved even though only one
        /// is used.
        /// </summary>
        private IDeviceService<TModel> ResolveByName(string name)
        {
            var services = _services.GetServices<IDeviceService<TModel>>();

            foreach (var service in services)
            {
                // The attribute is looked up on the runtime type, not on the interface. A service
                // without the attribute gives null here and is skipped.
                var attribute = service.GetType().GetCustomAttribute<ProtocolAttribute>();
                if (attribute?.ProtocolName == name)
                    return service;
            }

            // The message names both the model type and the protocol. For example, a missing J1939
            // switch-pack service reads "No IDeviceService<SwitchPackConfigModel> found for
            // protocol 'J1939'".
            throw new InvalidOperationException($"No IDeviceService<{typeof(TModel).Name}> found for protocol '{name}'");
        }
    }

    /// <summary>
    /// AllowMultiple is false, so a class maps to exactly one protocol name, and the router
    /// compares that name with ordinal string equality.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ProtocolAttribute : Attribute
    {
        public string ProtocolName { get; }

        public ProtocolAttribute(string protocolName)
        {
            ProtocolName = protocolName;
        }
    }
}

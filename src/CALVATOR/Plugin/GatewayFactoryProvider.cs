/*
 * Loads gateway plugin assemblies by gateway type and keeps, per type, the first plugin found and
 * the factory delegate it supplies. LoadPlugins has to run first. After that, Create and
 * CreateConfiguredGateway build gateways through the stored factory, the latter with the type,
 * channel and baud rate of the current network configuration. FindChannels and FindAllChannels
 * query the stored plugins. A type with no stored plugin or factory yields null or an empty list.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALVATOR.Plugin
{
    public class GatewayFactoryProvider : IGatewayFactoryProvider
    {
        private readonly Dictionary<GatewayType, IGatewayPlugin> _plugins;
        private readonly Dictionary<GatewayType, CanGatewayFactory> _factories;
        private readonly INetworkConfigProvider networkConfig;

        public GatewayFactoryProvider(INetworkConfigProvider networkConfig)
        {
            _plugins = new Dictionary<GatewayType, IGatewayPlugin>();
            _factories = new Dictionary<GatewayType, CanGatewayFactory>();
            
            this.networkConfig = networkConfig;
        }

        /// <summary>
        /// The paths are relative, so Assembly.LoadFrom resolves them against the process's current
        /// directory. Types other than Kvaser and Peak map to null.
        /// </summary>
        private static string GetPluginPath(GatewayType type)
        {
            return type switch
            {
                GatewayType.Kvaser => Path.Combine("..", "plugins", "KvaserGateway.dll"),
                GatewayType.Peak => Path.Combine("..", "plugins", "PeakGateway.dll"),
                _ => null
            };
        }

        /// <summary>
        /// Repeated calls overwrite the entries for a type that loads again. A type whose load
        /// fails keeps any earlier entry, since nothing is ever removed.
        /// </summary>
        public void LoadPlugins(List<GatewayType> types)
        {
            foreach (GatewayType t in types)
            {
                List<IGatewayPlugin>? plugins = null;
                switch (t)
                {
                    case GatewayType.Kvaser:
                        plugins = PluginLoader.LoadPlugin([
                                    GetPluginPath(t)
                                ]);

                            break;
                    case GatewayType.Peak:
                            plugins = PluginLoader.LoadPlugin([
                                    GetPluginPath(t)
                                ]);

                            break;
                    // Unhandled types leave plugins null, so nothing is stored for them.
                    default:
                        break;
                }

                // Only the first plugin found in the assembly is kept; any others are ignored.
                var p = plugins?.FirstOrDefault(); // Works for null or empty lists
                var f = p?.GetFactory();

                if (p is not null)// Dictionary for creating Gateways
                    _plugins[t] = p;
                // A plugin can be stored without a factory. In that case FindChannels answers for
                // the type while Create returns null.
                if (f is not null)
                    _factories[t] = f; 
            }
        }

        public CanGatewayFactory? GetFactory(GatewayType type)
        {
            return _factories.TryGetValue(type, out var factory) ? factory : null;
        }

        public ICanGateway? Create(GatewayType type, uint channel, BaudRate rate)
        {
            return GetFactory(type)?.Invoke(channel, rate);
        }
        public ICanGateway? CreateConfiguredGateway()
        {
            // Returns null when the configured gateway type has no stored factory.
            return GetFactory(networkConfig.Current.GatewayType)?.Invoke(
                networkConfig.Current.Channel, networkConfig.Current.BaudRate);
        }
        public IReadOnlyList<CanChannelInfo> FindChannels(GatewayType type)
        {
            // Exceptions thrown by the plugin are swallowed and reported as no channels, the same
            // as for a type that never loaded.
            try
            {
                if (_plugins.TryGetValue(type, out var plugin))
                    return plugin.FindChannels();
            }
            catch (Exception)
            {
            }
            return Array.Empty<CanChannelInfo>();
        }
        public IReadOnlyList<GatewayInfo> FindAllChannels()
        {
            // Returns every loaded gateway that has channels

            List<GatewayInfo> gateway = new List<GatewayInfo>();

            // A plugin that throws or reports zero channels is left out. An empty result therefore
            // does not mean that no plugins are loaded.
            foreach (var kvp in _plugins)
            {
                try
                {
                    var channels = _plugins[kvp.Key]?.FindChannels();

                    if (channels is not null && channels.Count > 0)
                        gateway.Add(new GatewayInfo { Channels = channels, Type = kvp.Key });
                }
                catch (Exception)
                {
                }
            }
            return gateway;
        }
    }
}

/*
 * Holds the current network configuration. It starts from Peak gateway, channel 0, 250K baud and
 * J1939, and replaces these from a JSON file at Filepath when one can be read. Update swaps in a
 * new instance and raises OnChanged, while ToolAddressUpdated only raises OnChangedToolAddress.
 * Save writes whatever config it is given without touching Current. Save and Load log the file and
 * JSON errors they catch instead of throwing, which leaves the previous state in place.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Network;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

namespace CALVATOR.Models
{
    public class NetworkConfigProvider : INetworkConfigProvider
    {
        public NetworkConfig Current => _current;

        private NetworkConfig _current;
        
        public Action OnChanged;
        public Action OnChangedToolAddress;
        public string Filepath;

        private readonly ILogger<NetworkConfigProvider> _logger;
        
        public NetworkConfigProvider(string filepath, ILogger<NetworkConfigProvider> logger)
        {
            _current = new NetworkConfig();
            _current.BaudRate = BaudRate.Baud250K;
            _current.Channel = 0U;
            _current.GatewayType = GatewayType.Peak;
            _current.Protocol = Protocol.J1939;
            
            Filepath = filepath;

            _logger = logger;
            // Load runs before any handler can be attached to OnChanged, so a file that loads
            // successfully replaces the defaults without notifying anyone.
            Load();
        }
        
        public void Update(NetworkConfig updated, bool force = false)
        {
            // The != comparison decides whether the config is treated as changed. force replaces
            // it and notifies even when the two compare as equal.
            if (_current != updated || force)
            {
                _current = updated;
                OnChanged?.Invoke();
            }
        }

        public void ToolAddressUpdated()
        {
            OnChangedToolAddress?.Invoke();
        }
        
        public void Save(NetworkConfig config)
        {
            try
            {
                using FileStream stream = File.Create(Filepath);

                // File.Create truncates an existing file before the new JSON is written.
                JsonSerializer.Serialize(stream, config);
            }
            catch (UnauthorizedAccessException e)
            {
                _logger.LogError("Error Saving Network Config File. UnauthorizedAccessException. {0}", e.Message);
            }
            catch (IOException e)
            {
                _logger.LogError("Error Saving Network Config File. IOException. {0}", e.Message);
            }
            catch (ArgumentException e)
            {
                _logger.LogError("Error Saving Network Config File. ArgumentException. {0}", e.Message);
            }
        }

        public void Load()
        {
            if (File.Exists(Filepath))
            {
                try
                {
                    using FileStream stream = File.OpenRead(Filepath);
                    var settings = JsonSerializer.Deserialize<NetworkConfig>(stream);

                    // A file containing JSON null deserializes to null and is ignored, keeping the
                    // current configuration, just as a missing file is skipped.
                    if (settings != null)
                    {
                        Update(settings);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    _logger.LogError("Error Loading Network Config File. UnauthorizedAccessException. {0}", e.Message);
                }
                catch (IOException e)
                {
                    _logger.LogError("Error Loading Network Config File. IOException. {0}", e.Message);
                }
                catch (ArgumentNullException e)
                {
                    _logger.LogError("Error Loading Network Config File. ArgumentNullException. {0}", e.Message);
                }
                catch (NotSupportedException e)
                {
                    _logger.LogError("Error Loading Network Config File. NotSupportedException. {0}", e.Message);
                }
                catch (JsonException e)
                {
                    _logger.LogError("Error Loading Network Config File. JsonException. {0}", e.Message);
                }
            }
        }
    }
}

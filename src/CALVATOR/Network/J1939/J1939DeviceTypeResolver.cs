/*
 * Identifies the switch-module variant of a newly seen J1939 node and writes it onto the node
 * model. Only nodes whose NAME carries manufacturer code 741 and whose software version text
 * contains a fixed marker are queried. For those nodes the code first reads the set PGN over the
 * gateway, then uses that PGN to read the module status. It then maps the reported device type to
 * an ECU type.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Converters;
using CALVATOR.Devices;
using CALVATOR.Helpers;
using CALVATOR.Models;
using Microsoft.Extensions.Logging;


namespace CALVATOR.Network.J1939
{
    public class J1939DeviceTypeResolver : IDeviceTypeResolver
    {
        

        private readonly ILogger _logger;
        private const int J1939AldaroManufacturerNumber = 741;


        public J1939DeviceTypeResolver(ILogger<J1939DeviceTypeResolver> logger)
        {
            _logger = logger;

        }



        /// <summary>
        /// Returns true only when an ECU type other than Unknown was assigned. It returns false on
        /// any null argument, a non-matching node or a failed read. Manufacturer and ModelID are
        /// set before the reads, so they stay on the node even when the result is false.
        /// </summary>
        public bool TryDetermineType(ICanGateway gw, NetworkConfig config, CANNodeModel node)
        {

            if (node == null || node.Name == null || gw == null || config == null)
                return false;

            bool success = false;


         
            if (node.Name.ManufacturerCode == J1939AldaroManufacturerNumber && node.SW_Version.Contains("VOCM"))
            {
                node.Manufacturer = "Aldaro";
                node.ModelID = "NextGenVM";

                // Each read is passed a limit of 5 attempts, 100 ms apart. The status read needs
                // the SetPGN value returned here, so the two reads must run in this order.
                var pgnResult = RetryHelper.TryUntilSuccess(
                    action: () => J1939SwitchReaders.ReadSetPGN(gw, config.Address, node.ClaimedAddress),
                    successCondition: r => r.IsSuccess,
                    maxAttempts: 5,
                    delay: TimeSpan.FromMilliseconds(100)
                );

                if (pgnResult != null && pgnResult.IsSuccess)
                {
                    var statusResult = RetryHelper.TryUntilSuccess(
                        action: () => J1939SwitchReaders.ReadSwitchModuleStatus(gw, pgnResult.Value.SetPGN, config.Address, node.ClaimedAddress),
                        successCondition: r => r.IsSuccess,
                        maxAttempts: 5,
                        delay: TimeSpan.FromMilliseconds(100)
                    );
                    if (statusResult != null && statusResult.IsSuccess)
                    {
                        var record = statusResult.Value;

                        // Six- and three-switch device types map to their ECU types. Any other
                        // value yields Unknown, which makes the method report failure.
                        EcuTypes ecuType = record.Type switch
                        {
                            DeviceType.SixSwitches => EcuTypes.SixSwitchVM,
                            DeviceType.ThreeSwitches => EcuTypes.ThreeSwitchVM,
                            _ => EcuTypes.Unknown
                        };

                        node.EcuType = ecuType;
                        success = ecuType != EcuTypes.Unknown ;

                        var formatter = new SWVersionConverter();
                        var formattedSwNumber = (string)formatter.Convert(node.SW_Version, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture);
                        _logger.LogInformation($"Device {formattedSwNumber} at 0x{node.ClaimedAddress:X2} is device type {node.EcuType}");

                    }
                }
            }



            return success;
        }
    }
}

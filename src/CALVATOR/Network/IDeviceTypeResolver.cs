/*
 * Contract that tries to determine a CAN node's device type using a gateway and network
 * configuration.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Models;

namespace CALVATOR.Network
{
    public interface IDeviceTypeResolver
    {
        bool TryDetermineType(ICanGateway gw, NetworkConfig config, CANNodeModel node);
    }
}

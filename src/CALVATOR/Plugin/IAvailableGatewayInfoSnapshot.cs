/*
 * Contract returning a read-only list of available CAN gateways.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Models;

namespace CALVATOR.Plugin
{
    public interface IAvailableGatewayInfoSnapshot
    {
        IReadOnlyList<GatewayInfo> GetAvailableGateways();
    }
}

/*
 * Contract that builds a network handler from a network configuration provider.
 */
using CALVATOR.Models;

namespace CALVATOR.Network
{
    public interface INetworkFactory
    {
        INetwork ObtainNetworkHandler(INetworkConfigProvider config);
    }
}

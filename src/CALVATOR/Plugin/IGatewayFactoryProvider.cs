/*
 * Contract for loading gateway plugins, finding their channels, and creating CAN gateways by type,
 * channel and baud rate, or from configuration.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Models;

namespace CALVATOR.Plugin;

public interface IGatewayFactoryProvider
{
    CanGatewayFactory GetFactory(GatewayType type);
    ICanGateway Create(GatewayType type, uint channel, BaudRate rate);
    ICanGateway CreateConfiguredGateway();
    void LoadPlugins(List<GatewayType> types);
    IReadOnlyList<CanChannelInfo> FindChannels(GatewayType type);
    IReadOnlyList<GatewayInfo> FindAllChannels();
}

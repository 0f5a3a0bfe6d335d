/*
 * Caches the list of gateways that have channels, as returned by the factory provider's
 * FindAllChannels. The list is filled on first read and again after Invalidate or an explicit
 * Refresh. Every read and write of the cached list happens under one lock.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Models;
using System.Collections.Generic;


namespace CALVATOR.Plugin
{
    public class AvailableGatewayInfoSnapshot : IAvailableGatewayInfoSnapshot
    {
        private readonly IGatewayFactoryProvider _factory;
        private IReadOnlyList<GatewayInfo> _availableGateways = null;
        private readonly object _sync = new();
        public AvailableGatewayInfoSnapshot(IGatewayFactoryProvider factory)
        {
            _factory = factory;
        }
        public IReadOnlyList<GatewayInfo>? GetAvailableGateways()
        {
            lock (_sync)
            {
                if (_availableGateways == null)
                    Refresh();
                return _availableGateways;
            }
        }
        public void Refresh()
        {
            lock (_sync)
            {
                _availableGateways = _factory.FindAllChannels();
            }
        }
        public void Invalidate()
        {
            lock (_sync)
            {
                _availableGateways = null;
            }
        }
    }
}

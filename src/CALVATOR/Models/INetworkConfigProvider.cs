/*
 * Holds the current network configuration and lets callers update, save and reload it.
 */
namespace CALVATOR.Models
{
    public interface INetworkConfigProvider
    {
        NetworkConfig Current { get; }
        void Update(NetworkConfig updated, bool force = false);
        void ToolAddressUpdated();
        void Save(NetworkConfig config);
        void Load();
    }
}

/*
 * Contract for a CAN network handler that discovers and enumerates nodes, connects and
 * disconnects, and offers settable callbacks for found or removed nodes plus a Disconnected event.
 */
using System.Collections.ObjectModel;
using CALVATOR.Devices;

namespace CALVATOR.Network
{
    public interface INetwork
    {
        void Discover();
        ObservableCollection<CANNodeModel> EnumerateDevices();
        Task<ObservableCollection<CANNodeModel>> EnumerateDevicesAsync();
        void Connect();
        void Disconnect();

        Action<CANNodeModel>? DeviceDiscovered { get; set; }
        Action<byte>? DeviceRemoved { get; set; }

        bool IsConnected { get; }
        event Action Disconnected;
    }
}

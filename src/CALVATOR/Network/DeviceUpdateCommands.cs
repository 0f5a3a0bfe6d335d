/*
 * Commands for changing a device list: add a device, remove one, or clear it.
 */
namespace CALVATOR.Network
{
    public enum DeviceUpdateCommands
    {
        AddDevice,
        RemoveDevice,
        ClearList
    }
}

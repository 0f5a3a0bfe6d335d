/*
 * Pairs a node address with an update command, and converts implicitly to and from a (byte,
 * command) tuple, so either form can be passed.
 */
namespace CALVATOR.Network;

internal record struct DeviceStateUpdate<TDeviceInfo>(byte Address, DeviceUpdateCommand<TDeviceInfo> Command)
{
    public static implicit operator (byte, DeviceUpdateCommand<TDeviceInfo>)(DeviceStateUpdate<TDeviceInfo> value)
    {
        return (value.Address, value.Command);
    }

    public static implicit operator DeviceStateUpdate<TDeviceInfo>((byte, DeviceUpdateCommand<TDeviceInfo>) value)
    {
        return new DeviceStateUpdate<TDeviceInfo>(value.Item1, value.Item2);
    }
}

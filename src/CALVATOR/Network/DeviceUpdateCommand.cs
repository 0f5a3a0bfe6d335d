namespace CALVATOR.Network;

/// <summary>
/// Represents an action to perform on device repository.
/// </summary>
/// <typeparam name="TDeviceInfo">
/// Specific type of network data. E.g. Name or DeviceDetailsResponse.
/// </typeparam>
public class DeviceUpdateCommand<TDeviceInfo>
{
    /// <summary>
    /// The <see cref="DeviceRepository"/> command to perform, such as
    /// add or remove a node/device from the repository.
    /// </summary>
    public DeviceUpdateCommands Command { get; set; }

    /// <summary>
    /// Network specific information for the device. E.g. Name (J1939) or DeviceDetailsResponse (CanOpen).
    /// </summary>
    public TDeviceInfo Name { get; set; }

    /// <summary>
    /// The node identifier/address of the device to perform
    /// the command on.
    /// </summary>
    public byte Address { get; set; }

    public DeviceUpdateCommand(byte address, DeviceUpdateCommands cmd, TDeviceInfo name)
    {
        Command = cmd;
        Name = name;
        Address = address;
    }

    /// <summary>
    /// Leaves Name at its default, which is null for reference types; an AddDevice built this way
    /// is dropped by ProcessDeviceUpdates, so use it for RemoveDevice.
    /// </summary>
    public DeviceUpdateCommand(byte address, DeviceUpdateCommands cmd)
    {
        Command = cmd;
        // The null-forgiving operator only silences the nullable warning, so Name can still be
        // null here.
        Name = default(TDeviceInfo)!;
        Address = address;
    }
}

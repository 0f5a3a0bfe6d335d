/*
 * Empty marker interfaces; IJ1939Protocol extends IProtocolMarker and adds no members.
 */
namespace CALVATOR.Devices.DeviceUtilities
{
    public interface IProtocolMarker
    {
    }

    public interface IJ1939Protocol : IProtocolMarker
    {
    }
}

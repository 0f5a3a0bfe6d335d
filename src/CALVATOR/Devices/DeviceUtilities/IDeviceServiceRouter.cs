/*
 * Contract for choosing the device service that handles a given model type.
 */
using CALVATOR.Helpers;

namespace CALVATOR.Devices.DeviceUtilities
{
    public interface IDeviceServiceRouter<TModel>
    {
        IDeviceService<TModel> GetService();
    }
}

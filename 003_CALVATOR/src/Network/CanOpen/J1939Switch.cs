using CALVATOR.CommonContracts;
using CALVATOR.Models;

namespace CALVATOR.Helpers
{
    public partial class J1939Switch : ISwitchDeviceDataProvider
    {
    }
}

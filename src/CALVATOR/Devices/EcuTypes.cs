/*
 * Names the three-switch and six-switch ECU variants, plus an Unknown value.
 */
namespace CALVATOR.Devices
{
    public enum EcuTypes
    {
        ThreeSwitchVM,
        SixSwitchVM,
        Unknown
    }
}

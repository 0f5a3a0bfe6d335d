/*
 * Two backlight LED states; ClearLED is the default zero value.
 */
namespace CALVATOR.Models
{
    public enum BacklightLEDStatus
    {
        ClearLED,
        SetBacklight
    }
}

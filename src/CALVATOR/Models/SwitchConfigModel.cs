/*
 * Holds one switch's type and the states of its two backlight LED channels, stored through the
 * change-tracking base via Get and Set. IsChannel1On and IsChannel2On map those states to
 * booleans: any value other than SetBacklight reads as off, and setting false writes ClearLED.
 */
namespace CALVATOR.Models;

public class SwitchConfigModel : ChangeTrackingModelBase
{
    public BacklightLEDStatus BackLightLEDChannel1
    {
        get => Get<BacklightLEDStatus>();
        set => Set(value);
    }

    public BacklightLEDStatus BackLightLEDChannel2
    {
        get => Get<BacklightLEDStatus>();
        set => Set(value);
    }
    
    public SwitchType Type
    {
        get => Get<SwitchType>();
        set => Set(value);
    }
    
    /// <summary>
    /// Number is a plain property, so it is not change-tracked. It drives the label and the radio
    /// group name.
    /// </summary>
    public int Number { get; set; }

    public string NumberString => $"Switch {Number}";

    public string RadioGroupName => $"radioGroup_{Number}";

    public bool IsChannel1On
    {
        get => BackLightLEDChannel1 == BacklightLEDStatus.SetBacklight;
        set => BackLightLEDChannel1 = value ? BacklightLEDStatus.SetBacklight : BacklightLEDStatus.ClearLED;
    }
    
    public bool IsChannel2On
    {
        get => BackLightLEDChannel2 == BacklightLEDStatus.SetBacklight;
        set => BackLightLEDChannel2 = value ? BacklightLEDStatus.SetBacklight : BacklightLEDStatus.ClearLED;
    }

    public SwitchConfigModel(int number)
    {
        Number = number;
    }
}

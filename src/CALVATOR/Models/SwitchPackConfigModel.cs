/*
 * Collects the state read from one switch pack: identity strings, addresses, mode and type,
 * brightness and message settings, and the per-switch models. Properties routed through Get and
 * Set in the change-tracking base can be compared with earlier values; plain auto-properties such
 * as the arrays, lists and flags are not tracked. AddSwitchType and AddBacklightStatus fold
 * decoded device lists into Switches and size the work from VmType, so VmType needs to be set
 * before either is called.
 */
namespace CALVATOR.Models;

public class LogicalChannel
{
    public FunctionIndicator LogicalChannelIndicator { get; set; }
    public LogicalChannelStatus LogicalChannelStatus { get; set; }
    public BacklightLEDStatus BacklightLED { get; set; }

    public LogicalChannel(FunctionIndicator ind, LogicalChannelStatus st, BacklightLEDStatus led)
    {
        LogicalChannelIndicator = ind;
        LogicalChannelStatus = st;
        BacklightLED = led;
    }
}

public class SwitchPackConfigModel : ChangeTrackingModelBase
{
    public string VmSWIDString { get; set; } = string.Empty;

    public string VmECUIDString { get; set; } = string.Empty;

    public byte VmClaimedAddress
    {
        get => Get<byte>();
        set => Set(value);
    }
    
    public byte VmProgrammedAddress
    {
        get => Get<byte>();
        set => Set(value);
    }

    public int VmSerialNumber
    {
        get => Get<int>();
        set => Set(value);
    }

    public int VmManufacturer
    {
        get => Get<int>();
        set => Set(value);
    }

    public int VmSWVersionInt
    {
        get => Get<int>();
        set => Set(value);
    }

    public List<LogicalChannel> LogicalChannels { get; set; } = new List<LogicalChannel>();

    public DeviceType VmType
    {
        get => Get<DeviceType>();
        set => Set(value);
    }

    public DeviceMode VmMode
    {
        get => Get<DeviceMode>();
        set => Set(value);
    }

    public LogicalChannelStatus[] VmLogicalChannelStatus { get; set; }

    public int[] VmRelayOutputControlStatus { get; set; }

    public int VmBacklightBrightnessPercentage
    {
        get => Get<int>();
        set => Set(value);
    }

    public int VmFunctionIndBrightnessPercentage
    {
        get => Get<int>();
        set => Set(value);
    }

    public List<SwitchConfigModel> Switches { get; set; } = new List<SwitchConfigModel>();

    public int VmDefaultIntensityBacklight
    {
        get => Get<int>();
        set => Set(value);
    }

    public int VmDefaultIntensityFunctionInd
    {
        get => Get<int>();
        set => Set(value);
    }

    public int VmPeriodicMsgPGN
    {
        get => Get<int>();
        set => Set(value);
    }

    public int VmStatusQueryMsgPGN
    {
        get => Get<int>();
        set => Set(value);
    }

    /// <summary>
    /// Reads the previous value that the base recorded for VmStatusQueryMsgPGN.
    /// </summary>
    public int VmStatusQueryMsgPGNPrevious => GetPreviousValue<int>(nameof(VmStatusQueryMsgPGN));

    public bool ParametersModified { get; set; }

    public bool J1939KVBusInitialized { get; set; }

    public short[] LEDTypeIndicator { get; set; }

    public byte[] LEDTypeBacklight { get; set; }

    public byte VmAutoSleepEnabled
    {
        get => Get<byte>();
        set => Set(value);
    }

    public byte VmOrientation
    {
        get => Get<byte>();
        set => Set(value);
    }

    public byte VmBaudRate
    {
        get => Get<byte>();
        set => Set(value);
    }

    /// <summary>
    /// Returns if any switch has unsaved changes.
    /// </summary>
    public bool HaveAnySwitchesChanged()
    {
        // Only the switch models are checked, not this model's own tracked properties.
        return Switches.Any(s => s.IsAnyPropertyChanged());
    }

    /// <summary>
    /// Adds a list of switch types to Switches list
    /// </summary>
    internal void AddSwitchType(List<SwitchType> switchTypeList)
    {
        if (Switches == null)
            Switches = new List<SwitchConfigModel>();

        // Six-switch devices fill six entries and every other type fills three. switchTypeList
        // must hold at least that many, which the six-entry list from ReadPhysicalSwitchType
        // always does.
        int n = VmType == DeviceType.SixSwitches ? 6 : 3;
        int index;
        SwitchConfigModel newSwitch;
        for (index = 0; index < n; ++index)
        {
            // An existing switch keeps its object and number and only gets the new type. A missing
            // one is appended and numbered index plus one. Entries beyond n are left as they are.
            if (Switches.Count > index)
            {
                Switches[index].Type = switchTypeList[index];
            }
            else
            {
                newSwitch = new SwitchConfigModel(index + 1)
                {
                    Type = switchTypeList[index]
                };
                Switches.Add(newSwitch);
            }
        }
    }

    internal void AddBacklightStatus(List<BacklightLEDStatus> backlightLEDStatuses)
    {
        // An empty list is rejected up front. Any other list still needs at least two entries per
        // processed switch.
        if (backlightLEDStatuses.Count == 0)
        {
            throw new ArgumentException("List of backlight statuses can't be empty", nameof(backlightLEDStatuses));
        }

        if (Switches == null)
            Switches = new List<SwitchConfigModel>();

        int n = VmType == DeviceType.SixSwitches ? 6 : 3;
        int index;
        SwitchConfigModel newSwitch;
        for (index = 0; index < n; ++index)
        {
            if (Switches.Count > index)
            {
                SwitchConfigModel switchConfigModel = Switches[index];
                // Switch k takes entries 2(k-1) and 2(k-1)+1. With the one-bit-per-entry list from
                // ReadBacklightLEDStatus, switch 2 therefore uses bits 2 and 3.
                switchConfigModel.BackLightLEDChannel1 = backlightLEDStatuses[index * 2];
                switchConfigModel.BackLightLEDChannel2 = backlightLEDStatuses[index * 2 + 1];
            }
            else
            {
                newSwitch = new SwitchConfigModel(index + 1)
                {
                    BackLightLEDChannel1 = backlightLEDStatuses[index * 2],
                    BackLightLEDChannel2 = backlightLEDStatuses[index * 2 + 1]
                };

                Switches.Add(newSwitch);
            }
        }
    }
}

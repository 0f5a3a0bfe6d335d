using CALVATOR.Devices;
using CALVATOR.Models;

namespace CALVATOR.Helpers
{
    /// <summary>
    /// Result of a configuration write; Success is 0, the default value.
    /// </summary>
    public enum ConfigurationCodes
    {
        Success,
        Failed
    }

    /// <summary>
    /// Non-generic interface for device service
    /// </summary>
    public interface IDeviceService
    {
        
        /// <summary>
        /// Lets callers use any device service without knowing its model type; results come back
        /// typed as object.
        /// </summary>
        Task<object> ReadConfigurationAsync(CANNodeModel node);
        object ReadConfiguration(CANNodeModel node);
        ConfigurationCodes WriteConfiguration(CANNodeModel node, object deviceModel);
        Task<ConfigurationCodes> WriteConfigurationAsync(CANNodeModel node, object deviceModel);

        /// <summary>
        /// Problem messages collected by the service; it can be read and replaced.
        /// </summary>
        List<string> Problems { get; set; }
    }

    /// <summary>
    /// Generic interface for device service
    /// </summary>
    public interface IDeviceService<T> : IDeviceService
    {
        
        /// <summary>
        /// This has the same parameters as the non-generic read, so it hides that read. Calls made
        /// through IDeviceService still reach the object-returning version.
        /// </summary>
        Task<ConfigDataReadRequestResult<T>> ReadConfigurationAsync(CANNodeModel node);
        ConfigDataReadRequestResult<T> ReadConfiguration(CANNodeModel node);
        /// <summary>
        /// These write methods take T instead of object. They add overloads and do not hide the
        /// non-generic writes.
        /// </summary>
        ConfigurationCodes WriteConfiguration(CANNodeModel node, T deviceModel);
        Task<ConfigurationCodes> WriteConfigurationAsync(CANNodeModel node, T deviceModel);
    }

    /// <summary>
    /// An interface to display the configuration data as expected
    /// </summary>
    public interface ISwitchDeviceDataProvider 
    {
        /// <summary>
        /// Returns the J1939 claimed address
        /// </summary>
        byte GetClaimedAddress();

        /// <summary>
        /// Returns the switch program
        /// or reprogrammed address
        /// </summary>
        byte GetProgrammedAddress();

        /// <summary>
        /// Returns the serial number of the switch
        /// </summary>
        int GetSerialNumber();

        /// <summary>
        /// Returns the manufacturer code
        /// </summary>
        int GetManufacturer();

        /// <summary>
        /// Returns the firmware for the product
        /// </summary>
        int GetSoftwareVersion();

        /// <summary>
        /// Returns the software ID of the devices
        /// </summary>
        string GetSoftwareID();

        /// <summary>
        /// Unique part number for the product.
        /// </summary>
        string GetECUID();

        /// <summary>
        /// Returns the device type either 6 switch VM or 3 switch VM
        /// </summary>
        int GetDeviceType();

        int GetDeviceMode();

        IReadOnlyList<LogicalChannel> GetLogicalChannels();

        int[] GetLogicalChannelStatus();

        int[] GetRelayOutputControlStatus();

        int GetBacklightBrightness();

        int GetFunctionIndicatorBrightness();

        int GetDefaultBacklightIntensity();

        int GetDefaultFunctionIndicatorIntensity();

        /// <summary>
        /// PGN values are ints because J1939 parameter group numbers do not fit in a byte.
        /// </summary>
        int GetPeriodicMessagePGN();

        int GetStatusQueryMessagePGN();

        IReadOnlyList<SwitchConfigModel> GetSwitches();

        bool IsParametersModified();

        bool IsJ1939KVBusInitialized();

        short[] GetLEDTypeIndicator();

        byte[] GetLEDTypeBacklight();

        byte GetAutoSleepEnabled();

        byte GetOrientation();

        byte GetBaudRate();
    }
}

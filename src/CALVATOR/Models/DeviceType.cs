namespace CALVATOR.Models
{
    /// <summary>
    /// The switch module is available in two versions. one version will have three connectors and can
    /// handle six switches. Another version will have two connectors and can take 3 switches. Same product appears
    /// in different packages.
    /// </summary>
    public enum DeviceType : byte
    {
        /// <summary>
        /// Byte codes for each device; SixSwitches is 0, so a default DeviceType means six
        /// switches.
        /// </summary>
        SixSwitches = 0x00,
        ThreeSwitches = 0x01 ,
        Reserved = 0x02,
        NotAvailable = 0x03
    }
}

namespace CALVATOR.Models
{
    /// <summary>
    /// The ECUs will be in either one of the five modes. 
    /// </summary>
    public enum DeviceMode : byte
    {
        /// <summary>
        /// Explicit byte codes; 0x04 is not assigned to any mode.
        /// </summary>
        BootMode = 0x00,
        RunMode = 0x01,
        SleepMode = 0x02,
        DiagnosticsTest = 0x03,
        ConfigMode = 0x05
    }
}

/*
 * Control-byte values placed in byte 0 of the switch module's J1939 messages, selecting which
 * setting is read or written.
 */
namespace CALVATOR.Network.J1939
{
    public class J1939VmSwitchControlBytes
    {
        public const byte SET_BAUD_RATE = 0xEA;
        public const byte SERIAL_NUMBER = 0xEE;
        public const byte PROGRAMMED_ADDRESS = 0xE1;
        public const byte PHYSICAL_SWITCH_TYPES = 0xCA;
        public const byte VM_ORIENTATION_OPTION = 0xC2;
        public const byte VM_AUTO_SLEEP_OPTION_BYTE = 0xEB;
        public const byte BACKLIGHT_STATUS = 0xCD;
        public const byte DEFAULT_FUNC_INTENSITY_ALL_CHANNELS = 0x84;
        public const byte DEFAULT_INTENSITY_ALL_CHANNELS = 0x85;
        /// <summary>
        /// The mode values share the byte range of the control bytes but are a separate set of
        /// values from the other constants.
        /// </summary>
        public const byte BOOT_MODE = 0x00;
        public const byte RUN_MODE = 0x01;
        public const byte SLEEP_MODE = 0x02;
        public const byte DIAGNOSTIC_MODE = 0x03;
        public const byte CONFIGURATION_MODE = 0x05;
        public const byte SET_PGN = 0xCC;
    }
}

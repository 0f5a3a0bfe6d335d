using CALVATOR.CommonContracts;
using CALVATOR.Models;
using CALVATOR.Network.J1939;
using CALVATOR.Services;
using static CALVATOR.Network.J1939.J1939MessageHelper;
using static CALVATOR.Network.J1939.J1939VmSwitchControlBytes;

namespace CALVATOR.Helpers
{
    /// <summary>
    /// Utility class for reading and parsing switch-related J1939 messages.
    /// </summary>
    public static class J1939SwitchReaders
    {
        /// <summary>
        /// Sends a request for Manufacturer Serial Number (0xEE) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a 16-bit value representing the serial number of the switch.
        /// </remarks>
        public static ConfigDataReadRequestResult<ushort> ReadSerialNumber(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            // sourceAddress is the local address from the network config, as the builder passes
            // it, and targetAddress is the switch; the serial number is decoded as 16 bits.
            return J1939Protocol.ReadAndDecodePGN<ushort>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, SERIAL_NUMBER,
            J1939SwitchMessageDecoders.DecodeUInt16FromProprietary);
        }

        /// <summary>
        /// Sends a request for Baud Rate (0xEA) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns an enumerated byte representing the baud rate.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadBaudRate(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, SET_BAUD_RATE, J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }

        /// <summary>
        /// Sends a request for Programmed Address (0xE1) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a byte value representing the programmed address of the switch.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadProgrammedAddress(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, PROGRAMMED_ADDRESS,
            J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }


        /// <summary>
        /// Sends a request for physical Switch Type (0xCA) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a list of SwitchType enums representing the modules attached to the switch.
        /// </remarks>
        /// <returns>Returns the list of type of logical channels (Values from the class SwitchType)</returns>
        public static ConfigDataReadRequestResult<List<SwitchType>> ReadPhysicalSwitchTypes(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<List<SwitchType>>(
                connection, sourceAddress, targetAddress, PROPRIETARY_PGN, PHYSICAL_SWITCH_TYPES,
                J1939SwitchMessageDecoders.DecodeSwitchTypeFromProprietary);
        }


        /// <summary>
        /// Sends a request for Switch Module Status on the given PGN and decodes all logical channels' status.
        /// </summary>
        /// <remarks>
        /// Returns a SwitchStatusRecord containing type, mode, brightness, and channel statuses.
        /// </remarks>
        public static ConfigDataReadRequestResult<SwitchStatusRecord> ReadSwitchModuleStatus(ICanGateway connection, int pgn, byte sourceAddress, byte targetAddress)
        {
            // The PGN comes from the caller instead of PROPRIETARY_PGN and no control byte is
            // passed; checked throws OverflowException for a negative pgn.
            return J1939Protocol.ReadAndDecodePGN<SwitchStatusRecord>(
                    connection,
                    sourceAddress,
                    targetAddress,
                    checked((uint)pgn),
                    null,
                    J1939SwitchMessageDecoders.DecodeSwitchStatusMessage);
        }

        /// <summary>
        /// Sends a request for Orientation of switch value (0xC2) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a byte value representing the orientation of the switch.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadSwitchOrientation(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, VM_ORIENTATION_OPTION,
            J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }

        /// <summary>
        /// Sends a request for switch AutoSleep value (0xEB) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a byte value representing the auto-sleep setting of the switch.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadSwitchAutoSleep(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, VM_AUTO_SLEEP_OPTION_BYTE,
            J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }

        /// <summary>
        /// Sends a request for backlight LED status (0xCD) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a list of BacklightLEDStatus records representing the status of each LED.
        /// </remarks>
        public static ConfigDataReadRequestResult<List<BacklightLEDStatus>> ReadSwitchBacklightLEDStatus(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<List<BacklightLEDStatus>>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, BACKLIGHT_STATUS,
            J1939SwitchMessageDecoders.DecodeBacklightStatus);
        }

        /// <summary>
        /// Sends a request for default backlight intensity (0x85) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a byte value representing the default backlight intensity.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadDefaultLEDBrightness(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, DEFAULT_INTENSITY_ALL_CHANNELS,
            J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }

        /// <summary>
        /// Sends a request for default function intensity (0x84) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a byte value representing the default function intensity.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadDefaultFunctionLEDBrightness(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, DEFAULT_FUNC_INTENSITY_ALL_CHANNELS,
            J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }

        /// <summary>
        /// Sends a request for set PGN (0xCC) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a tuple containing the set PGN and timer PGN.
        /// </remarks>
        public static ConfigDataReadRequestResult<(int SetPGN, int TimerPGN)> ReadSetPGN(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            // Tuple order is (SetPGN, TimerPGN); the builder stores SetPGN as the status-query PGN
            // that ReadSwitchModuleStatus later uses.
            return J1939Protocol.ReadAndDecodePGN<(int SetPGN, int TimerPGN)>(
                connection,
                sourceAddress,
                targetAddress,
                PROPRIETARY_PGN,
                SET_PGN,
                J1939SwitchMessageDecoders.DecodeSetPGN);
        }

        /// <summary>
        /// Sends a request for current config mode (0x05) and decodes the response.
        /// </summary>
        /// <remarks>
        /// Returns a byte value representing the current configuration mode.
        /// </remarks>
        public static ConfigDataReadRequestResult<byte> ReadCurrentConfigMode(ICanGateway connection, byte sourceAddress, byte targetAddress)
        {
            return J1939Protocol.ReadAndDecodePGN<byte>(connection, sourceAddress, targetAddress, PROPRIETARY_PGN, 0x05,
                 J1939SwitchMessageDecoders.DecodeByteFromProprietary);
        }
    }

    /// <summary>
    /// Represents the decoded data from a switch status message.
    /// </summary>
    public record struct SwitchStatusRecord(
        DeviceType Type,
        DeviceMode Mode,
        byte Brightness,
        LogicalChannelStatus[] ChannelStatus);
}

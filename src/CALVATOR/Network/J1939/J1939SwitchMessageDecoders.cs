/*
 * Decodes the data bytes of the switch module's single-frame replies into typed values. Each
 * method follows the J1939Protocol.TryDecode shape: on success it returns true and sets the output
 * value, and on a length mismatch it returns false with a fallback value. Byte 0 holds the control
 * byte, so most fields are read from byte 1 onwards.
 */
using CALVATOR.Helpers;
using CALVATOR.Models;

namespace CALVATOR.Network.J1939
{
    public static class J1939SwitchMessageDecoders
    {
        /// <summary>
        /// Reads bytes 1 and 2 as a little-endian value. For example, xx 34 12 gives 0x1234. Byte 0
        /// is not examined here.
        /// </summary>
        public static bool DecodeUInt16FromProprietary(byte[] data, out ushort value)
        {
            if (data.Length >= 3)
            {
                value = (ushort)(data[1] | (data[2] << 8));
                return true;
            }
            value = 0;
            return false;
        }

        public static bool DecodeByteFromProprietary(byte[] data, out byte value)
        {
            if (data.Length >= 2)
            {
                value = data[1];
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Mirrors the packing in J1939SwitchEncoders.SwitchTypes, always producing six entries.
        /// Data that is null or shorter than 8 bytes returns false with a one-item TwoPosition
        /// list, not an empty one.
        /// </summary>
        public static bool DecodeSwitchTypeFromProprietary(byte[] data, out List<SwitchType> value)
        {
            List<SwitchType> types = new List<SwitchType>();
            if (data == null || data.Length < 8)
            {
                value = new List<SwitchType>(1) { SwitchType.TwoPosition };
                return false;
            }


            byte b1 = data[1];
            byte b2 = data[2];

            for (int i = 0; i < 6; i++)
            {
                byte source = (i < 3) ? b1 : b2;
                int shift = 2 * (i % 3);  // 0, 2, 4

                byte raw = (byte)((source >> shift) & 0b11); // 2 bits per switch
                types.Add((SwitchType)raw);
            }

            value = types;
            return true;
        }


        /// <summary>
        /// Requires exactly 8 bytes. The device type comes from the low two bits of byte 0, the
        /// mode from byte 1 and the status from byte 5. Twelve channel states are read from bytes 2
        /// to 4.
        /// </summary>
        public static bool DecodeSwitchStatusMessage(byte[] data, out SwitchStatusRecord value)
        {
            if (data == null || data.Length != 8)
            {
                value = default;
                return false;
            }

            DeviceType deviceType = (DeviceType)(data[0] & 0b11);            // Bits 1–0
            DeviceMode deviceMode = (DeviceMode)data[1];                     // Byte 2
            byte status = data[5];                                           // Byte 6
            LogicalChannelStatus[] channelStatus = new LogicalChannelStatus[12];

            for (int i = 0; i < 12; i++)
            {
                int byteIndex = i / 4; // 4 channels per byte
                int bitOffset = i % 4;
                // Channels are read from the most significant bits first. For example, channel 0
                // is bits 7 to 6 of byte 2 and channel 5 is bits 5 to 4 of byte 3.
                int shift = 6 - (bitOffset * 2); // Higher-order bits first
                byte raw = (byte)((data[byteIndex + 2] >> shift) & 0b11);
                channelStatus[i] = (LogicalChannelStatus)raw;
            }

            value = new SwitchStatusRecord(deviceType, deviceMode, status, channelStatus);
            return true;
        }




        /// <summary>
        /// Requires exactly 8 bytes and yields twelve LED states from bytes 1 to 3. Each byte is
        /// read from its least significant bits first, the same layout that
        /// J1939SwitchEncoders.WriteChannel uses.
        /// </summary>
        public static bool DecodeBacklightStatus(byte[] data, out List<BacklightLEDStatus> value)
        {
            if (data == null || data.Length != 8)
            {
                value = new List<BacklightLEDStatus>(); // Default to empty list if decoding fails
                return false;
            }

            // Decode the status of LED channels (Bytes 2–4)
            var statuses = new List<BacklightLEDStatus>();
            for (int byteIndex = 1; byteIndex <= 3; byteIndex++) // Bytes 2-4
            {
                for (int bitOffset = 0; bitOffset < 4; bitOffset++) // 4 channels per byte
                {
                    int shift = bitOffset * 2;
                    // Adding a new backlight status entry to the decoded value list
                    statuses.Add((BacklightLEDStatus)((data[byteIndex] >> shift) & 0b11));
                }

            }

            value = statuses; // Set the decoded LED status list as the output value
            return true;
        }


        /// <summary>
        /// Requires exactly 8 bytes. It reads two 16-bit little-endian values, the type from bytes
        /// 2 and 3 and the PGN from bytes 5 and 6. For example, bytes 5 and 6 holding 10 FF give
        /// 0xFF10.
        /// </summary>
        public static bool DecodeSetPGN(byte[] data, out (int pgnType, int pgn) value)
        {
            if (data == null || data.Length != 8)
            {
                value = default;
                return false;
            }

            int pgnType = data[2] | (data[3] << 8);
            int newPGN = data[5] | (data[6] << 8);

            value = (pgnType, newPGN);
            return true;
        }



    }
}

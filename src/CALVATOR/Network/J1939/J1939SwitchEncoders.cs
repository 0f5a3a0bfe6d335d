/*
 * Builds the 8-byte J1939 payloads written to the switch module. Each payload starts as all 0xFF,
 * byte 0 holds a control byte, and the fields follow from byte 1 in little-endian order. These are
 * the byte arrays that J1939Protocol.Bind wraps for WritePGNReadAck.
 */
using CALVATOR.Devices;
using CALVATOR.Models;

namespace CALVATOR.Network.J1939
{
    public class J1939SwitchEncoders
    {
        /// <summary>
        /// Sends only the low 24 bits of the serial, least significant byte first. For example,
        /// 0x123456 becomes bytes 1 to 3 as 56 34 12.
        /// </summary>
        public static byte[] EncodeSerialNumberRequest((byte index, int serial) input)
        {
            byte[] msg = new byte[8];
            Array.Fill(msg, (byte)0xFF); // Fill remaining bytes with 0xFF
            msg[0] = input.index;
            msg[1] = (byte)(input.serial & 0xFF);
            msg[2] = (byte)((input.serial >> 8) & 0xFF);
            msg[3] = (byte)((input.serial >> 16) & 0xFF);

            return msg;
        }

        public static byte[] EncodeSingleByteMessage((byte ctrl, byte value) input)
        {
            byte[] msg = new byte[8];
            Array.Fill(msg, (byte)0xFF); // Fill remaining bytes with 0xFF
            msg[0] = input.ctrl;
            msg[1] = input.value;
            return msg;
        }


        /// <summary>
        /// Packs up to six switch types at two bits each. Switches 0 to 2 go into byte 1 and
        /// switches 3 to 5 into byte 2, at shifts 0, 2 and 4. Any switches after the sixth are
        /// ignored.
        /// </summary>
        public static byte[] SwitchTypes((byte control, List<SwitchConfigModel> switches) input)
        {
            byte[] msg = new byte[8];
            Array.Fill(msg, (byte)0xFF);
            msg[0] = input.control;
            msg[1] = 0;
            // Bytes 1 and 2 are cleared from 0xFF so the OR below builds them from zero.
            msg[2] = 0;

            for (int i = 0; i < Math.Min(input.switches.Count, 6); i++)
            {
                // For example, switch i=4 goes into byte 2 at shift 2.
                int byteIndex = (i < 3) ? 1 : 2;
                byte typeValue = (byte)input.switches[i].Type;
                int shift = (i % 3) * 2;
                msg[byteIndex] |= (byte)(typeValue << shift);
            }

            return msg;
        }
        public static byte[] EncodeOrientationMessage((byte ctrl, byte requestedOrientation) input)
        {
            byte[] msg = new byte[8];
            Array.Fill(msg, (byte)0xFF);
            msg[0] = input.ctrl; // signal[ 7- 0]
            msg[1] = input.requestedOrientation; // signal[15-8]
            msg[2] = 0x55; // signal[23-16]
            msg[3] = 0xAA; // signal[31-24]
            return msg;
        }

        /// <summary>
        /// Packs two backlight channels per switch at two bits each, four channels per byte,
        /// starting in byte 1. Six switches give twelve channels, which fill bytes 1 to 3.
        /// </summary>
        public static byte[] EncodeSwitchBacklightStatus((byte control, List<SwitchConfigModel> switches) input)
        {
            byte[] msg = Enumerable.Repeat((byte)0xFF, 8).ToArray();

            // Bytes 1 to 3 are zeroed so that WriteChannel can OR channel bits into them.
            for (int i = 1; i < 4; i++) msg[i] = 0x00;
            msg[0] = input.control;
            int index = 0;

            foreach (var sw in input.switches)
            {
                WriteChannel(msg, 1, index++, (byte)sw.BackLightLEDChannel1);
                WriteChannel(msg, 1, index++, (byte)sw.BackLightLEDChannel2);
            }

            return msg;
        }


        /// <summary>
        /// ORs the low two bits of value into the target byte. For example, channelIndex 5 with
        /// offset 1 goes to byte 2 at shift 2. The target byte must start with those bits clear.
        /// </summary>
        private static void WriteChannel(byte[] msg, int offset, int channelIndex, byte value)
        {
            int byteIndex = offset + channelIndex / 4;             // which byte to write to
            int bitShift = (channelIndex % 4) * 2;                 // shift within the byte: 0, 2, 4, or 6
            byte intensityBits = (byte)((value & 0b11) << bitShift); // mask and shift value

            msg[byteIndex] |= intensityBits;
        }




        /// <summary>
        /// Writes the PGN type into byte 1 and the new PGN as 24 bits, least significant byte
        /// first, into bytes 2 to 4. For example, 0x00FF10 becomes 10 FF 00.
        /// </summary>
        public static byte[] EncodeSetNewPGN((byte control, (byte pgnType, int pgn) newPgn) p)
        {
            byte[] msg = new byte[8];
            Array.Fill(msg, (byte)0xFF);
            msg[0] = p.control;      // Control byte
            msg[1] = p.newPgn.pgnType;    // PGN Type (0x00, 0x01, 0x02)
            msg[2] = (byte)(p.newPgn.pgn & 0xFF);
            msg[3] = (byte)((p.newPgn.pgn >> 8) & 0xFF);
            msg[4] = (byte)((p.newPgn.pgn >> 16) & 0xFF);
            // Remaining bytes (5-7) are 0xFF
            return msg;
        }

    }
}

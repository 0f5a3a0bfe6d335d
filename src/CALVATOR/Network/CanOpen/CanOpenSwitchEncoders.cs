/*
 * Turns switch configuration values into the little-endian byte arrays sent as SDO data. Every
 * encoder takes an (index, sub-index, value) tuple so it can be paired with CanOpenProtocol.Bind,
 * but only the value is encoded. The two list encoders pack per-switch settings into 16-bit bit
 * fields.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Helpers;
using CALVATOR.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALVATOR.Network.CanOpen
{
    public static class CanOpenSwitchEncoders
    {
        public static byte[] EncodeInt32((ushort id, byte subId, int value) input)
        {
            // GetBytes follows the machine's byte order, so big-endian hosts reverse the bytes to
            // keep the result little-endian: 0x12345678 gives 78 56 34 12.
            var arr = BitConverter.GetBytes(input.value);
            if (!BitConverter.IsLittleEndian) Array.Reverse(arr);
            return arr;
        }

        public static byte[] EncodeUInt16((ushort id, byte subId, ushort value) input)
        {

            var arr = BitConverter.GetBytes(input.value);
            if (!BitConverter.IsLittleEndian) Array.Reverse(arr);
            // After ordering, the two bytes are low then high, so 0x0102 gives 02 01.
            return new byte[] { arr[0], arr[1] };
        }
        public static byte[] EncodeInt16((ushort id, byte subId, Int16 value) input)
        {

            var arr = BitConverter.GetBytes(input.value);
            if (!BitConverter.IsLittleEndian) Array.Reverse(arr);
            return new byte[] { arr[0], arr[1] };
        }
        public static byte[] EncodeByte((ushort id, byte subId, byte value) input)
        {
            return new byte[] { input.value };
        }

        public static byte[] EncodeString((ushort id, byte subId, string value) input)
        {
            // Take the first 4 ASCII chars (DROP the rest!)
            var bytes = Encoding.ASCII.GetBytes(input.value ?? string.Empty);
            int count = Math.Min(bytes.Length, 4); // Only four!
            // Null becomes an empty array and non-ASCII characters become '?'. Strings of four
            // bytes or fewer are returned as encoded, and longer ones are cut, so "ABCDEF" is sent
            // as "ABCD".
            if (count == bytes.Length) return bytes;
            
            byte[] result = new byte[count];
            Array.Copy(bytes, result, count);
            return result;
        }

        

        public static byte[] EncodeSwitchTypes((ushort id, byte subId, List<SwitchConfigModel>? value) input)
        {
            // Switches 0 to 2 take bit pairs 0-1, 2-3 and 4-5, with bits 6-7 forced on. Switches 3
            // to 5 take pairs 8-9, 10-11 and 12-13, with bits 14-15 forced on. A null list or a
            // missing entry counts as SwitchType.UnUsed, and only the low two bits of each type
            // are kept.
            ushort bits = 0;

            // digital: switches 0 to 2
            for (int i = 0; i < 3; i++)
            {
                // 2 bits, e.g. 0b11 for normal, 0b01 for inverted, etc.
                int t = (byte)(input.value?.ElementAtOrDefault(i)?.Type ?? SwitchType.UnUsed) & 0b11;
                bits |= (ushort)(t << (i * 2));
            }

            // Set high bits for digital
            bits |= 0b11 << 6;

            // analogue: readValue from config
            for (int i = 3; i < 6; i++)
            {
                int t1 = (byte)(input.value?.ElementAtOrDefault(i)?.Type ?? SwitchType.UnUsed) & 0b11;
                // Switch 3 lands at bit 8 and switch 5 at bit 12. If every type masks to 0, the
                // field is 0xC0C0, sent low byte first as C0 C0.
                bits |= (ushort)(t1 << (8 + (i - 3) * 2));
            }

            // Set high bits for analogue
            bits |= 0b11 << 14;

            // Encode as byte array, matching how the device expects it
            return new byte[] {
        (byte)(bits & 0xFF),
        (byte)((bits >> 8) & 0xFF)
                };
        }
        public static byte[] EncodeBacklightLEDStatus((ushort id, byte subId, List<SwitchConfigModel>? value) input)
        {

            int result = 0;
            int bitPos = 0;

            // Only the first six switches count, and a null list gives 0.
            int count = Math.Min(input.value?.Count ?? 0, 6);
            for (int i = 0; i < count; i++)
            {
                // Each switch takes two bits, channel 1 then channel 2, so switch i uses bits 2i
                // and 2i+1. With switch 0 channel 1 and switch 1 channel 2 on, the value is
                // 0b1001, sent as 09 00.
                result |= (input.value[i].IsChannel1On ? 1 : 0) << bitPos++;
                result |= (input.value[i].IsChannel2On ? 1 : 0) << bitPos++;
            }

            return EncodeUInt16((input.id, input.subId, (ushort)result));
        }
    }
}

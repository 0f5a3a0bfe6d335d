/*
 * Builds the fixed 8-byte CANopen SDO request payloads. Each payload holds a command byte, then
 * the object index in little-endian order, then the subindex. The write request can carry up to
 * four data bytes.
 */
using System;

namespace CALVATOR.Network.CanOpen
{
    public static class CanOpenEncoder
    {
        /// <summary>
        /// Uses command byte 0x40, the SDO initiate upload request. For example, objectID 0x1018
        /// with subindex 2 gives 40 18 10 02 00 00 00 00.
        /// </summary>
        public static byte[] MakeSDOReadRequest(UInt16 objectID, byte SubIndex = 0)
        {
            byte commandByte = 0x40;
            byte idLo = (byte)(objectID & 0xFF);
            byte idHi = (byte)((objectID >> 8) & 0xFF);
            byte idSub = SubIndex;

            return new byte[] { commandByte, idLo, idHi, idSub, 0, 0, 0, 0 };
        }

        /// <summary>
        /// The caller chooses the command byte, so it must match the data length. Data shorter than
        /// four bytes is padded with zeros, and longer data throws.
        /// </summary>
        public static byte[] MakeSDOWriteRequest(byte commandByte, UInt16 objectID, byte SubIndex, byte[] data)
        {
            byte idLo = (byte)(objectID & 0xFF);
            byte idHi = (byte)((objectID >> 8) & 0xFF);
            byte idSub = SubIndex;

            // Pad data to 4 bytes
            byte[] paddedData = data;
            if (paddedData.Length < 4)
            {
                // Array.Resize puts a new array into paddedData, so the caller's array is not
                // extended. For example, { 0x01 } is sent as 01 00 00 00.
                Array.Resize(ref paddedData, 4);
            }
            else if (paddedData.Length > 4)
            {
                throw new ArgumentException("Data length exceeds 4 bytes for expedited SDO write.");
            }

            return new byte[] { commandByte, idLo, idHi, idSub, paddedData[0], paddedData[1], paddedData[2], paddedData[3] };
        }
    }
}

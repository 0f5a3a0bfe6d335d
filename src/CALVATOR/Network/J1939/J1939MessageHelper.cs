using CALVATOR.Helpers;
using System;

namespace CALVATOR.Network.J1939
{
    public class J1939MessageHelper
    {
        /// <summary>
        /// Represent get PGN message as in J1939 spec 5.7.1.5.1
        /// 19-0000001-00-0xFAFE-DA-SA
        /// </summary>
        public const uint GET_PGN_ID = 0xEA00;
        public const uint PROPRIETARY_PGN = 0xEF00;
        public const uint GET_ADDRESS_CLAIM_PGN = 0xEE00;
        public const uint SOFTWARE_IDENTIFICATION_NUMBER_PGN = 0xFEDA;


        public const uint J1939_CONTROL_BYTE_BAM_TP = 0x20;
        public const uint ACK_MESSAGE_PGN = 0xE800;
        public const uint GET_SWITCH_STATUS_PGN = 0xFC07;


        public const byte CAN_BROADCAST_ADDRESS = 0xFF;         // Destination address for broadcast

        /// <summary>
        /// Little-endian byte order. Example: 0xFEDA becomes { 0xDA, 0xFE, 0x00 }.
        /// </summary>
        public static byte[] PgnToByteArray(uint pgn)
        {
            if (pgn > 0x3FFFF) // Ensure PGN fits in 18 bits
                throw new ArgumentOutOfRangeException(nameof(pgn), "PGN must be 18 bits");

            return new byte[]
            {
                (byte)(pgn & 0xFF),
                (byte)((pgn >> 8) & 0xFF),
                (byte)((pgn >> 16) & 0xFF)
            };
        }

        /// <summary>
        /// Four bytes: the 3-byte PGN followed by controlByte.
        /// </summary>
        public static byte[] MakeGetPGNMessage(uint pgn, byte controlByte)
        {
            // Set up the data array (the first bytes of the frame)
            byte[] data = new byte[4];
            Array.Copy(PgnToByteArray(pgn), data, 3); // Copy PGN (18 bits)
            data[3] = controlByte; // Copy the control byte

            return data;
        }

        /// <summary>
        /// Address claim goes to the broadcast address 0xFF at priority 6.
        /// </summary>
        public static uint MakeAddressClaimId(byte address)
        {            
            return MakeCanID(6, GET_ADDRESS_CLAIM_PGN, CAN_BROADCAST_ADDRESS, address);
        }

        public static byte[] MakeGetPGNMessage(uint pgn)
        {
            // Set up the data array (the first bytes of the frame)
            byte[] data = new byte[3];
            Array.Copy(PgnToByteArray(pgn), data, 3); // Copy PGN (18 bits)
            return data;
        }

        /// <summary>
        /// Packs priority into bits 26-28, PF into 16-23, PS into 8-15 and the source address into
        /// 0-7. Example: MakeAddressClaimId(0x80) gives 6&lt;&lt;26 | 0xEE&lt;&lt;16 |
        /// 0xFF&lt;&lt;8 | 0x80 = 0x18EEFF80.
        /// </summary>
        internal static uint MakeCanID(uint priority, uint pgn, byte destinationAddress, byte sourceAddress)
        {

            if (priority > 7)
                throw new ArgumentOutOfRangeException(nameof(priority), "Priority is between 0 and 7");

            // Validate inputs
            if (pgn > 0x3FFFF) // Ensure PGN is 18 bits
                throw new ArgumentOutOfRangeException(nameof(pgn), "Invalid pgn, must be < 0x3ffff");

            // Extract PF and PS from the PGN
            uint pf = (pgn >> 8) & 0xFF;
            uint ps = pgn & 0xFF;

            // Determine if PDU2 or PDU1
            if (pf >= 0xF0) // PDU2
            {
                ps = pgn & 0xFF; // Use the lower byte of the PGN as PS
            }
            else // PDU1
            {
                ps = destinationAddress; // Use the destination address as PS
            }

            // Construct the 29-bit CAN ID
            uint canId = (priority << 26) |
                         (pf << 16) |
                         (ps << 8) |
                         (uint)sourceAddress;

            return canId;
        }

        /// <summary>
        /// PS is zeroed for PDU1 so the PGN does not depend on the destination. Example: 0x18EEFF80
        /// yields 0xEE00. Bits above 23 are not read.
        /// </summary>
        public static uint ExtractPGNFromCANId(uint canId)
        {
            // Extract PF and PS from the 29-bit CAN ID
            byte pf = (byte)((canId >> 16) & 0xFF); // Extract PF from bits 16–23
            byte ps = pf < 0xF0 ? (byte)0 : (byte)((canId >> 8) & 0xFF); // Use PS only for PDU2

            // Reconstruct the 18-bit PGN
            return (uint)((pf << 8) | ps);
        }

        public static uint GetDestinationAddressFromCanId(uint canId)
        {
            byte pf = (byte)((canId >> 16) & 0xFF); // Extract PF from bits 16–23
            byte ps = (byte)((canId >> 8) & 0xFF); // Extract PS from bits 8–15

            // Determine if it's PDU1 or PDU2
            if (pf >= 0xF0) // PDU2 (broadcast)
            {
                return CAN_BROADCAST_ADDRESS; // PS does not indicate destination in PDU2
            }
            else // PDU1 (destination-specific)
            {
                return ps; // Destination address is in PS
            }
        }


        public static byte GetSourceAddressFromID(uint rxId)
        {
            return (byte)(rxId & 0xFF);
        }


        /// <summary>
        /// Reads three bytes little-endian, the inverse of PgnToByteArray. Returns null when data
        /// is null or holds fewer than offset + 3 bytes.
        /// </summary>
        public static uint? GetPgnFromData(byte[] data, int offset = 5)
        {
            if (data == null || data.Length < offset + 3)
                return null;

            return (uint)(data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16));
        }


        public delegate bool TryDecode<T>(byte[] data, out T value);



    }
}

/*
 * Constants and bit helpers for CANopen frames. They cover object dictionary indices and
 * sub-indices, COB-ID bases for SDO, status and heartbeat traffic, and functions that split a
 * COB-ID into its function bits and node ID or build one from a node ID. The scanner and the SDO
 * routines use these to address requests and to classify received frames.
 */
using CALVATOR.CommonContracts;
using System.Linq;

namespace CALVATOR.Network.CanOpen
{
    public static class CanOpenMessageHelpers
    {
        public const ushort CANOPEN_OBJECT_ID_DEVICE_TYPE = 0x1000;
        public const ushort CANOPEN_OBJECT_ID_DEVICE_NAME = 0x1008;
        public const ushort CANOPEN_OBJECT_ID_IDENTITY_OBJ = 0x1018;
        public const ushort CANOPEN_OBJECT_ID_CONFIG_PARAM = 0x2000;

        public const byte CANOPEN_SUBIDX_DEVICE_NAME = 0x00;
        public const byte CANOPEN_SUBIDX_MANUFACTURER_CODE = 0x01;
        public const byte CANOPEN_SUBIDX_NODE_ID = 0x02;
        public const byte CANOPEN_SUBIDX_SOFTWARE_VERSION = 0x03;
        public const byte CANOPEN_SUBIDX_SERIAL_NUMBER = 0x04;

        public const byte CANOPEN_SUBIDX_MODE_TYPE = 0x01;
        public const byte CANOPEN_SUBIDX_BAUD_RATE = 0x03;
        public const byte CANOPEN_SUBIDX_SWITCH_TYPE = 0x04;
        public const byte CANOPEN_SUBIDX_LED_STATUS = 0x05;
        public const byte CANOPEN_SUBIDX_FUNC_IND_DEF_BRIGHT = 0x07;
        public const byte CANOPEN_SUBIDX_BACK_DEF_BRIGHT = 0x08;
        public const byte CANOPEN_SUBIDX_LED_BRIGHT = 0x09;
        public const byte CANOPEN_SUBIDX_AUTO_SLEEP = 0x15;
        public const int SDO_STATUS = 0x180;
        public const int SDO_TX_BASE = 0x580;  // TxCOB-ID
        public const int SDO_RX_BASE = 0x600;    // RxCOB-ID
        public const int SDO_HEART_BT = 0x700;    
        public const int RETRIES = 5;

        /// <summary>
        /// The node ID is added to the base. For example, node 5 is sent requests on 0x605 and
        /// answers on 0x585, which holds only while the node ID fits in the low 7 bits.
        /// </summary>
        public static int GetSdoTxCobId(byte nodeId) => SDO_TX_BASE + nodeId;
        public static int GetSdoRxCobId(byte nodeId) => SDO_RX_BASE + nodeId;

        // Helper: Check if message is MOB_TX (slave→master)
        public static bool IsSdoTxCobId(int msgId) => (msgId & 0xFF80) == SDO_TX_BASE;

        public static (int mobType, int nodeID) DecodeCOBID(int cobId)
        {
            // The mask keeps bit 7 and above and the low 7 bits are the node ID, so 0x70A splits
            // into (0x700, 10).
            int mobType = cobId & 0xFF80;
            int nodeID = cobId & 0x7F;
            return (mobType, nodeID);
        }

        public static int GetNodeIdFromSdoResponseCobId(int cobId)
        {
           
            int mobType = cobId & 0xFF80;
            // Returns the node ID for any COB-ID in 0x580..0x5FF, so 0x58A gives 10. Any other
            // COB-ID gives -1.
            if (mobType == SDO_TX_BASE)
            {
                return cobId - SDO_TX_BASE;
            }

            return -1;
        }

        /// <summary>
        /// Status frames are 0x180..0x1FF and heartbeat frames 0x700..0x77F, whatever the node ID.
        /// This simple check also accepts 0x700 itself, which the overload below rejects.
        /// </summary>
        public static bool IsStatusMessage(int cobId) => (cobId & 0xFF80) == SDO_STATUS;
        public static bool IsHeartbeatMessage(int cobId) => (cobId & 0xFF80) == SDO_HEART_BT;
        public static bool IsHeartbeatMessage(uint cobId, byte dlc, byte[] data, out byte nodeId, out byte state)
        {
            nodeId = 0;
            state = 0;

            // A valid heartbeat carries exactly one data byte
            if (dlc != 1 || data == null || data.Length < 1)
                return false;

            // Heartbeat COB-IDs range from 0x701 to 0x77F
            if (cobId > SDO_HEART_BT && cobId <= 0x77F)
            {
                // The range check keeps the difference within 1..127, so the checked cast cannot
                // overflow; 0x70A gives node 10.
                nodeId = checked((byte)(cobId - SDO_HEART_BT));
                state = data[0];
                return true;
            }

            return false; // Outside our target address range
        }

        public static string GetNmtStateName(byte state)
        {
            return state switch
            {
                0x00 => "Bootup",
                0x04 => "Stopped",
                0x05 => "Operational",
                0x7F => "Pre-operational",
                _ => $"Unknown (0x{state:X2})"
            };
        }
        public static void DecodeSDOMessage(byte[] messageData)
        {
            // Bits 2 and 3 of the command byte count the unused bytes at the end of the 4-byte
            // data field. Command 0x4B gives 2, which leaves 2 data bytes.
            byte number_empty_bytes = (byte)((messageData[0] >> 2) & 0x03);

            var index = messageData[1];
            var subindex = messageData[2];
            var independent = messageData[3];

            var data = messageData.Skip(4).Take(4 - number_empty_bytes); // Message buffer bytes 4 - 7
            foreach (byte b in data)
            {
            }
        }
    }
}

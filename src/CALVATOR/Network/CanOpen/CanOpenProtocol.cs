/*
 * Carries out CANopen SDO transfers over a gateway. ReadSDO sends an upload request and waits for
 * the reply, then either decodes an expedited answer directly or pulls segments one at a time
 * until the last-segment bit, and hands the bytes to the caller's decoder. WriteSDO sends a single
 * expedited download of one to four bytes and returns the result code of the reply. Each wait uses
 * a 200 ms timeout and a filter that skips unrelated frames and reports an abort reply as Nack.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Helpers;
using CALVATOR.Models;
using System;
using System.Collections.Generic;
using System.Linq;


namespace CALVATOR.Network.CanOpen
{
    public class CanOpenProtocol
    {
       
        #region SDO Helper Methods
        public delegate byte[] Encode();

        /// <summary>
        /// Reads a parameter from the connected device.
        /// </summary>
        /// <typeparam name="T">The expected data type (e.g. int, uint, string, string[]).</typeparam>
        /// <param name="connection">The active CAN connection.</param>
        /// <param name="targetAddress">The node ID of the device.</param>
        /// <param name="index">The CANopen object dictionary index.</param>
        /// <param name="subIndex">The sub-index within the object.</param>
        /// <param name="decoder">A function that converts the raw byte array read from CAN into T.</param>
        /// <returns>A result containing the result code and the decoded value.</returns>
        public static ConfigDataReadRequestResult<T?> ReadSDO<T>(ICanGateway connection, byte targetAddress, ushort index, byte subIndex, Func<byte[], T> decoder)
        {
            // The request goes to 0x600 plus the node ID and the answer is expected on 0x580 plus
            // the node ID, so node 3 uses 0x603 and 0x583.
            byte[] readRequest = CanOpenEncoder.MakeSDOReadRequest(index, subIndex);
            int requestID = CanOpenMessageHelpers.GetSdoRxCobId(targetAddress);

            // Send SDO read request
            CanResultCode res = connection.SendMessage((uint)requestID, readRequest, readRequest.Length, false);
            if (res != CanResultCode.Ok)
            {
                return new ConfigDataReadRequestResult<T?>(res, default);
            }


            
            int rxCobId = CanOpenMessageHelpers.GetSdoTxCobId(targetAddress);
            

            // Frames from other nodes, or for another index or sub-index, are Filtered so
            // ReceiveMessage keeps waiting. The index is read little-endian from bytes 1 and 2.
            Func<CanMessage, CanResultCode> checkMessage = msg =>
            {
                if (msg == null || msg.Data == null || msg.Data.Length < 8)
                    return CanResultCode.Filtered;

                if (msg.ID != rxCobId)
                    return CanResultCode.Filtered;

                ushort index_data = (ushort)(msg.Data[1] | (msg.Data[2] << 8));
                byte subindex_data = msg.Data[3];

                // A command byte whose top three bits are 100 (0x80..0x9F) is an abort. It becomes
                // Nack and is checked before the index match, whatever index it names.
                if ((msg.Data[0] & 0xE0) == 0x80)
                    return CanResultCode.Nack;

                return (index_data == index && subindex_data == subIndex)
                    ? CanResultCode.Ok
                    : CanResultCode.Filtered;
            };


            var readResult = connection.ReceiveMessage(checkMessage, 200);
            // A failed send, a timeout, an abort or an empty frame each ends the read with that
            // code and a default value.
            if (readResult.Code != CanResultCode.Ok || readResult.Msg?.Data == null)
            {
                return new ConfigDataReadRequestResult<T?>(readResult.Code, default);
            }

            byte[] rxData = readResult.Msg.Data;
            byte cmdSpec = rxData[0];

            bool isExpedited = (cmdSpec & 0x02) != 0;  // Expedited if bit 1 set
           

            // For an expedited reply the decoder always receives the four bytes 4 to 7, even when
            // the command byte marks some of them unused, so decoders see any surplus bytes.
            if (isExpedited)
            {
                // Data is in bytes 4–7 of the SDO response
                return new ConfigDataReadRequestResult<T?>(CanResultCode.Ok, decoder(rxData[4..]));
            }

            // Segmented transfer
            int expectedLength = rxData[4];
            // Bit 0 of the command byte says the size is given; bytes 4 to 7 then form a 32-bit
            // little-endian length, so 20 00 00 00 gives 32. Otherwise only byte 4 is taken as the
            // length.
            if ((cmdSpec & 0x01) != 0)
            {
                expectedLength = rxData[4] | (rxData[5] << 8) | (rxData[6] << 16) | (rxData[7] << 24);
            }


            List<byte> receivedData = new();
            bool isLast = false;
            byte toggleBit = 0;

            while (!isLast)
            {
                // The upload-segment request is 0x60 with the toggle in bit 4, so the requests
                // alternate 0x60, 0x70, 0x60 and so on.
                byte[] req = new byte[] { (byte)(0x60 | (toggleBit << 4)), 0, 0, 0, 0, 0, 0, 0 };

                res = connection.SendMessage((uint)requestID, req, req.Length, false);
                if (res != CanResultCode.Ok)
                    return new ConfigDataReadRequestResult<T?>(res, default);

                // Define predicate to check if the received message is a valid SDO segment response.
                

                Func<CanMessage, CanResultCode> predicate = msg =>
                {
                    // Segment replies carry no index, so only the exact 8-byte length, the COB-ID
                    // and an abort command byte are checked.
                    if (msg == null || msg.Data == null || msg.Data.Length != 8)
                        return CanResultCode.Filtered;

                    if (msg.ID == rxCobId && (msg.Data[0] & 0xE0) == 0x80)
                        return CanResultCode.Nack;

                    return (msg.ID == rxCobId) ? CanResultCode.Ok : CanResultCode.Filtered;
                };


                // Use built-in overload with timeout of 200 ms
                var canReadResult = connection.ReceiveMessage(predicate, 200);
                if (canReadResult.Code != CanResultCode.Ok || canReadResult.Msg?.Data==null)
                    return new ConfigDataReadRequestResult<T?>(canReadResult.Code, default);

                byte[] segData = canReadResult.Msg.Data;

                byte cmd = segData[0];
                isLast = (cmd & 0x01) != 0;
                // Bit 0 flags the last segment and bits 1 to 3 count the unused bytes among the
                // seven data bytes. Command 0x0B gives last = true and 7 - 5 = 2 bytes.
                int segmentByteCount = 7 - ((cmd >> 1) & 0x07);

                for (int b = 1; b <= segmentByteCount; b++)
                    receivedData.Add(segData[b]);

                // The toggle flips after each segment so the next request asks for the following
                // segment.
                toggleBit ^= 1;
            }

            // Padding beyond the announced length is cut off. A shorter total goes to the decoder
            // as received.
            if (receivedData.Count > expectedLength)
                receivedData = receivedData.Take(expectedLength).ToList();

            return new ConfigDataReadRequestResult<T?>(CanResultCode.Ok, decoder(receivedData.ToArray()));
        }


        /// <summary>
        /// Captures the argument tuple so an encoder such as CanOpenSwitchEncoders.EncodeUInt16 can
        /// be run later with no arguments, as in Bind((index, subIndex, value), EncodeUInt16).
        /// </summary>
        public static Func<byte[]> Bind<TCapture>(TCapture tuple, Func<TCapture, byte[]> func)
        {
            return () => func(tuple); // closes tuple into a delegate
        }

        // Called by host to write a parameter to destination
        
        public static CanResultCode WriteSDO(ICanGateway connection, byte targetAddress, ushort index, byte subIndex, byte[] data)
        {
            

            byte commandSpec_MultipleByte;
            switch (data.Length)
            {
                case 1:
                    commandSpec_MultipleByte = 0x2F; // 001 0 11 11 – 1 byte
                    break;
                case 2:
                    commandSpec_MultipleByte = 0x2B; // 001 0 10 11 – 2 bytes
                    break;
                case 3:
                    commandSpec_MultipleByte = 0x27; // 001 0 01 11 – 3 bytes
                    break;
                // Any length other than 1 to 3, including empty or longer data, falls here and is
                // announced as four bytes.
                default:
                    commandSpec_MultipleByte = 0x23; // 001 0 00 11 – 4 bytes
                    break;
            }
            
            var writeRequest = CanOpenEncoder.MakeSDOWriteRequest(commandSpec_MultipleByte, index, subIndex, data);
            int requestID = CanOpenMessageHelpers.GetSdoRxCobId(targetAddress);

            CanResultCode res = connection.SendMessage((uint)requestID, writeRequest, writeRequest.Length, false);
            if (res != CanResultCode.Ok)
            {
                return res;
            }

            // Expected response COB-ID and command spec
            int rxCobId = CanOpenMessageHelpers.GetSdoTxCobId(targetAddress);

            // The acknowledgement must come from the node's transmit COB-ID, be exactly 8 bytes
            // and echo the same index and sub-index. An abort reply becomes Nack.
            Func<CanMessage, CanResultCode> checkMessage = msg =>
            {
                if (msg == null || msg.Data == null || msg.Data.Length != 8)
                    return CanResultCode.Filtered;

                if (msg.ID != rxCobId)
                    return CanResultCode.Filtered;

                ushort index_data = (ushort)(msg.Data[1] | (msg.Data[2] << 8));
                byte subindex_data = msg.Data[3];
                

                if ((msg.Data[0] & 0xE0) == 0x80)
                    return CanResultCode.Nack;

                if ((index_data == index) && (subindex_data == subIndex))
                    return CanResultCode.Ok;

                return CanResultCode.Filtered; // no match
            };


             // 200 ms timeout for the device response
            var canReadResult = connection.ReceiveMessage(checkMessage,200);

            // Ok means the matching acknowledgement arrived within the timeout. Otherwise the code
            // from ReceiveMessage is returned unchanged.
            return canReadResult.Code;
        }
        #endregion
    }
}

/*
 * Sends requests and writes over a CAN gateway using J1939 frames, and waits for the matching
 * replies. ReadPGN sends a PGN request and waits for a single-frame reply filtered by PGN, source
 * and, optionally, a leading control byte. ReadAndDecodePGN passes that reply through a decoder.
 * RequestPGNAndReadBAMTPResponse handles multi-frame replies. It first waits for a BAM
 * connection-management frame (PGN 0xEC00), then collects the data-transfer frames (PGN 0xEB00)
 * and reassembles them. WritePGNReadAck sends a payload and waits for an acknowledgement that
 * names the written PGN. Every method blocks the calling thread while it waits.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Helpers;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CALVATOR.Network.J1939
{
    public class J1939Protocol
    {
        /// <summary>
        /// Values of the control byte in byte 0 of an acknowledgement frame. Only PositiveAck is
        /// compared against.
        /// </summary>
        private enum AckControlByteValue : byte
        {
            PositiveAck = 0x00,
            NegativeAck = 0x01,
            AccessDenied = 0x02,
            CannotRespond = 0x03
        }
        /// <summary>
        /// Returns the gateway code together with the reply data. A send failure returns at once
        /// with an empty array. After five sends that get no reply, it returns Timeout with null.
        /// </summary>
        public static (CanResultCode, byte[]) ReadPGN(
            ICanGateway connection,
            byte sourceAddress,
            byte targetAddress,
            uint requestedPGN,
            byte? controlByte,
            int timeoutMs)
        {
            // The request always carries the three PGN bytes. The control byte is added as a
            // fourth byte only when one is given, and only then is the length 4.
            int dlc = controlByte.HasValue ? 4 : 3;
            byte[] reqData = new byte[4];
            // Writes the PGN little-endian. For example, 0x00FEDA is sent as DA FE 00.
            reqData[0] = (byte)(requestedPGN & 0xFF);
            reqData[1] = (byte)((requestedPGN >> 8) & 0xFF);
            reqData[2] = (byte)((requestedPGN >> 16) & 0xFF);
            reqData[3] = (byte)(controlByte ?? 0);

            int retries = 5;
            // Builds the request frame ID with priority 6, addressed from sourceAddress to
            // targetAddress.
            uint requestCanId = J1939MessageHelper.MakeCanID(6, J1939MessageHelper.GET_PGN_ID, targetAddress, sourceAddress);

            // Sends the request up to five times. Each send gets its own wait window of timeoutMs.
            while (retries-- > 0)
            {
                var sendResult = connection.SendMessage(requestCanId, reqData, dlc, true);
                if (sendResult != CanResultCode.Ok)
                    return (sendResult, Array.Empty<byte>());

                int start = Environment.TickCount;
                // Environment.TickCount is subtracted as an int, so the elapsed time stays correct
                // when the counter wraps.
                while (Environment.TickCount - start < timeoutMs)
                {
                    // Without a control byte, any frame of the requested PGN from the target is
                    // accepted. With a control byte, data byte 0 must also equal it, so replies to
                    // other control bytes on the same PGN are skipped.
                    Func<CanMessage, CanResultCode> filterFunc = controlByte.HasValue
                        ? msg =>
                        {
                            uint pgn = J1939MessageHelper.ExtractPGNFromCANId((uint)msg.ID);
                            byte msgSource = J1939MessageHelper.GetSourceAddressFromID((uint)msg.ID);
                            if (pgn != requestedPGN || msgSource != targetAddress || msg.Data == null || msg.Data[0] != controlByte)
                                return CanResultCode.Filtered;
                            return CanResultCode.Ok;
                        }
                        : msg =>
                        {
                            uint pgn = J1939MessageHelper.ExtractPGNFromCANId((uint)msg.ID);
                            byte msgSource = J1939MessageHelper.GetSourceAddressFromID((uint)msg.ID);
                            if (pgn != requestedPGN || msgSource != targetAddress)
                                return CanResultCode.Filtered;
                            return CanResultCode.Ok;
                        };

                    // Each receive call can itself wait up to timeoutMs. A single window can
                    // therefore last longer than timeoutMs before the loop condition is checked
                    // again.
                    var received = connection.ReceiveMessage(filterFunc, timeoutMs);

                    // Data is null if the gateway reported Ok without a message.
                    if (received.Code == CanResultCode.Ok)
                        return (CanResultCode.Ok, received.Msg?.Data);
                }
            }

            return (CanResultCode.Timeout, null);
        }

        /// <summary>
        /// Polls the gateway in 20 ms steps until timeoutMs has passed or a matching frame arrives.
        /// Frames that do not match are read and dropped. If nothing matches, the result is Timeout
        /// with a null message.
        /// </summary>
        public static (CanResultCode, TpMessage?) ReadTPConnectionManagementFrame(
    ICanGateway connection,
    uint requestedPGN,
    int timeoutMs)
        {
            int start = Environment.TickCount;
            CanResultCode returnResult = CanResultCode.Timeout;
            TpMessage returnMsg = null;

            while (Environment.TickCount - start < timeoutMs && returnMsg == null)
            {
                var (result, frameId, frameData) = connection.ReceiveMessage(20);

                // Accepts only full 8-byte frames with PGN 0xEC00 whose byte 0 is the BAM control
                // value.
                if (result == CanResultCode.Ok &&
                    J1939MessageHelper.ExtractPGNFromCANId(frameId) == 0xEC00 &&
                    frameData != null && frameData.Length >= 8 &&
                    frameData[0] == J1939MessageHelper.J1939_CONTROL_BYTE_BAM_TP)
                {
                    // The PGN of the data being announced is read starting at byte 5. Only an
                    // announcement for the requested PGN is taken.
                    uint? tpPgn = J1939MessageHelper.GetPgnFromData(frameData, 5);

                    if (tpPgn == requestedPGN)
                    {
                        // The low byte of the frame ID is the sender's address. The data-transfer
                        // step later accepts frames only from that address.
                        returnMsg = TpMessage.MakeFromBytes((byte)(frameId & 0xFF), frameData);
                        returnResult = result;
                    }
                }
            }

            return (returnResult, returnMsg);
        }

        /// <summary>
        /// Sends a three-byte request for the PGN. It then waits a fixed 1000 ms for the BAM
        /// announcement, and allows timeoutMs for the data frames after it. A send failure or a
        /// missed announcement returns that code with null data.
        /// </summary>
        public static (CanResultCode, byte[]?) RequestPGNAndReadBAMTPResponse(
            ICanGateway connection,
            byte sourceAddress,
            byte destinationAddress,
            uint requestedPGN,
            int timeoutMs)
        {
            byte[] reqData = new byte[3];
            reqData[0] = (byte)(requestedPGN & 0xFF);
            reqData[1] = (byte)((requestedPGN >> 8) & 0xFF);
            reqData[2] = (byte)((requestedPGN >> 16) & 0xFF);

            uint requestId = J1939MessageHelper.MakeCanID(6, J1939MessageHelper.GET_PGN_ID, destinationAddress, sourceAddress);
            var sendResult = connection.SendMessage(requestId, reqData, 3, true);

            if (sendResult != CanResultCode.Ok)
                return (sendResult, null);

            var (result, msg) = ReadTPConnectionManagementFrame(connection, requestedPGN, 1000);

            if (result == CanResultCode.Ok && msg != null)
            {
                var (dataResult, data) = ReadTPDataTransferFrames(connection, requestedPGN, msg, timeoutMs);

                if (dataResult == CanResultCode.Ok)
                    return (dataResult, data);
                // On failure the code from the data-transfer step is returned instead of the
                // announcement's Ok.
                result = dataResult;
            }

            return (result, null);
        }

        /// <summary>
        /// Counts down the number of packets given in the announcement, receiving in 100 ms steps
        /// until it reaches zero or timeoutMs has passed. If the announcement gives zero packets,
        /// the loop never runs and the result is Timeout with null.
        /// </summary>
        private static (CanResultCode, byte[]?) ReadTPDataTransferFrames(
            ICanGateway connection,
            uint pgn,
            TpMessage msg,
            int timeoutMs)
        {
            uint totalPackets = msg.TotalPacketCount;
            CanResultCode returnStatus = CanResultCode.Timeout;
            int startTime = Environment.TickCount;

            byte[]? data = null;

            while (totalPackets > 0 && Environment.TickCount - startTime < timeoutMs)
            {
                var (result, frameId, frameData) = connection.ReceiveMessage(100);

                // Only 8-byte frames with PGN 0xEB00 from the announcing source are counted. Any
                // other traffic is dropped.
                if (result == CanResultCode.Ok &&
                    J1939MessageHelper.GetSourceAddressFromID(frameId) == msg.Source &&
                    J1939MessageHelper.ExtractPGNFromCANId(frameId) == 0xEB00 &&
                    frameData != null && frameData.Length >= 8)
                {
                    // Byte 0 of each frame is the packet sequence number. It is left out, and only
                    // the seven payload bytes are kept, appended in the order they arrive. The
                    // Packets list of the message passed in is changed.
                    byte[] pkt = frameData.Skip(1).Take(7).ToArray();
                    msg.Packets.Add(pkt);

                    totalPackets--;

                    if (totalPackets == 0)
                    {
                        // Joins the packets and cuts them down to the announced byte count. For
                        // example, 10 bytes arrive as 2 packets, giving 14 bytes, which are
                        // trimmed to 10.
                        data = msg.Packets.SelectMany(b => b).Take(msg.TotalBytes).ToArray();
                        returnStatus = CanResultCode.Ok;
                    }
                }
            }

            return (returnStatus, data);
        }

        /// <summary>
        /// Returns the send code if the send fails. Otherwise it returns the code of the wait for
        /// an acknowledgement.
        /// </summary>
        public static CanResultCode WritePGNReadAck(
    ICanGateway connection,
    byte sourceAddress,
    byte destinationAddress,
    uint pgn,
    byte[] payload,
    int timeoutMs = 400)
        {
            // Builds the frame ID with priority 6, using the written PGN itself as the PGN.
            uint id = J1939MessageHelper.MakeCanID(6, pgn, destinationAddress, sourceAddress);
            CanResultCode ackResult = CanResultCode.Ok;
            // Blocks for 200 ms before the send and another 200 ms after it, so every call takes
            // at least 400 ms before it starts waiting for the acknowledgement.
            Task.Delay(200).Wait();
            var sendResult = connection.SendMessage(id, payload, payload.Length, true);
            Task.Delay(200).Wait();

            if (sendResult == CanResultCode.Ok)
            {
                // The filter accepts only acknowledgement frames from the destination whose data
                // bytes 5 and 6 hold the low 16 bits of the written PGN, least significant byte
                // first. If Data is null, the PGN read from the data is 0 and the frame is
                // filtered out unless pgn is 0.
                ackResult = connection.ReceiveMessage(msg =>
                {
                    uint msgPgn = J1939MessageHelper.ExtractPGNFromCANId((uint)msg.ID);
                    byte msgSource = J1939MessageHelper.GetSourceAddressFromID((uint)msg.ID);

                    // PGN must be 0xE800
                    if (msgPgn != J1939MessageHelper.ACK_MESSAGE_PGN)
                        return CanResultCode.Filtered;

                    // Bytes 6–7 (msg.Data[5], msg.Data[6]) must match pgn (LSB, MSB)
                    int pgnFromData = msg.Data != null ? (msg.Data[6] << 8 | msg.Data[5]) : 0;

                    // Verify it's actually from our device and for our PGN
                    if (msgSource != destinationAddress || pgnFromData != pgn)
                        return CanResultCode.Filtered;

                    // Control byte at byte 0 must be 0x00 (positive ACK)
                    byte controlByte = msg.Data?[0] ?? 0xFF;
                    // A matching acknowledgement with a non-zero control byte is reported as Nack
                    // rather than filtered, so a negative reply to this write is not ignored. A
                    // null Data is treated as 0xFF and ends up as Nack.
                    if (controlByte != (byte)AckControlByteValue.PositiveAck)
                        return CanResultCode.Nack;

                    return CanResultCode.Ok;
                }, timeoutMs).Code;
            }
            else
            {
                ackResult = sendResult;
            }

            return ackResult;
        }



        /// <summary>
        /// Delegate type for a parameterless encoder that returns a payload.
        /// </summary>
        public delegate byte[] Encode();

        /// <summary>
        /// Captures the arguments now and defers encoding. For example, Bind((ctrl, value),
        /// J1939SwitchEncoders.EncodeSingleByteMessage) gives a function that builds that frame
        /// when it is called.
        /// </summary>
        public static Func<byte[]> Bind<TCapture>(TCapture tuple, Func<TCapture, byte[]> func)
        {
            return () => func(tuple);
        }

        /// <summary>
        /// Runs the encoder before anything is sent, then passes the bytes to the non-generic
        /// overload, so the payload is fixed before the 200 ms delays.
        /// </summary>
        public static CanResultCode WritePGNReadAck<T>(
    ICanGateway connection,
    byte sourceAddress,
    byte destinationAddress,
    uint pgn,
    Func<byte[]> encoder,
    int timeoutMs = 400)
        {
            var data = encoder();
            return WritePGNReadAck(connection, sourceAddress, destinationAddress, pgn, data, timeoutMs);
        }


        /// <summary>
        /// Maps the outcome to three results. A read failure keeps its code. A reply the decoder
        /// accepts gives Ok with the value. A null reply or one the decoder rejects gives
        /// PayloadError with the default value.
        /// </summary>
        public static ConfigDataReadRequestResult<T> ReadAndDecodePGN<T>(
    ICanGateway connection,
    byte sourceAddress,
    byte targetAddress,
    uint pgn,
    byte? control,
    J1939MessageHelper.TryDecode<T> decoder,
    int timeoutMs = 400)
        {


            var (readResult, response) = J1939Protocol.ReadPGN(
                connection,
                sourceAddress,
                targetAddress,
                pgn,
                control,
                timeoutMs);

            if (readResult != CanResultCode.Ok)
                return new ConfigDataReadRequestResult<T>(readResult, default);

            if (response != null && decoder(response, out var result))
                return new ConfigDataReadRequestResult<T>(CanResultCode.Ok, result);

            return new ConfigDataReadRequestResult<T>(CanResultCode.PayloadError, default);
        }
    }
}

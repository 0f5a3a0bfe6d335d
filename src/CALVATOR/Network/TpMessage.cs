/*
 * Holds the packets of a multi-packet transfer. MakeFromBytes reads the total size from bytes 1
 * and 2 and the packet count from byte 3; with BitConverter on a little-endian machine, header
 * bytes 0x10, 0x00, 0x03 at positions 1 to 3 give 16 bytes in 3 packets.
 */
namespace CALVATOR.Network;

using System;
using System.Collections.Generic;

public class TpMessage
{
    public uint TotalPacketCount { get; set; }
    public int TotalBytes { get; set; }

    public List<byte[]> Packets = new List<byte[]>();

    public byte Source { get; set; }

    public static TpMessage MakeFromBytes(byte source, byte[] bytes)
    {
        return new TpMessage()
        {
            TotalBytes = BitConverter.ToUInt16(bytes, 1),
            TotalPacketCount = bytes[3],
            Source = source
        };
    }
}

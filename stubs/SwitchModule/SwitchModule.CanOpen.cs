// Stand-in for a CAN switch module: its CANopen side. A boot-up message and a heartbeat every half second,
// an SDO server for the objects 0x1008, 0x1018 and 0x2000 (expedited up to four bytes, segmented upload
// for longer values), downloads applied and confirmed or answered with an abort, and the device-type
// request on 0x500 + node ID, answered on 0x280 + node ID.
using VirtualCan;

namespace SwitchModule;

public sealed partial class SwitchModule
{
    /// <summary>
    /// Answers NMT reset, the device-type request and SDO transfers from the settings, under the
    /// lock on Settings taken in Run; uploads over four bytes go out in segments of seven bytes,
    /// tracked by _upload and _uploadOffset, while any other SDO command, a segmented download
    /// among them, gets no reply.
    /// </summary>
    private const int HeartbeatMs = 500;
    private const byte PreOperational = 0x7F;
    private const uint AbortGeneralError = 0x08000000, AbortNoObject = 0x06020000;

    private byte[] _upload = [];
    private int _uploadOffset;

    private void SendCanOpen(uint id, byte[] data) => _port.Write(id, data, data.Length, false);

    private void BootUp() => SendCanOpen(0x700u + Settings.NodeId, [0x00]);

    private void SendHeartbeat() => SendCanOpen(0x700u + Settings.NodeId, [PreOperational]);

    private void OnCanOpen(VirtualCanFrame frame)
    {
        var s = Settings;
        var d = frame.Data;
        if (frame.Id == 0 && d.Length == 2 && d[0] == 0x81 && (d[1] == 0 || d[1] == s.NodeId))
            BootUp();
        else if (frame.Id == 0x500u + s.NodeId && d.Length > 0 && d[0] == 0x01)
            SendCanOpen(0x280u + s.NodeId, [0x01, s.Type, 0, 0, 0, 0, 0, 0]);
        else if (frame.Id == 0x600u + s.NodeId && d.Length == 8)
            OnSdo(d);
    }

    private void OnSdo(byte[] d)
    {
        ushort index = (ushort)(d[1] | d[2] << 8);
        byte sub = d[3];
        switch (d[0] & 0xE0)
        {
            case 0x40: // upload initiate
                var value = Upload(index, sub);
                if (value is null)
                    Abort(index, sub, AbortNoObject);
                else if (value.Length <= 4)
                    SdoResponse((byte)(0x43 | (4 - value.Length) << 2), index, sub, value);
                else
                {
                    _upload = value;
                    _uploadOffset = 0;
                    SdoResponse(0x41, index, sub, BitConverter.GetBytes(value.Length));
                }
                break;
            case 0x60: // upload segment
                int count = Math.Min(7, _upload.Length - _uploadOffset);
                bool last = _uploadOffset + count >= _upload.Length;
                byte command = (byte)((d[0] & 0x10) | (7 - count) << 1 | (last ? 1 : 0));
                SendCanOpen(0x580u + Settings.NodeId, [command, .. _upload.Skip(_uploadOffset).Take(count), .. new byte[7 - count]]);
                _uploadOffset += count;
                break;
            case 0x20: // download initiate, expedited
                // Every download initiate is taken as expedited: the size comes from bits 2 and 3
                // alone, whatever the e and s bits say.
                int length = 4 - (d[0] >> 2 & 0x03);
                if (Download(index, sub, d[4..(4 + length)]))
                    SdoResponse(0x60, index, sub, []);
                else
                    Abort(index, sub, AbortGeneralError);
                break;
        }
    }

    private void SdoResponse(byte command, ushort index, byte sub, byte[] data)
        => SendCanOpen(0x580u + Settings.NodeId, [command, (byte)index, (byte)(index >> 8), sub, .. data, .. new byte[4 - data.Length]]);

    private void Abort(ushort index, byte sub, uint code) => SdoResponse(0x80, index, sub, BitConverter.GetBytes(code));

    private byte[]? Upload(ushort index, byte sub)
    {
        var s = Settings;
        return (index, sub) switch
        {
            (0x1008, 0x00) => System.Text.Encoding.ASCII.GetBytes(s.DeviceName),
            (0x1018, 0x01) => BitConverter.GetBytes(s.VendorId),
            (0x1018, 0x03) => BitConverter.GetBytes(s.SoftwareVersion),
            (0x1018, 0x04) => BitConverter.GetBytes((uint)s.SerialNumber),
            (0x2000, 0x01) => [s.Mode],
            (0x2000, 0x02) => [s.ProgrammedAddress],
            (0x2000, 0x03) => [s.BaudRate],
            (0x2000, 0x04) => [Pack(s.SwitchTypes[..3]), Pack(s.SwitchTypes[3..])],
            (0x2000, 0x05) => BitConverter.GetBytes((ushort)Enumerable.Range(0, 12).Sum(i => (s.Backlight[i] & 1) << i)),
            (0x2000, 0x07) => [s.DefaultFunctionIntensity],
            (0x2000, 0x08) => [s.DefaultBacklightIntensity],
            (0x2000, 0x15) => [s.AutoSleep],
            _ => null,
        };
    }

    /// <summary>Applies a download to 0x2000; false where the module refuses it. Settings change only in configuration mode.</summary>
    private bool Download(ushort index, byte sub, byte[] data)
    {
        var s = Settings;
        if (index != 0x2000 || s.Refused.Contains(sub))
            return false;
        if (sub == 0x01)
        {
            s.Mode = data[0];
            return true;
        }
        if (s.Mode != ConfigMode)
            return false;
        switch (sub)
        {
            case 0x02: s.ProgrammedAddress = data[0]; break;
            case 0x03: s.BaudRate = data[0]; break;
            case 0x04 when data.Length == 2: s.SwitchTypes = [.. Unpack(data[0], 3), .. Unpack(data[1], 3)]; break;
            case 0x05 when data.Length == 2: s.Backlight = [.. Enumerable.Range(0, 12).Select(i => (byte)((data[0] | data[1] << 8) >> i & 1))]; break;
            case 0x07: s.DefaultFunctionIntensity = data[0]; break;
            case 0x08: s.DefaultBacklightIntensity = data[0]; break;
            case 0x15: s.AutoSleep = data[0]; break;
            default: return false;
        }
        return true;
    }
}

// Stand-in for a CAN switch module ("VM", 3- or 6-switch). There is no module on the bus here: this node
// sits on the virtual CAN bus (stubs/VirtualCan), answers what the tool sends from the settings it holds,
// and applies what is written to it. J1939: address claim, requests for proprietary settings by control
// byte (PGN 0xEF00), the module status on its status PGN, the software identification by BAM, and
// mode and setting writes answered with a positive or negative acknowledgement (PGN 0xE800).
// CANopen (when it has a node ID): see SwitchModule.CanOpen.cs.
using VirtualCan;

namespace SwitchModule;

public class SwitchModuleSettings
{
    // J1939 identity
    public ulong Name { get; set; }
    public byte Address { get; set; } = 0x80;
    public string SoftwareIdentification { get; set; } = "\u0002VOCM*1.0.0*";

    // CANopen identity: a node ID of 0 leaves the CANopen side off
    public byte NodeId { get; set; }
    public uint VendorId { get; set; } = 0x0555;
    public string DeviceName { get; set; } = "NextGenVM";
    public uint SoftwareVersion { get; set; } = 0x00010000;

    // Settings
    public byte ProgrammedAddress { get; set; } = 0x80;
    public ushort SerialNumber { get; set; } = 1234;
    public byte BaudRate { get; set; }
    public byte Type { get; set; }                    // 0: six switches, 1: three switches
    public byte Mode { get; set; } = 0x01;            // 0x01: run, 0x05: configuration
    public byte Brightness { get; set; } = 50;
    public int StatusQueryPgn { get; set; } = 0xFF10;
    public int PeriodicPgn { get; set; } = 0xFF11;
    public byte[] SwitchTypes { get; set; } = new byte[6];   // 2 bits each
    public byte[] Backlight { get; set; } = new byte[12];    // 2 bits each, two channels a switch
    public byte DefaultBacklightIntensity { get; set; } = 100;
    public byte DefaultFunctionIntensity { get; set; } = 100;
    public byte AutoSleep { get; set; }
    public byte Orientation { get; set; }

    /// <summary>J1939 control bytes, or CANopen sub-indexes of 0x2000, whose writes the module refuses.</summary>
    public HashSet<byte> Refused { get; set; } = [];
}

public sealed partial class SwitchModule : IDisposable
{
    private const uint RequestPgn = 0xEA00, ClaimPgn = 0xEE00, ProprietaryPgn = 0xEF00, AckPgn = 0xE800;
    private const uint TpCmPgn = 0xEC00, TpDtPgn = 0xEB00, SoftwareIdPgn = 0xFEDA;
    private const byte Global = 0xFF, CannotClaim = 0xFE, ConfigMode = 0x05;

    private readonly VirtualCanPort _port;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    public SwitchModuleSettings Settings { get; }

    /// <summary>Attaches the module to a virtual channel; disposing it detaches it.</summary>
    public SwitchModule(int channel, SwitchModuleSettings settings)
    {
        Settings = settings;
        _port = VirtualCanBus.Open(channel);
        SendAddressClaim();
        if (settings.NodeId != 0)
            BootUp();
        _loop = Task.Run(Run);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _loop.Wait();
        _port.Dispose();
    }

    private void Run()
    {
        var heartbeat = System.Diagnostics.Stopwatch.StartNew();
        while (!_cts.IsCancellationRequested)
        {
            if (Settings.NodeId != 0 && heartbeat.ElapsedMilliseconds >= HeartbeatMs)
            {
                heartbeat.Restart();
                SendHeartbeat();
            }
            if (!_port.TryRead(out var frame, 20))
                continue;
            lock (Settings)
            {
                if (frame.Extended)
                    OnJ1939(frame);
                else if (Settings.NodeId != 0)
                    OnCanOpen(frame);
            }
        }
    }

    private static uint Pgn(uint id) => (id >> 16 & 0xFF) < 0xF0 ? id >> 8 & 0xFF00 : id >> 8 & 0xFFFF;

    private void SendJ1939(uint pgn, byte destination, byte[] data, uint priority = 6)
    {
        uint ps = (pgn >> 8 & 0xFF) < 0xF0 ? destination : pgn & 0xFF;
        uint id = priority << 26 | (pgn >> 8 & 0x3FF) << 16 | ps << 8 | Settings.Address;
        _port.Write(id, Pad(data), 8, true);
    }

    private static byte[] Pad(byte[] data) => [.. data, .. Enumerable.Repeat((byte)0xFF, Math.Max(0, 8 - data.Length))];

    private static byte[] Pgn3(uint pgn) => [(byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16)];

    private void SendAddressClaim() => SendJ1939(ClaimPgn, Global, BitConverter.GetBytes(Settings.Name));

    private void OnJ1939(VirtualCanFrame frame)
    {
        uint pgn = Pgn(frame.Id);
        byte source = (byte)frame.Id;
        byte destination = (byte)(frame.Id >> 8);
        var d = frame.Data;

        if (pgn == ClaimPgn && source == Settings.Address && d.Length == 8)
        {
            // Another node claims our address: the lower NAME keeps it.
            if (Settings.Name < BitConverter.ToUInt64(d))
                SendAddressClaim();
            else
                Settings.Address = CannotClaim;
            return;
        }
        if (Settings.Address == CannotClaim || (destination != Settings.Address && destination != Global))
            return;

        if (pgn == RequestPgn && d.Length >= 3)
            OnRequest(source, d[0] | (uint)d[1] << 8 | (uint)d[2] << 16, d.Length > 3 ? d[3] : null);
        else if (pgn == ProprietaryPgn && destination == Settings.Address && d.Length > 0)
            Acknowledge(source, OnWrite(d));
    }

    private void OnRequest(byte requester, uint pgn, byte? control)
    {
        var s = Settings;
        if (pgn == ClaimPgn)
            SendAddressClaim();
        else if (pgn == SoftwareIdPgn)
            SendBam(pgn, System.Text.Encoding.UTF8.GetBytes(s.SoftwareIdentification));
        else if (pgn == (uint)s.StatusQueryPgn)
            SendJ1939(pgn, requester, [s.Type, s.Mode, 0xFF, 0x00, 0x00, s.Brightness]);
        else if (pgn == ProprietaryPgn && control is byte c && Read(c) is byte[] value)
            SendJ1939(ProprietaryPgn, requester, [c, .. value]);
        else
            SendJ1939(AckPgn, requester, [0x01, 0xFF, 0xFF, 0xFF, requester, .. Pgn3(pgn)]);
    }

    private byte[]? Read(byte control)
    {
        var s = Settings;
        return control switch
        {
            0xEE => [(byte)s.SerialNumber, (byte)(s.SerialNumber >> 8)],
            0xEA => [s.BaudRate],
            0xE1 => [s.ProgrammedAddress],
            0xCA => [Pack(s.SwitchTypes[..3]), Pack(s.SwitchTypes[3..])],
            0xCD => [Pack(s.Backlight[..4]), Pack(s.Backlight[4..8]), Pack(s.Backlight[8..])],
            0xCC => [0xFF, .. Pgn3((uint)s.StatusQueryPgn), .. Pgn3((uint)s.PeriodicPgn)],
            0x85 => [s.DefaultBacklightIntensity],
            0x84 => [s.DefaultFunctionIntensity],
            0xEB => [s.AutoSleep],
            0xC2 => [s.Orientation],
            _ => null,
        };
    }

    /// <summary>Applies a proprietary write; false where the module refuses it.</summary>
    private bool OnWrite(byte[] d)
    {
        var s = Settings;
        byte control = d[0];
        if (s.Refused.Contains(control))
            return false;
        if (control is 0x00 or 0x01 or 0x02 or 0x03 or ConfigMode)
        {
            s.Mode = control;
            return true;
        }
        if (s.Mode != ConfigMode || d.Length < 8)
            return false;
        switch (control)
        {
            case 0xEA: s.BaudRate = d[1]; break;
            case 0xE1: s.ProgrammedAddress = d[1]; break;
            case 0xCA: s.SwitchTypes = [.. Unpack(d[1], 3), .. Unpack(d[2], 3)]; break;
            case 0xCD: s.Backlight = [.. Unpack(d[1], 4), .. Unpack(d[2], 4), .. Unpack(d[3], 4)]; break;
            case 0x85: s.DefaultBacklightIntensity = d[1]; break;
            case 0x84: s.DefaultFunctionIntensity = d[1]; break;
            case 0xEB: s.AutoSleep = d[1]; break;
            case 0xC2 when d[2] == 0x55 && d[3] == 0xAA: s.Orientation = d[1]; break;
            case 0xCC when d[1] == 0x00: s.PeriodicPgn = d[2] | d[3] << 8 | d[4] << 16; break;
            case 0xCC when d[1] == 0x01: s.StatusQueryPgn = d[2] | d[3] << 8 | d[4] << 16; break;
            default: return false;
        }
        return true;
    }

    private void Acknowledge(byte requester, bool positive)
        => SendJ1939(AckPgn, requester, [positive ? (byte)0x00 : (byte)0x01, 0xFF, 0xFF, 0xFF, requester, .. Pgn3(ProprietaryPgn)]);

    /// <summary>Broadcasts a message of more than 8 bytes: a connection management frame, then the data frames.</summary>
    private void SendBam(uint pgn, byte[] data)
    {
        int packets = (data.Length + 6) / 7;
        SendJ1939(TpCmPgn, Global, [0x20, (byte)data.Length, (byte)(data.Length >> 8), (byte)packets, 0xFF, .. Pgn3(pgn)], 7);
        for (int i = 0; i < packets; i++)
            SendJ1939(TpDtPgn, Global, [(byte)(i + 1), .. data.Skip(i * 7).Take(7)], 7);
    }

    private static byte Pack(byte[] values)
    {
        int packed = 0;
        for (int i = 0; i < values.Length; i++)
            packed |= (values[i] & 0b11) << (2 * i);
        return (byte)packed;
    }

    private static byte[] Unpack(byte packed, int count) => [.. Enumerable.Range(0, count).Select(i => (byte)(packed >> (2 * i) & 0b11))];
}

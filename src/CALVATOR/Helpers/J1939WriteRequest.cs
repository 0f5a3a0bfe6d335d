/*
 * Describes a single J1939 configuration write: the target PGN, the control byte chosen on the
 * device and a deferred encoder. The result code is recorded once the write has been acknowledged.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Plugin;

namespace CALVATOR.Helpers
{
    public class J1939WriteRequest
    {
        public uint Pgn { get; set; }
        public Func<byte[]>? EncoderFunction { get; set; }

        public CanResultCode ResultCode { get; set; }

        /// <summary>
        /// The setter is internal, so only code in this assembly, such as
        /// VmSwitchJ1939.CreateBuilder, sets the control byte.
        /// </summary>
        public byte ControlByte { get; internal set; }

        public string ErrorReport()
        {
            return $"Pgn ({Pgn}) returned {ResultCode} for control byte {ControlByte}";
        }
    }
}

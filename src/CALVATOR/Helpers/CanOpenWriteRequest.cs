/*
 * Describes a single CANopen SDO write to an object dictionary entry. It holds a deferred payload
 * encoder and the result code that is filled in after the write.
 */
using CALVATOR.CommonContracts;

namespace CALVATOR.Helpers
{
    public class CanOpenWriteRequest
    {
        public ushort Index { get; set; }
        public byte SubIndex { get; set; }

        public Func<byte[]>? EncoderFunction { get; set; }
        public CanResultCode ResultCode { get; set; }

        public string ErrorReport()
        {
            // Index is shown as four hex digits and SubIndex as two. For example, index 0x1017 and
            // subindex 0 appear as "Index 0x1017, SubIndex 0x00".
            return $"SDO Write to Index 0x{Index:X4}, SubIndex 0x{SubIndex:X2} returned {ResultCode}";
        }
    }
}

/*
 * Holds the fields of a 64-bit J1939 NAME and converts between them and the packed number or its
 * 8-byte form. Packing happens on demand, so Value and ToBytes follow the current property values,
 * and instances compare by that packed number.
 */
using System;
using static CALVATOR.Network.J1939.J1939MessageHelper;

namespace CALVATOR.Network.J1939
{
    public class J1939Name : IComparable<J1939Name>
    {
        public uint IdentityNumber { get; set; } = 0x1C8;
        public ushort ManufacturerCode { get; set; } = 0x07B;
        public byte EcuInstance { get; set; }
        public byte FunctionInstance { get; set; }
        public byte Function { get; set; } = 0x82;
        public byte VehicleSystem { get; set; }
        public byte IndustryGroup { get; set; }
        public byte ArbitraryAddressCapable { get; set; } = 1;

        /// <summary>
        /// Rebuilt from the properties on each read rather than cached.
        /// </summary>
        public ulong Value => BuildName();

        public byte[] ToBytes() => BitConverter.GetBytes(BuildName());



        /// <summary>
        /// Each field is masked to its width before shifting, so out-of-range values are silently
        /// truncated: ManufacturerCode 0x900 masked with 0x7FF packs as 0x100. Bit 48 and bits
        /// 56–59 are never set.
        /// </summary>
        private ulong BuildName()
        {
            ulong name = 0;
            name |= (ulong)(IdentityNumber & 0x1FFFFF);                        // Bits 0–20
            name |= ((ulong)(ManufacturerCode & 0x7FF)) << 21;                 // Bits 21–31
            name |= ((ulong)(EcuInstance & 0x7)) << 32;                        // Bits 32–34
            name |= ((ulong)(FunctionInstance & 0x1F)) << 35;                  // Bits 35–39
            name |= ((ulong)(Function & 0xFF)) << 40;                          // Bits 40–47
            name |= ((ulong)(VehicleSystem & 0x7F)) << 49;                     // Bits 49–55
            name |= ((ulong)(IndustryGroup & 0x7)) << 60;                      // Bits 60–62
            name |= ((ulong)(ArbitraryAddressCapable & 0x1)) << 63;            // Bit 63
            return name;
        }

        /// <summary>
        /// Only the first 8 bytes are read. BitConverter uses the machine's byte order, which
        /// matches ToBytes on the same machine. Bits 48 and 56–59 of the input are dropped, so a
        /// round trip clears them.
        /// </summary>
        public static J1939Name FromBytes(byte[] data)
        {
            if (data == null || data.Length < 8)
                throw new ArgumentException("Invalid NAME payload. Must be at least 8 bytes.");

            ulong raw = BitConverter.ToUInt64(data, 0);

            return new J1939Name
            {
                IdentityNumber = (uint)(raw & 0x1FFFFF),
                ManufacturerCode = (ushort)((raw >> 21) & 0x7FF),
                EcuInstance = (byte)((raw >> 32) & 0x7),
                FunctionInstance = (byte)((raw >> 35) & 0x1F),
                Function = (byte)((raw >> 40) & 0xFF),
                VehicleSystem = (byte)((raw >> 49) & 0x7F),
                IndustryGroup = (byte)((raw >> 60) & 0x7),
                ArbitraryAddressCapable = (byte)((raw >> 63) & 0x1)
            };
        }


        /// <summary>
        /// Orders by the packed NAME, the number J1939 address arbitration compares, where the
        /// lower NAME has priority. Any instance sorts after null.
        /// </summary>
        public int CompareTo(J1939Name other)
        {
            if (other == null) return 1;
            return Value.CompareTo(other.Value);
        }

        public override string ToString()
        {
            return $"ManufacturerCode={ManufacturerCode}" +
                   $"\nFunctionInstance={FunctionInstance}" +
                   $"\nIdentityNumber={IdentityNumber}" +
                   $"\nFunction={Function}" +
                   $"\nIndustryGroup={IndustryGroup}" +
                   $"\nVehicleSystem={VehicleSystem}" +
                   $"\nEcuInstance={EcuInstance}" +
                   $"\nArb={ArbitraryAddressCapable}";
        }

    }
}

using CALVATOR.CommonContracts;
using CALVATOR.Models;
using CALVATOR.Network.J1939;
using Microsoft.Extensions.Logging;

namespace CALVATOR.Helpers
{
    /// <summary>
    /// Provides static methods for constructing and sending J1939 messages to configure devices.
    /// </summary>
    /// <remarks>
    /// All payloads are exactly 8 bytes unless otherwise specified. 
    /// Responses are validated for success by reading PGN 0xE800 (ACK).
    /// </remarks>
    public class J1939Writers
    {
        // =====================================================================
        // Mode Configuration Methods
        // =====================================================================

        /// <summary>
        /// Changes the device mode to either Configuration or Normal mode.
        /// </summary>
        public static CanResultCode ChangeMode(ICanGateway gateway, byte sourceAddress, byte destinationAddress, DeviceMode mode)
        {
            // A null gateway throws before anything is sent.
            if (gateway is null) throw new ArgumentNullException(nameof(gateway));

            // Byte Layout: [Mode] [0xFF x 7]
            byte[] payload = [(byte)mode, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

            // The cast keeps only the low byte of the mode value, placed first, with the other
            // seven bytes padded with 0xFF.
            return J1939Protocol.WritePGNReadAck(gateway, sourceAddress, destinationAddress, J1939MessageHelper.PROPRIETARY_PGN, payload);
        }
    }
}

/*
 * Plain data holders for the gateways on offer: each gateway has a device name, a type text and
 * its channels, and each channel is a name plus a numeric ID. Lists start empty rather than null.
 */
using System.Collections.Generic;

namespace CALVATOR.Models
{
    public class AvailableGateways
    {
        public List<AvailableGatewayModel> Gateways { get; set; } = new();
    }

    public class AvailableChannel
    {
        public string Name { get; set; } = string.Empty;
        public uint ChannelID { get; set; }
    }

    public class AvailableGatewayModel
    {
        public string DeviceName { get; set; } = string.Empty;
        public string GatewayType { get; set; } = string.Empty;
        public List<AvailableChannel> Channels { get; set; } = new();
    }


}

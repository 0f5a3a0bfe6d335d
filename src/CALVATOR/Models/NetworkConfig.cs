/*
 * Describes one network selection: gateway type, protocol, baud rate, channel and node address.
 * Two separately built configurations compare equal, through Equals or ==, when all five fields
 * match.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Network;
using System;

namespace CALVATOR.Models
{
    public class NetworkConfig : IEquatable<NetworkConfig>
    {
        public GatewayType GatewayType { get; set; }
        public Protocol Protocol { get; set; }
        public BaudRate BaudRate { get; set; }
        public uint Channel { get; set; }
        public byte Address { get; set; }


        // Define equality
        public static bool operator ==(NetworkConfig cA, NetworkConfig cB)
        {
            // A null left side equals only another null. Otherwise Equals handles a null right
            // side by returning false.
            if (ReferenceEquals(cA, null))
                return ReferenceEquals(cB, null);

            return cA.Equals(cB);
        }

        // Define inequality
        public static bool operator !=(NetworkConfig cA, NetworkConfig cB)
        {
            return !(cA == cB);
        }


        public bool Equals(NetworkConfig? other)
        {
            if (ReferenceEquals(other, null)) return false;

            return this.GatewayType == other.GatewayType &&
                   this.Protocol == other.Protocol &&
                   this.BaudRate == other.BaudRate &&
                   this.Channel == other.Channel &&
                   this.Address == other.Address;
        }

        public override bool Equals(object? obj) => Equals(obj as NetworkConfig);

        /// <summary>
        /// The hash is built from the same five fields Equals compares, so equal configurations
        /// hash alike and work as dictionary or set keys.
        /// </summary>
        public override int GetHashCode()
        {
            // For combining multiple values:
            return (GatewayType, Protocol, BaudRate, Channel, Address).GetHashCode();
        }
    }
}

/*
 * Holds what is known about one node found on the CAN bus: its addresses, identity strings, serial
 * number, protocol and J1939 name. Each backing field starts with a placeholder, so callers can
 * tell a field that was never filled in. The setters only store values and raise no change events.
 */
namespace CALVATOR.Devices
{
    using CALVATOR.Network;
    using CALVATOR.Network.J1939;

    public class CANNodeModel
    {
        /// <summary>
        /// Stays 0xFF until a claimed address is assigned. VmSwitchJ1939 sends every read and write
        /// to this address.
        /// </summary>
        private byte claimedAddress = 0xFF;
        public byte ClaimedAddress
        {
            get { return claimedAddress; }
            set
            {
                if (value != claimedAddress)
                {
                    claimedAddress = value;
                }
            }
        }

        /// <summary>
        /// Also starts at 0xFF. It is kept apart from ClaimedAddress, so the address stored in the
        /// node and the one in use on the bus can differ.
        /// </summary>
        private byte programmedAddress = 0xFF;
        public byte ProgrammedAddress
        {
            get { return programmedAddress; }
            set
            {
                if (value != programmedAddress)
                {
                    programmedAddress = value;
                }
            }
        }

        private string modelID = string.Empty;
        public string ModelID
        {
            get { return modelID; }
            set
            {
                if (value != modelID)
                {
                    modelID = value;
                }
            }
        }

        private string manufacturer = string.Empty;
        public string Manufacturer
        {
            get { return manufacturer; }
            set
            {
                if (value != manufacturer)
                {
                    manufacturer = value;
                }
            }
        }

        /// <summary>
        /// A value of -1 means no serial number has been read yet.
        /// </summary>
        private int serialNumber = -1;
        public int SerialNumber
        {
            get { return serialNumber; }
            set
            {
                if (value != serialNumber)
                {
                    serialNumber = value;
                }
            }
        }

        private string softwareVersion = string.Empty;
        public string SW_Version
        {
            get { return softwareVersion; }
            set
            {
                if (value != softwareVersion)
                {
                    softwareVersion = value;
                }
            }
        }

        /// <summary>
        /// Gives no value until it is set, so it shows the enum's default until then.
        /// </summary>
        public Protocol Protocol { get; set; }

        public J1939Name Name { get; set; }

        // Derived info, cached for easy VM/switch ECUs as opposed to motors, shows on UI
        public EcuTypes EcuType { get; internal set; }
    }
}

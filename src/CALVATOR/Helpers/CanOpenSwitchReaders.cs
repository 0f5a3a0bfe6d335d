/*
 * Reads identity and configuration values from a switch node over a CAN gateway and decodes each
 * reply into a typed result. Nearly every reader passes an object index and subindex to
 * CanOpenProtocol.ReadSDO, together with a lambda that turns the returned bytes into the value.
 * The lambda only shapes the data; transport errors come back through the result code. Multi-byte
 * fields are read little-endian, and most single-byte settings expect a four-byte payload and use
 * only its first byte. ReadDeviceType does not use ReadSDO: it sends a raw request frame and
 * filters the incoming frames itself.
 */
using System.Text;
using CALVATOR.CommonContracts;
using CALVATOR.Models;
using CALVATOR.Network.CanOpen;
using static CALVATOR.Network.CanOpen.CanOpenMessageHelpers;

namespace CALVATOR.Helpers;

public static class CanOpenSwitchReaders
{
    // Read Manufacturer Device Name
    public static ConfigDataReadRequestResult<string> ReadManufacturerDeviceName(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_DEVICE_NAME, CANOPEN_SUBIDX_DEVICE_NAME, data =>
        {
            // Find null terminator or use full length
            int length = -1;
            for (int i = 0; i < data.Length; i++)
            {
                // Decoding stops at the first zero byte, and with no zero byte the whole buffer is
                // decoded. ASCII decoding turns any byte above 0x7F into '?'.
                if (data[i] == 0) { length = i; break; }
            }
            if (length == -1) length = data.Length;

            return Encoding.ASCII.GetString(data, 0, length);
        });
    }

    public static ConfigDataReadRequestResult<int> ReadManufacturerCode(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_IDENTITY_OBJ, CANOPEN_SUBIDX_MANUFACTURER_CODE, data =>
        {
            // The four bytes are assembled little-endian, so 0x01,0x00,0x00,0x80 gives a negative
            // int because the top bit lands in the sign. Fewer than four bytes yields 0, the same
            // as a device that reports zero.
            return data.Length >= 4 ? (data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)) : 0;
        });
    }

    public static ConfigDataReadRequestResult<string> ReadSoftwareVersion(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_IDENTITY_OBJ, CANOPEN_SUBIDX_SOFTWARE_VERSION, data =>
        {
            if (data.Length < 4)
                return null;

            // The bytes are packed little-endian and then printed from the most significant
            // non-zero byte down, two hex digits per byte joined by dots. For example, bytes
            // 0x03,0x02,0x01,0x00 give 0x00010203, which becomes "01.02.03".
            uint value = (uint)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
            string version = "";
            // A value of 0 never enters the loop and returns an empty string. Zero bytes between
            // non-zero ones are kept as "00".
            while (value > 0)
            {
                version = (value & 0xFF).ToString("X2") + version;
                value >>= 8;
                if (value > 0)
                    version = "." + version;
            }
            return version;
        });
    }

    public static ConfigDataReadRequestResult<int> ReadSerialNumber(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_IDENTITY_OBJ, CANOPEN_SUBIDX_SERIAL_NUMBER, data =>
        {
            return data.Length >= 4 ? (data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)) : 0;
        });
    }

    public static ConfigDataReadRequestResult<DeviceMode> ReadModeType(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_MODE_TYPE, data =>
        {
            // Fewer than four bytes reports BootMode. Otherwise only the first byte is mapped, and
            // 4 or any value above 5 throws NotImplementedException from inside the decoder.
            if (data.Length < 4) return DeviceMode.BootMode;
            return data[0] switch
            {
                0 => DeviceMode.BootMode,
                1 => DeviceMode.RunMode,
                2 => DeviceMode.SleepMode,
                3 => DeviceMode.DiagnosticsTest,
                5 => DeviceMode.ConfigMode,
                _ => throw new NotImplementedException($"Unkown CANopen Device Mode: {data[0]}")
            };
        });
    }

    public static ConfigDataReadRequestResult<byte> ReadNodeID(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_NODE_ID, data =>
        {
            // Short payloads give 0; otherwise the first byte is returned and the other three are
            // ignored. ReadBaudRate, both default-brightness readers, ReadLEDBrightness and
            // ReadAutoSleep follow the same rule.
            return data.Length < 4 ? (byte)0:data[0];
        });
    }

    public static ConfigDataReadRequestResult<byte> ReadBaudRate(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_BAUD_RATE, data =>
        {
            return data.Length < 4 ? (byte)0 : data[0];
        });
    }

    public static ConfigDataReadRequestResult<List<SwitchType>> ReadPhysicalSwitchType(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_SWITCH_TYPE, data =>
        {
            if (data.Length < 2)
                return null;
            // Each switch takes two bits. The first byte supplies switches 1 to 3 at bits 0-1, 2-3
            // and 4-5; for example, 0x24 gives TwoPosition, ThreePosition, Disabled. The default
            // arm cannot be reached because of the mask with 3.
            ushort switchType = (ushort)(data[0] | (data[1] << 8));
            List<SwitchType> types = new List<SwitchType>();

            for (int i = 0; i < 3; i++)
            {
                var twoBitSwitchType = (switchType >> (i * 2)) & 3;
                types.Add(twoBitSwitchType switch
                {
                    0 => SwitchType.TwoPosition,
                    1 => SwitchType.ThreePosition,
                    2 => SwitchType.Disabled,
                    3 => SwitchType.UnUsed,
                    _ => SwitchType.UnUsed
                });
            }

            for (int i = 0; i < 3; i++)
            {
                // Switches 4 to 6 come from bits 8-9, 10-11 and 12-13, so the list always has six
                // entries, even for a three-switch device. The top two bits of each byte are not
                // read.
                var twoBitSwitchType = (switchType >> (8 + (i * 2))) & 3;
                types.Add(twoBitSwitchType switch
                {
                    0 => SwitchType.TwoPosition,
                    1 => SwitchType.ThreePosition,
                    2 => SwitchType.Disabled,
                    3 => SwitchType.UnUsed,
                    _ => SwitchType.UnUsed
                });
            }

            return types;
        });
    }

    public static ConfigDataReadRequestResult<List<BacklightLEDStatus>> ReadBacklightLEDStatus(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_LED_STATUS, data =>
        {
            if (data.Length < 2)
                return null;
            ushort switchType = (ushort)(data[0] | (data[1] << 8));
            List<BacklightLEDStatus> types = new List<BacklightLEDStatus>(12);

            for (int i = 0; i < 12; i++)
            {
                // Bit i of the 16-bit value becomes entry i, and a cleared bit maps to ClearLED.
                // Bits 12 to 15 are ignored.
                BacklightLEDStatus t = ((switchType >> i) & 1) == 1 ? BacklightLEDStatus.SetBacklight : BacklightLEDStatus.ClearLED;

                types.Add(t);
            }

            return types;
        });
    }

    public static ConfigDataReadRequestResult<byte> ReadFuncIndDefBright(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_FUNC_IND_DEF_BRIGHT, data =>
        {
            return data.Length < 4 ? (byte)0 : data[0];
        });
    }


    public static ConfigDataReadRequestResult<byte> ReadBackDefBright(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_BACK_DEF_BRIGHT, data =>
        {
            return data.Length < 4 ? (byte)0 : data[0];
        });
    }

    public static ConfigDataReadRequestResult<byte> ReadLEDBrightness(ICanGateway connection, byte targetAddress, int LED)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress,
            CANOPEN_OBJECT_ID_CONFIG_PARAM,
            Convert.ToByte(CANOPEN_SUBIDX_LED_BRIGHT + (LED - 1)),
            data =>
        {
            return data.Length < 4 ? (byte)0 : data[0];
        });
    }


    public static ConfigDataReadRequestResult<byte> ReadAutoSleep(ICanGateway connection, byte targetAddress)
    {
        return CanOpenProtocol.ReadSDO(connection, targetAddress, CANOPEN_OBJECT_ID_CONFIG_PARAM, CANOPEN_SUBIDX_AUTO_SLEEP, data =>
        {
            return data.Length < 4 ? (byte)0 : data[0];
        });
    }

    public static ConfigDataReadRequestResult<DeviceType> ReadDeviceType(ICanGateway connection, byte targetAddress)
    {
        // check the device type, determines number of expected messages
        const uint ProtocolFunctionCode = 0x500U;

        // Data request 
        var txID = ProtocolFunctionCode + targetAddress;
        // Only the first byte of the eight-byte request is set. With targetAddress 0x10, the
        // request goes to ID 0x510 and the reply is expected on ID 0x290.
        var tx = new byte[8] { 0x01, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0 };
        CanResultCode code = connection.SendMessage(txID, tx, tx.Length, false);
        if (code != CanResultCode.Ok)
        {
            // A failed send returns the gateway's code, with Value left at its default.
            return new(code);
        }

        int responseId = 0x280 + targetAddress;
        // Frames with another ID, or with fewer than two data bytes, are reported as Filtered so
        // the gateway keeps waiting, up to the 200 passed as the timeout argument.
        CanReadResult readResult = connection.ReceiveMessage(msg =>
        {
            if (msg.ID != responseId || msg.Data == null || msg.Data.Length < 2)
                return CanResultCode.Filtered;

            return CanResultCode.Ok;
        }, 200);

        if (readResult.Code != CanResultCode.Ok || readResult.Msg?.Data == null)
        {
            return new(readResult.Code);
        }

        // Only the low two bits of the second reply byte are kept, so the cast always yields 0 to
        // 3, whatever the rest of that byte holds.
        DeviceType deviceType = (DeviceType)(readResult.Msg.Data[1] & 0x3);

        return new(CanResultCode.Ok, deviceType);
    }
}

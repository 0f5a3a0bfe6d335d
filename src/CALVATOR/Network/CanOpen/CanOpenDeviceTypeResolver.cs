/*
 * Identifies a CANopen node by reading, in order, its manufacturer code, device name, device type,
 * software version and serial number through CanOpenSwitchReaders. Each read is retried up to five
 * times with 100 ms between attempts, and there is a 100 ms pause before each read after the
 * first. The manufacturer code and the name are required: if either read fails, a warning is
 * logged and false is returned before the node is changed. The remaining reads only fill in fields
 * on the node. True is returned only when both the vendor ID and the name match the class
 * constants.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Helpers;
using CALVATOR.Models;
using Microsoft.Extensions.Logging;
using System;

namespace CALVATOR.Network.CanOpen
{
#pragma warning disable IDE1006 // Naming Styles
    public class CanOpenDeviceTypeResolver : IDeviceTypeResolver
    {
        /// <summary>
        /// Vendor ID that must match the manufacturer code read from the node before
        /// TryDetermineType returns true.
        /// </summary>
        private const int CANopenAldaroVendorID = 0x0555; // Aldaro Vendor ID for CANopen devices
        /// <summary>
        /// Expected device name, compared ignoring case against the name read from the node.
        /// </summary>
        private const string NextGenVMDeviceName = "NextGenVM";

        private readonly ILogger _logger;
        public CanOpenDeviceTypeResolver(ILogger<CanOpenDeviceTypeResolver> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Fills in the node's identity fields as a side effect. The boolean result only says
        /// whether the node matched the expected vendor and name. A node that does not match can
        /// still come back with its manufacturer, model, ECU type, version and serial number
        /// written.
        /// </summary>
        public bool TryDetermineType(ICanGateway gw, NetworkConfig config, CANNodeModel node)
        {
            // With a missing argument nothing is read, and the node is left untouched.
            if (node == null || gw == null || config == null)
                return false;


            // The success predicate stops retrying at the first successful read. The result is
            // still checked for both null and failure afterwards.
            var manufacturerResult = RetryHelper.TryUntilSuccess(
                () => CanOpenSwitchReaders.ReadManufacturerCode(gw, node.ClaimedAddress),
                result => result.IsSuccess,
                maxAttempts: 5,
                delay: TimeSpan.FromMilliseconds(100));


            // If manufacturer reading is not successful we skip this node because we can't prove that it is Aldaro VM.
            if (manufacturerResult is null || !manufacturerResult.IsSuccess)
            {
                _logger.LogWarning($"Failed to read manufacturer code for device at address 0x{node.ClaimedAddress:X2} - {manufacturerResult}");
                return false;
            }

            // The vendor ID is not checked here. It is kept until every read is done, so the later
            // reads still run and fill in the node even when the vendor does not match.
            int vendorId = manufacturerResult.Value;


            // Pauses 100 ms between consecutive reads to the same node, on top of the retry delay.
            // The calling thread is blocked while it waits.
            System.Threading.Thread.Sleep(100);
            var nameResult = RetryHelper.TryUntilSuccess(
                () => CanOpenSwitchReaders.ReadManufacturerDeviceName(gw, node.ClaimedAddress),
                result => result.IsSuccess,
                maxAttempts: 5,
                delay: TimeSpan.FromMilliseconds(100));

            if (nameResult is null || !nameResult.IsSuccess)
            {
                _logger.LogWarning($"Failed to read device name for device at address 0x{node.ClaimedAddress:X2} - {nameResult}");
                return false;

            }

            // A null name becomes an empty string, so it is stored as ModelID and can never match
            // the expected name.
            string deviceName = nameResult.Value ?? "";


            // From here on the node is changed even if the final vendor and name check fails.
            node.Manufacturer = "Aldaro";
            node.ModelID = deviceName;
            System.Threading.Thread.Sleep(100);
            // EcuType is reset first, so a failed read, or a device type other than six or three
            // switches, leaves it as Unknown.
            node.EcuType = EcuTypes.Unknown;
            var ecuResult = RetryHelper.TryUntilSuccess(
                () => CanOpenSwitchReaders.ReadDeviceType(gw, node.ClaimedAddress),
                result => result.IsSuccess,
                maxAttempts: 5,
                delay: TimeSpan.FromMilliseconds(100));

            if (ecuResult != null && ecuResult.IsSuccess)
                    node.EcuType = ecuResult.Value switch
                    {
                        DeviceType.SixSwitches => EcuTypes.SixSwitchVM,
                        DeviceType.ThreeSwitches => EcuTypes.ThreeSwitchVM,
                        _ => EcuTypes.Unknown
                    };
            else
            {
                _logger.LogWarning($"Failed to read ECU Type for device at address 0x{node.ClaimedAddress:X2} - {ecuResult}");
            }

            System.Threading.Thread.Sleep(100);
            var swVersionResult = RetryHelper.TryUntilSuccess(
                () => CanOpenSwitchReaders.ReadSoftwareVersion(gw, node.ClaimedAddress),
                result => result.IsSuccess,
                maxAttempts: 5,
                delay: TimeSpan.FromMilliseconds(100));

            // Only a successful read with a non-null value updates SW_Version. Otherwise the
            // previous value stays.
            if(swVersionResult != null && swVersionResult.IsSuccess)
            {
                if(swVersionResult.Value != null)
                node.SW_Version = swVersionResult.Value;
                else
                {
                    _logger.LogWarning($"Failed to read software Version for device at address 0x{node.ClaimedAddress:X2} - {swVersionResult}");
                }
            }


            System.Threading.Thread.Sleep(100);
            var serialNumberResult = RetryHelper.TryUntilSuccess(
                () => CanOpenSwitchReaders.ReadSerialNumber(gw, node.ClaimedAddress),
                result => result.IsSuccess,
                maxAttempts: 5,
                delay: TimeSpan.FromMilliseconds(100));

            // A failed serial number read is logged but does not affect the return value.
            if (serialNumberResult != null && serialNumberResult.IsSuccess)
                node.SerialNumber = serialNumberResult.Value;
            else
            {
                _logger.LogWarning($"Failed to read serial number for device at address 0x{node.ClaimedAddress:X2} - {serialNumberResult}");
            }

            // Both conditions must hold. For example, the right vendor ID with a name of "Other"
            // returns false, even though the node was already filled in above.
            if (vendorId == CANopenAldaroVendorID &&  string.Equals(deviceName, NextGenVMDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation($"CANopen device '{deviceName}' at 0x{node.ClaimedAddress:X2} identified as {node.EcuType}");
                    return true;
            }




            return false;
        }
    }
}

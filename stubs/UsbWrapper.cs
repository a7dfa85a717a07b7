// Stand-in for the USB library (the UsbWrapper namespace) that the program was built against,
// which no package registry serves.  It holds only the members the program calls.  Instead of
// real USB devices it lists and talks to the stand-in devices of StandInDevices.cs.
using System;
using System.Collections.Generic;
using System.IO;

namespace Pololu.UsbWrapper
{
    /// <summary>
    /// One device found on the bus, as a device list shows it.
    /// </summary>
    public class DeviceListItem
    {
        internal DeviceListItem(ushort productId, string serialNumber)
        {
            this.productId = productId;
            this.serialNumber = serialNumber;
            text = serialNumber;
        }

        public ushort productId { get; private set; }
        public string serialNumber { get; private set; }
        /// <summary>What a device list shows for this device.</summary>
        public string text { get; set; }
    }

    /// <summary>
    /// An open connection to one device.
    /// </summary>
    public class UsbDevice : IDisposable
    {
        StandInDevice standIn;

        public UsbDevice(DeviceListItem item)
        {
            standIn = StandInBus.find(item.serialNumber, item.productId);
            if (standIn == null)
                throw new IOException("Failed to open the device: it is not connected.");
        }

        public void Dispose()
        {
            standIn = null;
        }

        public uint controlTransfer(byte requestType, byte request, ushort value, ushort index)
        {
            return controlTransfer(requestType, request, value, index, new byte[0]);
        }

        /// <summary>
        /// Sends a control request; for an IN request (requestType bit 7 set) the reply is put in
        /// data.  Returns the number of bytes moved.
        /// </summary>
        public uint controlTransfer(byte requestType, byte request, ushort value, ushort index, byte[] data)
        {
            if (standIn == null)
                throw new ObjectDisposedException("UsbDevice");
            return StandInBus.transfer(standIn, requestType, request, value, index, data);
        }

        public static List<DeviceListItem> getDeviceList(Guid deviceInterfaceGuid)
        {
            return StandInBus.list(d => d.interfaceGuid == deviceInterfaceGuid);
        }

        public static List<DeviceListItem> getDeviceList(ushort vendorId, ushort[] productIds)
        {
            return StandInBus.list(d => d.vendorId == vendorId && Array.IndexOf(productIds, d.productId) >= 0);
        }
    }

    /// <summary>
    /// Device-change notifications.  This machine sends none, so callers poll instead.
    /// </summary>
    public static class Usb
    {
        public const int WM_DEVICECHANGE = 0x0219;

        public static bool supportsNotify { get { return false; } }

        public static void notificationRegister(Guid guid, IntPtr handle)
        {
            throw new NotImplementedException("Device-change notifications are not supported on this machine.");
        }
    }
}

// Stand-in for the libusb-1.0 C library (no USB here): the device list holds the simulated cluster's masters; bulk transfers on endpoints 0x01/0x81 carry their 64-byte packets.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using TelvomexDevice;

namespace LibUsb
{
    public struct DeviceDescriptor
    {
        public ushort idVendor;
        public ushort idProduct;
    }

    public static class NativeMethods
    {
        const int LIBUSB_ERROR_NOT_FOUND = -5, LIBUSB_ERROR_TIMEOUT = -7;
        // A device pointer is the master's place in the list plus one; a handle is the device pointer.
        static List<SimMaster> devices = new List<SimMaster>();

        public static int libusb_init(out IntPtr ctx)
        {
            ctx = new IntPtr(1);
            return 0;
        }

        public static void libusb_exit(IntPtr ctx)
        {
            devices = new List<SimMaster>();
        }

        public static int libusb_get_device_list(IntPtr ctx, out IntPtr list)
        {
            devices = SimWorld.MastersOf(SimWorld.UsbVid, SimWorld.UsbPid);
            list = Marshal.AllocHGlobal((devices.Count + 1) * IntPtr.Size);
            for (int i = 0; i <= devices.Count; i++)
                Marshal.WriteIntPtr(list, i * IntPtr.Size, new IntPtr(i < devices.Count ? i + 1 : 0));
            return devices.Count;
        }

        public static void libusb_free_device_list(IntPtr list, int unref_devices)
        {
            Marshal.FreeHGlobal(list);
        }

        static SimMaster Of(IntPtr dev)
        {
            int i = dev.ToInt32() - 1;
            return i >= 0 && i < devices.Count ? devices[i] : null;
        }

        public static int libusb_get_device_descriptor(IntPtr dev, ref DeviceDescriptor desc)
        {
            if (Of(dev) == null)
                return LIBUSB_ERROR_NOT_FOUND;
            desc.idVendor = SimWorld.UsbVid;
            desc.idProduct = SimWorld.UsbPid;
            return 0;
        }

        public static int libusb_open(IntPtr dev, out IntPtr handle)
        {
            handle = Of(dev) != null ? dev : IntPtr.Zero;
            return handle == IntPtr.Zero ? LIBUSB_ERROR_NOT_FOUND : 0;
        }

        public static void libusb_close(IntPtr handle) { }

        /// <summary>
        /// Claiming always succeeds here, while libusb can fail, for instance when the interface is
        /// already claimed elsewhere.
        /// </summary>
        public static int libusb_claim_interface(IntPtr handle, int interface_number) { return 0; }

        public static int libusb_release_interface(IntPtr handle, int interface_number) { return 0; }

        // The serial number string (index 3) as ASCII; returns its length.
        public static int libusb_get_string_descriptor_ascii(IntPtr handle, byte desc_index, StringBuilder data, int length)
        {
            SimMaster m = Of(handle);
            // Only index 3 answers, whatever the device descriptor's iSerialNumber says, while
            // libusb reads any string index the device has.
            if (m == null || desc_index != 3)
                return LIBUSB_ERROR_NOT_FOUND;
            data.Clear().Append(m.Serial, 0, Math.Min(m.Serial.Length, length));
            return data.Length;
        }

        public static int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, ref int transferred, uint timeout)
        {
            SimMaster m = Of(handle);
            transferred = 0;
            if (m == null)
                return LIBUSB_ERROR_NOT_FOUND;
            if (endpoint == 0x01)
            {
                m.Receive(data, 0);
                transferred = length;
                return 0;
            }
            // The timeout is ignored and every endpoint other than 0x01 is read from, while libusb
            // waits up to timeout milliseconds, with 0 meaning no limit.
            byte[] packet = m.NextReply();
            if (packet == null)
                return LIBUSB_ERROR_TIMEOUT;
            transferred = Math.Min(packet.Length, length);
            Array.Copy(packet, data, transferred);
            return 0;
        }
    }
}

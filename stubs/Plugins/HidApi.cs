// Stand-in for the hidapi C library (no USB here): its enumeration, open by serial, 65-byte report writes and timed reads reach the simulated cluster's masters.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TelvomexDevice;

namespace HidApi
{
    /// <summary>
    /// Only serial_number and next are kept, unlike hidapi's hid_device_info, which begins with
    /// path, vendor_id and product_id and has further fields after them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HidDeviceInfo
    {
        public IntPtr serial_number;
        public IntPtr next;
    }

    public static class NativeMethods
    {
        const int SerialBytes = 256;
        static readonly Dictionary<IntPtr, SimMaster> open = new Dictionary<IntPtr, SimMaster>();
        static long lastHandle;

        public static int hid_init() { return 0; }

        public static int hid_exit()
        {
            open.Clear();
            return 0;
        }

        // A linked list in unmanaged memory, one node a master; serial numbers are wide (UTF-16) strings.
        public static IntPtr hid_enumerate(ushort vendor_id, ushort product_id)
        {
            IntPtr head = IntPtr.Zero;
            List<SimMaster> masters = SimWorld.MastersOf(vendor_id, product_id);
            for (int i = masters.Count - 1; i >= 0; i--)
            {
                HidDeviceInfo info = new HidDeviceInfo { next = head };
                info.serial_number = Marshal.AllocHGlobal(SerialBytes);
                Marshal.Copy(new byte[SerialBytes], 0, info.serial_number, SerialBytes);
                char[] serial = masters[i].Serial.ToCharArray();
                Marshal.Copy(serial, 0, info.serial_number, serial.Length);
                head = Marshal.AllocHGlobal(Marshal.SizeOf<HidDeviceInfo>());
                Marshal.StructureToPtr(info, head, false);
            }
            return head;
        }

        public static void hid_free_enumeration(IntPtr devs)
        {
            while (devs != IntPtr.Zero)
            {
                HidDeviceInfo info = Marshal.PtrToStructure<HidDeviceInfo>(devs);
                Marshal.FreeHGlobal(info.serial_number);
                Marshal.FreeHGlobal(devs);
                devs = info.next;
            }
        }

        public static IntPtr hid_open(ushort vendor_id, ushort product_id, IntPtr serial_number)
        {
            string serial = serial_number == IntPtr.Zero ? null : Marshal.PtrToStringUni(serial_number);
            foreach (SimMaster m in SimWorld.MastersOf(vendor_id, product_id))
            {
                if (serial == null || m.Serial == serial)
                {
                    IntPtr handle = new IntPtr(++lastHandle);
                    open[handle] = m;
                    return handle;
                }
            }
            return IntPtr.Zero;
        }

        public static void hid_close(IntPtr device)
        {
            open.Remove(device);
        }

        // Byte 0 is the report id; the 64-byte packet follows.
        public static int hid_write(IntPtr device, byte[] data, nuint length)
        {
            SimMaster m;
            // Writes shorter than 8 bytes fail here with -1, while hidapi itself sets no such
            // minimum.
            if (!open.TryGetValue(device, out m) || (int)length < 8)
                return -1;
            m.Receive(data, 1);
            return (int)length;
        }

        // The next reply packet, or 0 when none came within the timeout.
        public static int hid_read_timeout(IntPtr device, byte[] data, nuint length, int milliseconds)
        {
            SimMaster m;
            if (!open.TryGetValue(device, out m))
                return -1;
            // The timeout is ignored: when no reply is queued this returns 0 at once, where hidapi
            // waits up to the given milliseconds, or without limit when it is -1.
            byte[] packet = m.NextReply();
            if (packet == null)
                return 0;
            int n = Math.Min(packet.Length, (int)length);
            Array.Copy(packet, data, n);
            return n;
        }
    }
}

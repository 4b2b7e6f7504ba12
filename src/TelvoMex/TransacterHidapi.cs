/*
 * Implements ITransacter over the native hidapi library, keeping one open device handle in
 * _handle. List enumerates the devices that match a vendor/product pair and returns their serials
 * in sorted order; Open turns a serial, or none, into the handle that Close, Write and Read use.
 * Open and Close return 0 or 1, Write and Read return 0 or -1, and Init and List pass on hidapi's
 * init result and the device count.
 */
using TelvoMex;
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TelvoMex
{
    public class TransacterHidapi : ITransacter
    {
        private IntPtr _handle; // Hidapi device. nullptr is device not open

        public int Init()
        {
            CoreDesktop.self.DebugPublish("Init hidapi", false);
            return HidApi.NativeMethods.hid_init();
        }

        public void Exit()
        {
            HidApi.NativeMethods.hid_exit();
        }

        public int List(ushort vid, ushort pid, out string[] serials)
        {
            serials = new string[0];

            int cnt = 0;
            // Walks the linked list returned by hid_enumerate through each entry's next pointer
            // and frees the whole list once afterwards.
            IntPtr devs = HidApi.NativeMethods.hid_enumerate(vid, pid);
            IntPtr cur_dev = devs;

            int cntDevice = 0;
            while (cur_dev != IntPtr.Zero)
            {
                cntDevice++;
                HidApi.HidDeviceInfo device = (HidApi.HidDeviceInfo)Marshal.PtrToStructure(cur_dev, typeof(HidApi.HidDeviceInfo));

                // Append to list
                Array.Resize(ref serials, cnt + 1);


                // Adding "\0" guarantees that IndexOf finds a terminator, and the Substring keeps
                // it, so each serial ends in '\0'. Example: "AB12" becomes "AB12\0".
                string str = Marshal.PtrToStringUni(device.serial_number) + "\0";
                int termIndex = str.IndexOf('\0');
                serials[cnt] = str.Substring(0, termIndex + 1);
                cnt++;

                cur_dev = device.next;
            }

            HidApi.NativeMethods.hid_free_enumeration(devs);

            // The serials are sorted, so their order can differ from the enumeration order; the
            // count returned is the number of matching devices.
            Array.Sort(serials);

            return cnt;
        }

        public int Open(ushort vid, ushort pid, string serial = "")
        {
            // The serial is encoded as UTF-16 with a terminating NUL before it is copied to
            // unmanaged memory for hid_open.
            byte[] serialBytes = Encoding.Unicode.GetBytes(serial + "\0");
            IntPtr unmanagedPointer = IntPtr.Zero; // no serial: hidapi opens the first device
            if (serial != "")
            {
                unmanagedPointer = Marshal.AllocHGlobal(serialBytes.Length);
                Marshal.Copy(serialBytes, 0, unmanagedPointer, serialBytes.Length);
            }
            _handle = HidApi.NativeMethods.hid_open(vid, pid, unmanagedPointer);
            Marshal.FreeHGlobal(unmanagedPointer);
            // Returns 1 when hid_open gives no handle and 0 when a device is open.
            if (_handle == IntPtr.Zero)
            {
                return 1;
            }

            return 0;
        }

        public void Close()
        {
            if (_handle != IntPtr.Zero)
            {
                HidApi.NativeMethods.hid_close(_handle);
                _handle = IntPtr.Zero;
            }
        }

        public int Write(byte[] bytes)
        {
            if (_handle == IntPtr.Zero)
            {
                return -1;
            }

            int res = HidApi.NativeMethods.hid_write(_handle, bytes, (uint)bytes.Length);

            var hexvalue = String.Join(" ", bytes);
            // Returns -1 when no device is open or no bytes were written; the number of bytes sent
            // is not reported.
            if (res <= 0)
            {
                return -1;
            }

            return 0;
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {
            // Reads into a fresh 64-byte buffer with the given timeout in milliseconds; zero bytes
            // read (a timeout) and errors both return -1.
            bytes = new byte[64];

            if (_handle == IntPtr.Zero)
            {
                return -1;
            }

            int res = HidApi.NativeMethods.hid_read_timeout(_handle, bytes, (uint)bytes.Length, (int)nTimeout);

            var hexvalue = String.Join(" ", bytes);
            if (res <= 0)
            {
                return -1;
            }

            return 0;
        }
    }
}

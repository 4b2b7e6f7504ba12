/*
 * Implements ITransacter over libusb with one context created by Init. List closes any handles
 * from the previous listing, then opens and claims interface 0 on every device matching the
 * vendor/product pair and keeps its handle and serial. Open only picks one of those listed
 * handles, so List must run before Open. Write and Read then do 64-byte bulk transfers on
 * endpoints 0x01 (OUT) and 0x81 (IN), as USB endpoint addressing defines them.
 */
using TelvoMex;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TelvoMex
{
    public class TransacterLibusb : ITransacter
    {
        private IntPtr _cntx;
        private int _cntDevices;
        private IntPtr _handle;
        private IntPtr[] _handles;
        private string[] _serials;

        public int Init()
        {
            int res = LibUsb.NativeMethods.libusb_init(out _cntx);
            // Init blocks the calling thread for 2 s before it returns libusb's result.
            Thread.Sleep(2000);

            return res;
        }

        public void Exit()
        {
            LibUsb.NativeMethods.libusb_exit(_cntx);
        }

        public int List(ushort vid, ushort pid, out string[] serials)
        {
            // Releases and closes every handle from the previous call, because each listing
            // reopens all matching devices.
            for (int i = 0; i < _cntDevices; i++)
            {
                LibUsb.NativeMethods.libusb_release_interface(_handles[i], 0);
                LibUsb.NativeMethods.libusb_close(_handles[i]);
            }

            _cntDevices = 0;
            _handles = new IntPtr[0];
            _serials = new string[0];

            IntPtr devices;
            var cntAllDevice = LibUsb.NativeMethods.libusb_get_device_list(_cntx, out devices);

            IntPtr[] devs = new IntPtr[cntAllDevice];
            Marshal.Copy(devices, devs, 0, cntAllDevice);

            // for each device in the global device list
            for (int devIdx = 0; devIdx < cntAllDevice; devIdx++)
            {
                var desc = new LibUsb.DeviceDescriptor();
                int res = 0;
                res = LibUsb.NativeMethods.libusb_get_device_descriptor(devs[devIdx], ref desc);
                if (res == 0)
                {
                    // if this is the right device
                    if (desc.idVendor == vid && desc.idProduct == pid)
                    {
                        // append to device list
                        Array.Resize(ref _handles, _cntDevices + 1);
                        // The slots are grown before libusb_open; when opening or claiming fails,
                        // the count is not advanced, so the next matching device reuses the same
                        // slot.
                        Array.Resize(ref _serials, _cntDevices + 1);
                        res = LibUsb.NativeMethods.libusb_open(devs[devIdx], out _handles[_cntDevices]);
                        
                        if (res == 0)
                        {
                            res = LibUsb.NativeMethods.libusb_claim_interface(_handles[_cntDevices], 0);
                            if (res != 0)
                            {
                                // A device whose interface cannot be claimed is closed and left
                                // out of the list.
                                LibUsb.NativeMethods.libusb_close(_handles[_cntDevices]);
                                continue;
                            }

                            var serial = new StringBuilder();
                            // The builder is sized to 510 characters so that it can hold the
                            // descriptor text.
                            serial.Length = 255 * 2;
                            res = LibUsb.NativeMethods.libusb_get_string_descriptor_ascii(_handles[_cntDevices], 3, serial, serial.Length);

                            // A negative result (an error) is clamped to 0, and the serial is
                            // taken as the last res characters of the builder's text.
                            res = Math.Max(res, 0); // no serial descriptor: an empty serial
                            _serials[_cntDevices] = serial.ToString().Substring(serial.Length - res, res);
                            _cntDevices++;
                        }
                    }
                }
            }
            serials = _serials;

            LibUsb.NativeMethods.libusb_free_device_list(devices, 0);

            return _cntDevices;
        }

        public int Open(ushort vid, ushort pid, string serial = "")
        {
            if (_cntDevices == 0)
            {
                return 1;
            }

            // Without a serial, the first listed device is used; otherwise the serial must match
            // exactly, and 1 is returned when nothing matches.
            if (serial == "")
            {
                _handle = _handles[0];
                return 0;
            }

            for (int devIdx = 0; devIdx < _cntDevices; devIdx++)
            {
                if (_serials[devIdx] == serial)
                {
                    _handle = _handles[devIdx];

                    return 0;
                }
            }

            return 1;
        }

        /// <summary>
        /// Handles are not closed here; they stay open until the next List call closes them.
        /// </summary>
        public void Close()
        {
        }

        public int Write(byte[] bytes)
        {
            byte[] buf = new byte[64];
            // Byte 0 of the caller's buffer is skipped and the next 64 bytes are sent, so the
            // input must be at least 65 bytes long. The timeout is 1200 ms, and libusb's result
            // code is returned.
            Array.Copy(bytes, 1, buf, 0, 64);
           
            int actual = 0;
            return LibUsb.NativeMethods.libusb_bulk_transfer(_handle, 0x01, buf, 64, ref actual, 1200);
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {
            bytes = new byte[64];
            int actual = 0;

            // Reads up to 64 bytes with the caller's timeout; the number of bytes actually read is
            // not returned.
            return LibUsb.NativeMethods.libusb_bulk_transfer(_handle, 0x81, bytes, 64, ref actual, nTimeout);
        }
    }
}

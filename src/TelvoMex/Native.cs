using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace TelvoMex
{
    // Finds the native libraries under the names the platforms install them with
    static class NativeLibraries
    {
        static bool _registered;

        internal static void Register()
        {
            lock (typeof(NativeLibraries))
            {
                if (_registered)
                {
                    return;
                }
                _registered = true;
                NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly, Resolve);
            }
        }

        static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            string[] names;
            if (name == HidApi.NativeMethods.LIBRARY)
            {
                names = new[] { "hidapi-hidraw", "libhidapi-hidraw.so.0", "hidapi", "libhidapi-libusb.so.0", "libhidapi.dylib" };
            }
            else if (name == LibUsb.NativeMethods.LIBRARY)
            {
                names = new[] { "libusb-1.0", "libusb-1.0.so.0", "libusb-1.0.dylib", "libusb-1.0.0.dylib" };
            }
            else
            {
                return IntPtr.Zero;
            }
            foreach (string n in names)
            {
                IntPtr handle;
                if (NativeLibrary.TryLoad(n, assembly, path, out handle))
                {
                    return handle;
                }
            }
            return IntPtr.Zero;
        }
    }

    namespace HidApi
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct HidDeviceInfo
        {
            public IntPtr path;
            public ushort vendor_id;
            public ushort product_id;
            public IntPtr serial_number;
            public ushort release_number;
            public IntPtr manufacturer_string;
            public IntPtr product_string;
            public ushort usage_page;
            public ushort usage;
            public int interface_number;
            public IntPtr next;
        }

        public static class NativeMethods
        {
            public const string LIBRARY = "hidapi-hidraw";

            static NativeMethods()
            {
                NativeLibraries.Register();
            }

            [DllImport(LIBRARY)] public static extern int hid_init();
            [DllImport(LIBRARY)] public static extern int hid_exit();
            [DllImport(LIBRARY)] public static extern IntPtr hid_enumerate(ushort vendor_id, ushort product_id);
            [DllImport(LIBRARY)] public static extern void hid_free_enumeration(IntPtr devs);
            [DllImport(LIBRARY)] public static extern IntPtr hid_open(ushort vendor_id, ushort product_id, IntPtr serial_number);
            [DllImport(LIBRARY)] public static extern void hid_close(IntPtr device);
            [DllImport(LIBRARY)] public static extern int hid_write(IntPtr device, byte[] data, nuint length);
            [DllImport(LIBRARY)] public static extern int hid_read_timeout(IntPtr device, byte[] data, nuint length, int milliseconds);
        }
    }

    namespace LibUsb
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceDescriptor
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }

        public static class NativeMethods
        {
            public const string LIBRARY = "libusb-1.0";

            static NativeMethods()
            {
                NativeLibraries.Register();
            }

            [DllImport(LIBRARY)] public static extern int libusb_init(out IntPtr ctx);
            [DllImport(LIBRARY)] public static extern void libusb_exit(IntPtr ctx);
            [DllImport(LIBRARY)] public static extern int libusb_get_device_list(IntPtr ctx, out IntPtr list);
            [DllImport(LIBRARY)] public static extern void libusb_free_device_list(IntPtr list, int unref_devices);
            [DllImport(LIBRARY)] public static extern int libusb_get_device_descriptor(IntPtr dev, ref DeviceDescriptor desc);
            [DllImport(LIBRARY)] public static extern int libusb_open(IntPtr dev, out IntPtr handle);
            [DllImport(LIBRARY)] public static extern void libusb_close(IntPtr handle);
            [DllImport(LIBRARY)] public static extern int libusb_claim_interface(IntPtr handle, int interface_number);
            [DllImport(LIBRARY)] public static extern int libusb_release_interface(IntPtr handle, int interface_number);
            [DllImport(LIBRARY, CharSet = CharSet.Ansi)] public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte desc_index, StringBuilder data, int length);
            [DllImport(LIBRARY)] public static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, ref int transferred, uint timeout);
        }
    }
}

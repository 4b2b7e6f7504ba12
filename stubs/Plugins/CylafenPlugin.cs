// Stand-in for the project's Android Java plug-in com.CylafenMedicine.Telvomex.CylafenPlugin (no Android here): permissions of a stand-in Android level, USB reaching the simulated cluster.
using System;
using System.Collections.Generic;
using TelvomexDevice;

namespace com.CylafenMedicine.Telvomex
{
    public static class CylafenPlugin
    {
        const string ScanPermission = "android.permission.BLUETOOTH_SCAN";
        const string ConnectPermission = "android.permission.BLUETOOTH_CONNECT";

        /// <summary>The stand-in Android API level. Bluetooth scan/connect are runtime permissions from 31 on.</summary>
        public static int AndroidLevel = 33;

        static bool usbOpen;
        static SimMaster lastMaster;
        static int masterCursor;

        internal static bool IsRuntimePermission(string permission)
        {
            if (permission == ScanPermission || permission == ConnectPermission)
                return AndroidLevel >= 31;
            return AndroidLevel >= 23;
        }

        public static bool NeedToAskPermissions()
        {
            return IsRuntimePermission(ScanPermission);
        }

        // The system dialog: the stand-in user answers as the engine's Android permission stand-in says.
        public static void RequestScanPermission()
        {
            UnityEngine.Android.Permission.RequestUserPermission(ScanPermission);
        }

        public static void RequestConnectPermission()
        {
            UnityEngine.Android.Permission.RequestUserPermission(ConnectPermission);
        }

        public static void initUsbDevice()
        {
            usbOpen = SimWorld.Masters.Count > 0;
        }

        public static string InitList()
        {
            if (!usbOpen)
                return "";
            masterCursor = 0;
            List<string> serials = new List<string>();
            foreach (SimMaster m in SimWorld.Masters)
                serials.Add(m.Serial);
            return string.Join(",", serials);
        }

        // The plug-in has no open-by-serial: a device address picks the master that holds it; requests to a master
        // (address 0) walk the masters in InitList order, and after a changed cluster that master is asked again.
        public static string Write(string encoded)
        {
            byte[] frame = Convert.FromHexString(encoded);
            if (!usbOpen || frame.Length < 7 || SimWorld.Masters.Count == 0)
                return "0";
            SimMaster m = SimWorld.MasterOf(frame[6]);
            if (m == null)
            {
                masterCursor %= SimWorld.Masters.Count;
                m = SimWorld.Masters[masterCursor];
                if (frame[6] == 0 && frame[0] == 0 && frame[1] == 0)
                    masterCursor++;
            }
            m.Receive(frame, 0);
            if (m.AnsweredChanged)
                masterCursor = SimWorld.Masters.IndexOf(m);
            lastMaster = m;
            return frame.Length.ToString();
        }

        public static string Read(string timeout)
        {
            byte[] packet = lastMaster != null ? lastMaster.NextReply() : null;
            return packet == null ? "" : Convert.ToHexString(packet);
        }
    }
}

// Stand-in for the Telvomex hardware around the program (no devices here): USB clusters of simulated devices, the Bluetooth devices, and the host's console actions on them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelvomexDevice
{
    /// <summary>Collects the packets of one request (offset, total length and size in the header).</summary>
    class RequestAssembler
    {
        byte[] request;

        public byte[] Add(byte[] frame, int at)
        {
            int offset = frame[at] | (frame[at + 1] << 8);
            int total = frame[at + 2] | (frame[at + 3] << 8);
            if (offset == 0 || request == null || request.Length != total)
                request = new byte[Math.Max(total, 1)];
            int size = Math.Max(0, Math.Min(frame[at + 4], Math.Min(frame.Length - at - 7, total - offset)));
            Array.Copy(frame, at + 7, request, offset, size);
            if (offset + size < total)
                return null;
            byte[] done = request;
            request = null;
            return done;
        }
    }

    /// <summary>A USB cluster master: routes a request to the device named by the address byte and queues the reply packets.</summary>
    public class SimMaster
    {
        public readonly string Serial;
        public readonly List<SimDevice> Devices = new List<SimDevice>();
        internal bool Changed;
        internal bool AnsweredChanged;
        readonly RequestAssembler assembler = new RequestAssembler();
        readonly Queue<byte[]> replies = new Queue<byte[]>();

        public SimMaster(string serial)
        {
            Serial = serial;
        }

        public void Receive(byte[] frame, int at)
        {
            lock (SimWorld.Sync)
            {
                byte address = frame[at + 6];
                AnsweredChanged = false;
                byte[] request = assembler.Add(frame, at);
                if (request == null)
                    return;
                replies.Clear();
                foreach (byte[] p in SimWorld.Frames(Dispatch(address, request), address, 64))
                    replies.Enqueue(p);
            }
        }

        SimReply Dispatch(byte address, byte[] request)
        {
            byte cmd = request[0];
            AnsweredChanged = Changed;
            if (Changed)
            {
                Changed = false;
                return SimReply.Fail(SimDevice.ERR_CLUSTER_CHANGED, cmd, SimDevice.ERR_CLUSTER_CHANGED);
            }
            if (cmd == SimDevice.ENUMERATE)
                return SimDevice.Enumerate(Devices);
            foreach (SimDevice d in Devices)
                if (d.Address == address && d.Plugged)
                    return d.Handle(request);
            return SimReply.Fail(SimDevice.ERR_WRONG_ADDRESS, cmd, SimDevice.ERR_WRONG_ADDRESS);
        }

        public byte[] NextReply()
        {
            lock (SimWorld.Sync)
                return replies.Count > 0 ? replies.Dequeue() : null;
        }
    }

    public static class SimWorld
    {
        internal const ushort UsbVid = 0x1209, UsbPid = 0xB151;
        internal const string BleService = "9ad00001-ff26-11eb-9a03-0242ac130003";
        internal const string BleWrite = "9ad00002-ff26-11eb-9a03-0242ac130003";
        internal const string BleNotify = "9ad00003-ff26-11eb-9a03-0242ac130003";
        const int BlePacket = 244;

        internal static readonly object Sync = new object();
        internal static List<SimMaster> Masters = new List<SimMaster>();
        internal static List<SimDevice> BleDevices = new List<SimDevice>();
        static readonly Dictionary<SimDevice, RequestAssembler> bleAssemblers = new Dictionary<SimDevice, RequestAssembler>();

        /// <summary>Two USB masters: addresses 1-4 (Telvomex 132 and 305) on the first, 5-6 (cubes, 1002) on the second.</summary>
        public static void SetupUsb()
        {
            lock (Sync)
            {
                SimMaster m1 = new SimMaster("TMXM0001"), m2 = new SimMaster("TMXM0002");
                m1.Devices.Add(new SimDevice(1, 132, 52, true));
                m1.Devices.Add(new SimDevice(2, 132, 18, false));
                m1.Devices.Add(new SimDevice(3, 305, 14, true));
                m1.Devices.Add(new SimDevice(4, 305, 14, false));
                m2.Devices.Add(new SimDevice(5, 1002, 7, true));
                m2.Devices.Add(new SimDevice(6, 1002, 7, true));
                Masters = new List<SimMaster> { m1, m2 };
                BleDevices = new List<SimDevice>();
                bleAssemblers.Clear();
                BluetoothLEHardwareInterface.Reset();
                UnityEngine.Time.Restart();
            }
        }

        /// <summary>Two advertising Bluetooth devices, addresses 1 and 2.</summary>
        public static void SetupBluetooth()
        {
            lock (Sync)
            {
                Masters = new List<SimMaster>();
                BleDevices = new List<SimDevice>();
                bleAssemblers.Clear();
                BluetoothLEHardwareInterface.Reset();
                UnityEngine.Time.Restart();
                ushort[] hw = { 305, 132 };
                for (byte a = 1; a <= 2; a++)
                {
                    SimDevice d = new SimDevice(a, hw[a - 1], (ushort)(hw[a - 1] == 305 ? 14 : 18), a == 1);
                    d.Name = "Telvomex-" + (d.Serial % 10000).ToString("0000");
                    d.BleAddress = "C0:4E:5A:00:00:" + a.ToString("X2");
                    BleDevices.Add(d);
                    bleAssemblers[d] = new RequestAssembler();
                }
            }
        }

        /// <summary>The masters on the USB bus that carry the vendor and product id, in serial order.</summary>
        internal static List<SimMaster> MastersOf(ushort vid, ushort pid)
        {
            lock (Sync)
            {
                List<SimMaster> list = vid == UsbVid && pid == UsbPid ? new List<SimMaster>(Masters) : new List<SimMaster>();
                list.Sort((x, y) => string.CompareOrdinal(x.Serial, y.Serial));
                return list;
            }
        }

        internal static SimMaster MasterOf(byte address)
        {
            lock (Sync)
            {
                foreach (SimMaster m in Masters)
                    foreach (SimDevice d in m.Devices)
                        if (d.Address == address)
                            return m;
                return null;
            }
        }

        internal static SimDevice FindBle(string bleAddress)
        {
            foreach (SimDevice d in BleDevices)
                if (d.BleAddress == bleAddress)
                    return d;
            return null;
        }

        // One Bluetooth frame (header at byte 0) to the linked device; the reply frames when the request is complete.
        internal static List<byte[]> BleWriteFrame(SimDevice d, byte[] frame)
        {
            lock (Sync)
            {
                if (frame == null || frame.Length < 8)
                    return null;
                byte[] request = bleAssemblers[d].Add(frame, 0);
                if (request == null)
                    return null;
                SimReply r = request[0] == SimDevice.ENUMERATE ? SimDevice.Enumerate(new[] { d }) : d.Handle(request);
                return Frames(r, d.Address, BlePacket);
            }
        }

        // Header: offset, total length, packet size, flags (0x80 = error) with the packet count, address; then the payload.
        // Frames are 64 bytes; a Bluetooth frame grows up to packetSize for a longer payload.
        internal static List<byte[]> Frames(SimReply r, byte address, int packetSize)
        {
            byte[] data = r.Data;
            int chunk = packetSize - 7;
            int count = Math.Max(1, (data.Length + chunk - 1) / chunk);
            List<byte[]> frames = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                int offset = i * chunk;
                int size = Math.Min(chunk, data.Length - offset);
                byte[] p = new byte[Math.Max(64, 7 + size)];
                p[0] = (byte)offset;
                p[1] = (byte)(offset >> 8);
                p[2] = (byte)data.Length;
                p[3] = (byte)(data.Length >> 8);
                p[4] = (byte)size;
                p[5] = (byte)((r.IsError ? 0x80 : 0) | Math.Min(count, 0x7F));
                p[6] = address;
                Array.Copy(data, offset, p, 7, size);
                frames.Add(p);
            }
            return frames;
        }

        static SimDevice Find(string addr, out SimMaster master)
        {
            master = null;
            byte a;
            if (!byte.TryParse(addr, out a))
                return null;
            foreach (SimMaster m in Masters)
                foreach (SimDevice d in m.Devices)
                    if (d.Address == a)
                    {
                        master = m;
                        return d;
                    }
            foreach (SimDevice d in BleDevices)
                if (d.Address == a)
                    return d;
            return null;
        }

        /// <summary>Console: list | cartridge ADDR in|out | battery ADDR PCT | warning ADDR CODE | error ADDR CODE | curve ADDR CHANNEL rise|flat | unplug ADDR | plug ADDR (CODE hex, CHANNEL 1-4).</summary>
        public static string Command(string[] args)
        {
            int skip = args.Length > 0 && args[0] == "device" ? 1 : 0;
            string verb = args.Length > skip ? args[skip] : "";
            string[] a = new string[args.Length - skip];
            Array.Copy(args, skip, a, 0, a.Length);
            lock (Sync)
            {
                if (verb == "list")
                {
                    List<string> lines = new List<string>();
                    foreach (SimMaster m in Masters)
                        foreach (SimDevice d in m.Devices)
                            lines.Add(m.Serial + " " + d.Describe());
                    foreach (SimDevice d in BleDevices)
                        lines.Add("bluetooth " + d.Describe());
                    return lines.Count > 0 ? string.Join("\n", lines) : "no devices";
                }
                SimMaster master;
                SimDevice dev = a.Length > 1 ? Find(a[1], out master) : Find("", out master);
                if (dev == null)
                    return "device: no device " + (a.Length > 1 ? a[1] : "(address missing)");
                string arg = a.Length > 2 ? a[2] : "";
                ushort code;
                switch (verb)
                {
                    case "cartridge":
                        if (arg != "in" && arg != "out") break;
                        dev.SetCartridge(arg == "in");
                        return "device " + dev.Address + ": cartridge " + arg;
                    case "battery":
                        int pct;
                        if (!int.TryParse(arg, out pct) || pct < 0 || pct > 100) break;
                        dev.Battery = (byte)pct;
                        return "device " + dev.Address + ": battery " + pct + "%";
                    case "warning":
                        if (!ushort.TryParse(arg, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) break;
                        dev.SetWarning(code);
                        return "device " + dev.Address + ": warning W" + code.ToString("X");
                    case "error":
                        if (!ushort.TryParse(arg, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) break;
                        dev.RaiseError(code);
                        return "device " + dev.Address + ": error " + code.ToString("X");
                    case "curve":
                        int ch;
                        string shape = a.Length > 3 ? a[3] : "";
                        if (!int.TryParse(arg, out ch) || ch < 1 || ch > dev.Channels || (shape != "rise" && shape != "flat")) break;
                        dev.Rise[ch - 1] = shape == "rise";
                        return "device " + dev.Address + ": channel " + ch + " " + shape;
                    case "unplug":
                    case "plug":
                        dev.Plugged = verb == "plug";
                        if (master != null)
                            master.Changed = true;
                        else if (dev.Plugged)
                            BluetoothLEHardwareInterface.Advertise(dev);
                        else
                            BluetoothLEHardwareInterface.DropLink(dev);
                        return "device " + dev.Address + ": " + verb + "ged";
                    default:
                        return "device: unknown action " + verb;
                }
                return "device: bad arguments for " + verb;
            }
        }
    }
}

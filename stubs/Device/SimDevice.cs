// Stand-in for the Telvomex device hardware (no device here): one simulated device answering the framed protocol, its state moving in game time.
using System;
using System.Collections.Generic;
using TelvoMex;
using UnityEngine;

namespace TelvomexDevice
{
    /// <summary>A reply payload (starting with the command echo), or an error: class, command, code.</summary>
    public struct SimReply
    {
        public byte[] Data;
        public bool IsError;

        public static SimReply Fail(byte cls, byte command, byte code)
        {
            return new SimReply { IsError = true, Data = new byte[] { cls, command, code } };
        }
    }

    public class SimDevice
    {
        internal const byte GET_DEVICE_INFO = 0x02, GET_DEVICE_STATUS = 0x03, GET_PD_DATA = 0x04, SET_TEST_STATE = 0x05,
            GET_HEATER_DATA = 0x07, GET_HEATER_PARAM = 0x08, SET_HEATER_PARAM = 0x09, HEAT_CONTROL = 0x10,
            GET_RAW_DETECTOR_DATA = 0x22, DETECTOR_CONTROL = 0x34, ENUMERATE = 0x35, GET_ASSAY_INFO = 0x37,
            WRITE_ASSAY = 0x38, SET_ASSAY_STATUS = 0x39, GET_INCLINATION = 0x3A, GET_NVM_DATA = 0x40, SET_NVM_DATA = 0x41,
            CONFIRM = 0x42, GET_ERRORS = 0x45, SET_DISPLAYED_DATA = 0x46, GET_POWER_INFO = 0x49, ERROR_RESET = 0x78;
        internal const byte ERR_UNKNOWN_COMMAND = 0x05, ERR_WRONG_ADDRESS = 0x0A, ERR_CLUSTER_CHANGED = 0x0B, ERR_COMMAND_SPECIFIC = 0xA0;
        // Codes of command-specific errors (byte 9 of an error reply).
        public const byte CODE_BAD_PARAMETER = 2, CODE_NO_CARTRIDGE = 3, CODE_BUSY = 4;
        // Warning raised when the cartridge is pulled out during a test.
        public const ushort WARNING_CARTRIDGE_REMOVED = 0x304;

        /// <summary>Game seconds between two measured points (two a minute).</summary>
        public const float PointInterval = 30f;
        const int Ambient = 250;

        public readonly byte Address;
        public readonly ulong Serial;
        public readonly ushort Hardware;
        public readonly ushort Firmware;
        public readonly string MfgSerial;
        public string Name = "";
        public string BleAddress = "";
        public bool Plugged = true;
        public byte Battery;
        public readonly bool[] Rise = new bool[4];
        public bool IsCube { get { return Hardware == 1002; } }
        public int Channels { get { return IsCube ? 2 : 4; } }

        bool cartridge;
        bool armed;                 // device Ready: armed for a start
        bool assayReady;            // the armed cartridge stays Ready until pulled or set again
        bool testOn;
        bool testCompleted;
        float testStart, testEnd;
        int testSec;
        readonly List<ushort[]> points = new List<ushort[]>();
        int pointPointer;
        ushort warning;
        bool errorOn;
        ushort lastError;
        ushort flags;
        readonly List<uint[]> errorLog = new List<uint[]>();
        int errorCounter;
        ChannelControl heatControl = ChannelControl.Auto;
        short manualTemp;
        ushort manualPwm;
        float manualSince;
        float tempAtControl = Ambient;
        readonly int[][] heaterParams = { new[] { 1200, 40, 300, 50, 1000, 1000, 0, 650 } };
        bool ledOn = true;
        readonly short alpha = 0, beta = 0;
        float pingUntil, soundUntil;
        byte volume;
        ushort lineNumber;
        readonly byte[][] nvm = new byte[4][];
        readonly byte[] assay = new byte[64];
        readonly float powerOn;

        public SimDevice(byte address, ushort hardware, ushort firmware, bool cartridgeIn)
        {
            Address = address;
            Hardware = hardware;
            Firmware = firmware;
            Serial = (ulong)hardware * 1000000UL + 230000UL + address;
            MfgSerial = (hardware == 1002 ? "TC" : "TM") + (hardware % 1000).ToString("000") + address.ToString("000");
            cartridge = cartridgeIn;
            Battery = (byte)(IsCube ? 100 : 90 - address * 5);
            Rise[0] = true;
            Rise[1] = address % 2 == 1;
            powerOn = Now;
        }

        static float Now { get { return Time.time; } }

        public bool Running { get { return testOn && !testCompleted && Now < testEnd; } }

        public DeviceStatus Status
        {
            get
            {
                Advance();
                if (errorOn) return DeviceStatus.Error;
                if (warning != 0) return DeviceStatus.Warning;
                if (Running) return DeviceStatus.InProgress;
                if (testOn) return IsCube ? DeviceStatus.Available : DeviceStatus.Finished;
                if (armed) return DeviceStatus.Ready;
                return DeviceStatus.Available;
            }
        }

        public AssayStatus Assay
        {
            get { return !cartridge ? AssayStatus.NotInstalled : assayReady ? AssayStatus.Ready : AssayStatus.Injected; }
        }

        public int PointCount
        {
            get
            {
                if (!testOn) return 0;
                float elapsed = Mathf.Min(Now, testEnd) - testStart;
                return Math.Min((int)(elapsed / PointInterval), (int)(testSec / PointInterval));
            }
        }

        // A test that reached its time completes; points measured so far are kept as measured.
        void Advance()
        {
            if (testOn && !testCompleted && Now >= testEnd)
                testCompleted = true;
            int n = PointCount;
            while (points.Count < n)
                points.Add(Measure(points.Count + 1));
        }

        ushort[] Measure(int k)
        {
            ushort[] p = new ushort[4];
            float t = k * PointInterval;
            for (int ch = 0; ch < Channels; ch++)
            {
                float baseLine = 900 + 60 * ch + Address * 37 % 100;
                uint h = (uint)(k * 73856093) ^ (uint)(ch * 19349663) ^ (uint)(Address * 83492791);
                h ^= h >> 13;
                h *= 0x5bd1e995;
                h ^= h >> 15;
                float noise = (int)(h % 13) - 6;
                float v = baseLine + noise;
                if (Rise[ch])
                {
                    float mid = testSec * (0.55f + 0.04f * ch);
                    float width = testSec * 0.035f;
                    v += (2800 + 150 * ch) / (1f + Mathf.Exp(-(t - mid) / width));
                }
                p[ch] = (ushort)Mathf.Clamp(v, 0, 65535);
            }
            return p;
        }

        int HeaterTarget
        {
            get { return heatControl == ChannelControl.Manual ? manualTemp : heatControl == ChannelControl.Auto && Running ? heaterParams[0][7] : Ambient; }
        }

        int Temperature
        {
            get
            {
                float now = Now;
                if (heatControl != ChannelControl.Auto)
                    return (int)Approach(tempAtControl, HeaterTarget, now - manualSince);
                if (!testOn)
                    return Ambient;
                float end = Mathf.Min(now, testEnd);
                float hot = Approach(Ambient, heaterParams[0][7], end - testStart);
                return (int)(now <= testEnd ? hot : Approach(hot, Ambient, now - testEnd));
            }
        }

        static float Approach(float from, float to, float seconds)
        {
            return to + (from - to) * Mathf.Exp(-seconds / 40f);
        }

        // ---- console actions ----

        public void SetCartridge(bool inserted)
        {
            Advance();
            if (!inserted && Running)
                warning = WARNING_CARTRIDGE_REMOVED;
            if (!inserted && testCompleted && !errorOn)
                ClearTest();
            cartridge = inserted;
            if (!inserted)
                armed = assayReady = false;
        }

        public void SetWarning(ushort code)
        {
            warning = code;
        }

        public void RaiseError(ushort code)
        {
            uint during = (uint)(Running ? 1 : 0);
            StopTest();
            errorOn = true;
            lastError = code;
            errorLog.Add(new uint[] { (uint)(Now - powerOn), code, during });
        }

        void StopTest()
        {
            Advance();
            if (Running)
                testEnd = Now;
            armed = false;
        }

        void ClearTest()
        {
            testOn = false;
            testCompleted = false;
            points.Clear();
            pointPointer = 0;
        }

        public string Describe()
        {
            DeviceStatus st = Status;
            string s = "device " + Address + " hw " + Hardware + " fw " + Firmware + " serial " + Serial +
                (Name != "" ? " \"" + Name + "\"" : "") + (Plugged ? "" : " unplugged") + ": " + st +
                ", cartridge " + (cartridge ? "in" : "out") + ", battery " + Battery + "%, points " + PointCount;
            if (Running) s += ", " + (int)(Now - testStart) + "/" + testSec + " s";
            if (warning != 0) s += ", warning W" + warning.ToString("X");
            if (errorOn) s += (flags & (ushort)Flag.UserInterrupted) != 0 ? ", stopped by user" : ", error " + lastError.ToString("X");
            if (Now < pingUntil) s += ", blinking";
            if (Now < soundUntil) s += ", beeping at volume " + volume;
            if (lineNumber != 0) s += ", shows line " + lineNumber;
            s += ", curves";
            for (int ch = 0; ch < Channels; ch++) s += " " + (Rise[ch] ? "rise" : "flat");
            return s;
        }

        // ---- protocol ----

        public SimReply Handle(byte[] req)
        {
            Advance();
            byte cmd = req[0];
            switch (cmd)
            {
                case GET_DEVICE_INFO: return DeviceInfo();
                case ENUMERATE: return Enumerate(new[] { this });
                case GET_DEVICE_STATUS: return DeviceStatusReply();
                case GET_PD_DATA: return PointsReply(req);
                case SET_TEST_STATE: return TestState(req);
                case GET_ASSAY_INFO: return ReadArea(req, assay, 1);
                case WRITE_ASSAY: return WriteArea(req, assay, 1);
                case SET_ASSAY_STATUS: return AssayStatusReply(req);
                case GET_INCLINATION: return Inclination();
                case GET_NVM_DATA: return ReadArea(req, NvmArea(req[1]), 2);
                case SET_NVM_DATA: return WriteArea(req, NvmArea(req[1]), 2);
                case GET_ERRORS: return Errors(req);
                case SET_DISPLAYED_DATA: return Display(req);
                case GET_POWER_INFO: return PowerInfo(req);
                case GET_HEATER_DATA: return HeaterData(req);
                case GET_HEATER_PARAM: return HeaterParam(req);
                case SET_HEATER_PARAM: return SetHeaterParam(req);
                case HEAT_CONTROL: return HeatControl(req);
                case GET_RAW_DETECTOR_DATA: return RawDetector(req);
                case DETECTOR_CONTROL: ledOn = req[2] != 0; return Ok(cmd, req[1]);
                case CONFIRM: return Confirm(req);
                case ERROR_RESET: return ResetErrors();
                default: return SimReply.Fail(ERR_UNKNOWN_COMMAND, cmd, ERR_UNKNOWN_COMMAND);
            }
        }

        static SimReply Ok(params byte[] data)
        {
            return new SimReply { Data = data };
        }

        static SimReply Specific(byte cmd, byte code)
        {
            return SimReply.Fail(ERR_COMMAND_SPECIFIC, cmd, code);
        }

        static void Put16(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        static void Put32(byte[] b, int at, int v) { Put16(b, at, v); Put16(b, at + 2, v >> 16); }
        static void PutSerial(byte[] b, int at, ulong v) { for (int i = 0; i < 8; i++) b[at + i] = (byte)(v >> (56 - 8 * i)); }
        static int Get16(byte[] b, int at) { return b[at] | (b[at + 1] << 8); }
        static int Get32(byte[] b, int at) { return Get16(b, at) | (Get16(b, at + 2) << 16); }

        SimReply DeviceInfo()
        {
            byte[] d = new byte[34];
            d[0] = GET_DEVICE_INFO;
            Put16(d, 1, 3);
            Put16(d, 3, Hardware);
            Put16(d, 5, Firmware);
            d[7] = (byte)(1 + Address % 12);
            d[8] = 23;
            PutSerial(d, 9, Serial);
            Put32(d, 17, Hardware * 10000 + Firmware);
            Put16(d, 21, 1024);
            d[23] = (byte)Channels;
            d[24] = (byte)heaterParams.Length;
            d[25] = 0;
            for (int i = 0; i < 8; i++)
                d[26 + i] = (byte)MfgSerial[i];
            return Ok(d);
        }

        internal static SimReply Enumerate(IList<SimDevice> devices)
        {
            List<SimDevice> on = new List<SimDevice>();
            foreach (SimDevice dev in devices)
                if (dev.Plugged) on.Add(dev);
            byte[] d = new byte[2 + 9 * on.Count];
            d[0] = ENUMERATE;
            d[1] = (byte)on.Count;
            for (int i = 0; i < on.Count; i++)
            {
                d[2 + 9 * i] = on[i].Address;
                PutSerial(d, 3 + 9 * i, on[i].Serial);
            }
            return Ok(d);
        }

        SimReply DeviceStatusReply()
        {
            byte[] d = new byte[18];
            d[0] = GET_DEVICE_STATUS;
            d[1] = (byte)Status;
            d[2] = (byte)Assay;
            if (testOn)
            {
                float elapsed = Mathf.Min(Now, testEnd) - testStart;
                Put16(d, 3, (int)elapsed);
                Put16(d, 5, Math.Min(1000, (int)(elapsed * 1000 / testSec)));
            }
            Put16(d, 7, Temperature);
            Put16(d, 9, PointCount);
            Put16(d, 11, flags);
            d[13] = Battery;
            Put16(d, 14, lastError);
            Put16(d, 16, errorLog.Count);
            return Ok(d);
        }

        // Subtype 1: points from an index; 2: the next points after the counter (which moves on); 3: set the counter.
        SimReply PointsReply(byte[] req)
        {
            byte sub = req[1];
            int a = Get16(req, 3), b = Get16(req, 5);
            int from;
            int cnt;
            if (sub == 1) { from = a; cnt = b; }
            else if (sub == 2) { from = pointPointer; cnt = a; }
            else if (sub == 3)
            {
                pointPointer = Math.Min(a, points.Count);
                byte[] r = new byte[5];
                r[0] = GET_PD_DATA; r[1] = sub; r[2] = req[2];
                Put16(r, 3, pointPointer);
                return Ok(r);
            }
            else return Specific(GET_PD_DATA, CODE_BAD_PARAMETER);

            from = Math.Min(from, points.Count);
            cnt = Math.Min(cnt, points.Count - from);
            if (sub == 2)
                pointPointer = from + cnt;
            byte[] d = new byte[7 + 8 * cnt];
            d[0] = GET_PD_DATA; d[1] = sub; d[2] = req[2];
            Put16(d, 3, cnt);
            Put16(d, 5, from);
            for (int i = 0; i < cnt; i++)
                for (int ch = 0; ch < 4; ch++)
                    Put16(d, 7 + 8 * i + 2 * ch, points[from + i][ch]);
            return Ok(d);
        }

        SimReply TestState(byte[] req)
        {
            byte sub = req[1];
            if (sub == 1)
            {
                int sec = Get16(req, 2);
                if (errorOn || warning != 0 || Running) return Specific(SET_TEST_STATE, CODE_BUSY);
                if (!cartridge) return Specific(SET_TEST_STATE, CODE_NO_CARTRIDGE);
                if (sec < PointInterval) return Specific(SET_TEST_STATE, CODE_BAD_PARAMETER);
                ClearTest();
                testOn = true;
                testSec = sec;
                testStart = Now;
                testEnd = testStart + sec;
                armed = false;
                flags = 0;
                heatControl = ChannelControl.Auto;
            }
            else if (sub == 2)
            {
                if (Running)
                {
                    StopTest();
                    errorOn = true;
                    flags |= (ushort)Flag.UserInterrupted;
                }
                armed = false;
            }
            else return Specific(SET_TEST_STATE, CODE_BAD_PARAMETER);
            return Ok(SET_TEST_STATE, sub);
        }

        SimReply AssayStatusReply(byte[] req)
        {
            AssayStatus st = (AssayStatus)req[1];
            if (st == AssayStatus.Ready)
            {
                if (!cartridge) return Specific(SET_ASSAY_STATUS, CODE_NO_CARTRIDGE);
                if (errorOn || warning != 0 || Running) return Specific(SET_ASSAY_STATUS, CODE_BUSY);
                if (testOn) ClearTest();
                armed = assayReady = true;
            }
            else
                armed = assayReady = false;
            return Ok(SET_ASSAY_STATUS, req[1]);
        }

        byte[] NvmArea(byte type)
        {
            if (type >= nvm.Length) return null;
            if (nvm[type] == null) nvm[type] = new byte[256];
            return nvm[type];
        }

        // Read/write of a memory area; 'at' is where from/count start in the request.
        static SimReply ReadArea(byte[] req, byte[] area, int at)
        {
            if (area == null) return Specific(req[0], CODE_BAD_PARAMETER);
            int from = Math.Min(Get16(req, at), area.Length);
            int cnt = Math.Min(Get16(req, at + 2), area.Length - from);
            byte[] d = new byte[3 + cnt];
            d[0] = req[0];
            Put16(d, 1, cnt);
            Array.Copy(area, from, d, 3, cnt);
            return Ok(d);
        }

        static SimReply WriteArea(byte[] req, byte[] area, int at)
        {
            if (area == null) return Specific(req[0], CODE_BAD_PARAMETER);
            int from = Math.Min(Get16(req, at), area.Length);
            int cnt = Math.Min(Math.Min(Get16(req, at + 2), area.Length - from), req.Length - at - 4);
            Array.Copy(req, at + 4, area, from, cnt);
            byte[] d = new byte[3];
            d[0] = req[0];
            Put16(d, 1, cnt);
            return Ok(d);
        }

        SimReply Inclination()
        {
            byte[] d = new byte[17];
            d[0] = GET_INCLINATION;
            Put16(d, 1, alpha);
            Put16(d, 3, beta);
            float a = alpha * Mathf.PI / 1800f, b = beta * Mathf.PI / 1800f;
            Put32(d, 5, (int)(1000 * Mathf.Sin(b)));
            Put32(d, 9, (int)(1000 * Mathf.Sin(a)));
            Put32(d, 13, (int)(1000 * Mathf.Cos(a) * Mathf.Cos(b)));
            return Ok(d);
        }

        // Subtype 0 lists logged errors from the counter on; subtype 2 sets the counter.
        SimReply Errors(byte[] req)
        {
            byte sub = req[1];
            int n = Get16(req, 2);
            if (sub == 2)
            {
                errorCounter = Math.Min(n, errorLog.Count);
                return Ok(GET_ERRORS, sub);
            }
            if (sub != 0) return Specific(GET_ERRORS, CODE_BAD_PARAMETER);
            int cnt = Math.Max(0, Math.Min(n, errorLog.Count - errorCounter));
            byte[] d = new byte[3 + 8 * cnt];
            d[0] = GET_ERRORS;
            Put16(d, 1, cnt);
            for (int i = 0; i < cnt; i++)
            {
                uint[] e = errorLog[errorCounter + i];
                Put32(d, 3 + 8 * i, (int)e[0]);
                Put16(d, 7 + 8 * i, (int)e[1]);
                Put16(d, 9 + 8 * i, (int)e[2]);
            }
            return Ok(d);
        }

        SimReply Display(byte[] req)
        {
            DisplayType dt = (DisplayType)req[1];
            if (dt == DisplayType.PingTimeSec) pingUntil = Now + req[2];
            else if (dt == DisplayType.LineNumber) lineNumber = (ushort)Get16(req, 2);
            else if (dt == DisplayType.Sound) { volume = req[2]; soundUntil = Now + req[3] / 10f; }
            else return Specific(SET_DISPLAYED_DATA, CODE_BAD_PARAMETER);
            return Ok(SET_DISPLAYED_DATA, req[1]);
        }

        // Cubes run from mains: no battery pack (status 2 = external power).
        SimReply PowerInfo(byte[] req)
        {
            if (req[1] != 0) return Specific(GET_POWER_INFO, CODE_BAD_PARAMETER);
            byte[] d = new byte[16];
            d[0] = GET_POWER_INFO;
            int total = IsCube ? 0 : 2200;
            d[2] = (byte)(IsCube ? 2 : 1);
            Put16(d, 3, IsCube ? 12000 : 3300 + Battery * 9);
            Put16(d, 5, Running ? -350 : -120);
            Put16(d, 7, Ambient + (Running ? 40 : 0));
            Put16(d, 9, total * Battery / 100);
            Put16(d, 11, total);
            Put16(d, 13, IsCube ? 0 : 120);
            d[15] = (byte)(IsCube ? 0 : 97);
            return Ok(d);
        }

        SimReply HeaterData(byte[] req)
        {
            byte ch = req[1];
            if (ch >= heaterParams.Length) return Specific(GET_HEATER_DATA, CODE_BAD_PARAMETER);
            int cur = Temperature, set = HeaterTarget;
            int[] p = heaterParams[ch];
            int pwm = heatControl == ChannelControl.Off ? 0 : heatControl == ChannelControl.Manual && manualPwm != 0 ? manualPwm : set > cur ? Math.Min(p[5], (set - cur) * p[0] / 100) : 0;
            byte[] d = new byte[11];
            d[0] = GET_HEATER_DATA;
            d[1] = ch;
            Put16(d, 2, cur);
            Put16(d, 4, set);
            Put16(d, 6, pwm);
            Put16(d, 8, 4095 - cur * 3);
            d[10] = (byte)heatControl;
            return Ok(d);
        }

        SimReply HeaterParam(byte[] req)
        {
            byte ch = req[1];
            if (ch >= heaterParams.Length) return Specific(GET_HEATER_PARAM, CODE_BAD_PARAMETER);
            int[] p = heaterParams[ch];
            byte[] d = new byte[30];
            d[0] = GET_HEATER_PARAM;
            d[1] = ch;
            Put32(d, 2, p[0]); Put32(d, 6, p[1]); Put32(d, 10, p[2]); Put32(d, 14, p[3]);
            Put16(d, 18, p[4]); Put16(d, 20, p[5]);
            Put32(d, 22, p[6]); Put32(d, 26, p[7]);
            return Ok(d);
        }

        SimReply SetHeaterParam(byte[] req)
        {
            byte ch = req[1];
            if (ch >= heaterParams.Length) return Specific(SET_HEATER_PARAM, CODE_BAD_PARAMETER);
            heaterParams[ch] = new[] { Get32(req, 2), Get32(req, 6), Get32(req, 10), Get32(req, 14), Get16(req, 18), Get16(req, 20), Get32(req, 22), Get32(req, 26) };
            return Ok(SET_HEATER_PARAM, ch);
        }

        SimReply HeatControl(byte[] req)
        {
            byte ch = req[1];
            if (ch >= heaterParams.Length) return Specific(HEAT_CONTROL, CODE_BAD_PARAMETER);
            tempAtControl = Temperature;
            heatControl = (ChannelControl)req[2];
            manualTemp = (short)Get16(req, 3);
            manualPwm = (ushort)Get16(req, 5);
            manualSince = Now;
            return Ok(HEAT_CONTROL, ch);
        }

        // The detectors' present readings: the last measured point, the idle signal, or the dark level with the LED off.
        SimReply RawDetector(byte[] req)
        {
            byte[] d = new byte[18];
            d[0] = GET_RAW_DETECTOR_DATA;
            d[1] = req[1];
            for (int ch = 0; ch < 4; ch++)
            {
                int v = 0;
                if (ch < Channels)
                    v = !ledOn ? 30 + ch : points.Count > 0 ? points[points.Count - 1][ch] : 900 + 60 * ch + Address * 37 % 100;
                Put32(d, 2 + 4 * ch, v);
            }
            return Ok(d);
        }

        // GetReason answers the pending warning code; Proceed goes on, a refusal ends a running test.
        SimReply Confirm(byte[] req)
        {
            ConfirmType ct = (ConfirmType)req[1];
            byte[] d = new byte[4];
            d[0] = CONFIRM;
            d[1] = req[1];
            Put16(d, 2, warning);
            if (ct == ConfirmType.Proceed)
                warning = 0;
            else if (ct != ConfirmType.GetReason)
            {
                if (warning != 0 && Running)
                {
                    StopTest();
                    errorOn = true;
                    flags |= (ushort)Flag.UserInterrupted;
                }
                warning = 0;
            }
            return Ok(d);
        }

        SimReply ResetErrors()
        {
            if (errorOn)
                ClearTest();
            errorOn = false;
            lastError = 0;
            flags = 0;
            return Ok(ERROR_RESET);
        }
    }
}

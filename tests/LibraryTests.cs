/*
 * Tests the device library below the screens. A TelvoMexMobile component on a bare GameObject
 * talks to a simulated two-master USB cluster through Wire, which forwards to the HID transacter
 * and records packets, so each fact checks both the decoded reply and the request bytes. Cluster
 * destroys every scene root and resets the simulated USB before building the component, so no
 * earlier session answers or polls. Later facts cover SampleCollection smoothing and result files,
 * the encrypted users file and Encrypter, writing into a per-instance temporary folder that
 * Dispose deletes with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using TelvoMex;
using TelvomexDevice;
using UnityEngine;
using Xunit;

namespace Telvomex.Tests
{
    /// <summary>
    /// The device library: TelvoMexMobile's commands over the simulated USB cluster, the result files,
    /// the smoothing, the users file and the crypto under them.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test class instance; xUnit builds one instance per fact, so facts
        /// never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "telvomex-lib-" + Guid.NewGuid().ToString("N"));

        public LibraryTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // The desktop's HID transport, keeping the packets TelvoMexMobile writes and counting the reply packets it reads.
        sealed class Wire : ITransacter
        {
            /// <summary>
            /// Every ITransacter call is passed to a real HID transacter; the wrapper adds only
            /// recording and the forced read failure.
            /// </summary>
            readonly ITransacter inner = new TransacterHidapi();
            public readonly List<byte[]> Sent = new List<byte[]>();
            /// <summary>
            /// FailReadAt starts at -1, which Replies (counting up from 0) never equals, so reads
            /// pass until a fact sets it; Closes counts Close calls since the last Open.
            /// </summary>
            public int Replies, Closes, FailReadAt = -1;

            public int Init() { return inner.Init(); }
            public void Exit() { inner.Exit(); }
            public int List(ushort vid, ushort pid, out string[] serials) { return inner.List(vid, pid, out serials); }
            /// <summary>
            /// Resetting on Open limits Sent, Replies and Closes to what happened since that open,
            /// which Request and the reply counts rely on.
            /// </summary>
            public int Open(ushort vid, ushort pid, string serial = "") { Sent.Clear(); Replies = Closes = 0; return inner.Open(vid, pid, serial); }
            public void Close() { Closes++; inner.Close(); }
            /// <summary>
            /// A copy is kept so the log holds the bytes as they were written.
            /// </summary>
            public int Write(byte[] bytes) { Sent.Add((byte[])bytes.Clone()); return inner.Write(bytes); }

            public int Read(out byte[] bytes, uint nTimeout)
            {
                // The forced failure returns -1 with a zeroed 64-byte buffer and never reads the
                // device.
                if (Replies == FailReadAt)
                {
                    bytes = new byte[64];
                    return -1;
                }
                int r = inner.Read(out bytes, nTimeout);
                // Only reads that return 0 count as reply packets.
                Replies += r == 0 ? 1 : 0;
                return r;
            }

            // The last request's payload, joined from its packets (report id and 7 header bytes each)
            public byte[] Request
            {
                // In each packet byte 5 is the payload size and the payload begins at byte 8; the
                // GetDeviceInfo packet below, for example, has size 1 and gives the payload 0x02.
                get { return Sent.SelectMany(p => p.Skip(8).Take(p[5])).ToArray(); }
            }
        }

        // A fresh simulated cluster (no scene left running against it) and a TelvoMexMobile on it, as the program joins them
        static TelvoMexMobile Cluster(out Wire wire)
        {
            // Destroying the roots stops any scene component still polling; SetupUsb then gives
            // fresh masters.
            foreach (GameObject root in EngineHost.Roots)
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
            SimWorld.SetupUsb();
            wire = new Wire();
            GameObject main = new GameObject("lpad");
            main.AddComponent<CoreDesktop>().enabled = false;   // the log the transacters write to, without its polling
            TelvoMexMobile lpad = main.AddComponent<TelvoMexMobile>();
            lpad.Transacter = wire;
            return lpad;
        }

        static SAddress At(byte address)
        {
            // Addresses below 5 go to the first master and 5 upwards to the second, matching the
            // Enumerate result below; serials keep the trailing NUL that GetClusters reports.
            return new SAddress { sSerial = address < 5 ? "TMXM0001\0" : "TMXM0002\0", nAddress = address };
        }

        [Fact]
        public void ClusterInfoEnumerateAndStatusAreDecoded()
        {
            TelvoMexMobile lpad = Cluster(out Wire wire);
            string[] serials;
            Assert.Equal(2, lpad.GetClusters(out serials));
            Assert.Equal(new[] { "TMXM0001\0", "TMXM0002\0" }, serials);

            SDeviceInfo di;
            Assert.Equal(Result.Success, lpad.GetDeviceInfo(At(1), out di));
            // report id, offset 0, total 1, size 1, one packet, address 1, then the command
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 1, 1, 1, 0x02 }, wire.Sent.Single().Take(9).ToArray());
            // Eleven decoded fields are compared as one array, so a failure shows them all at
            // once.
            Assert.Equal(new object[] { 3, 132, 52, 2, 23, 132230001UL, 1320052u, 1024, 4, 1, "TM132001\0" },
                new object[] { (int)di.nProtocolVersion, (int)di.nHardwareVersion, (int)di.nFirmwareVersion, (int)di.nProductionMonth,
                    (int)di.nProductionYear, di.nSerial, di.nRevision, (int)di.nCommandMaxSize, (int)di.nCntDetChannels,
                    (int)di.nCntHeatChannels, di.szMfgSerial });

            SDevice[] records;
            int cnt;
            // Only the master serial is given, and the request is the single command byte.
            Assert.Equal(Result.Success, lpad.Enumerate(new SAddress { sSerial = "TMXM0002\0" }, out records, out cnt));
            Assert.Equal(new byte[] { 0x35 }, wire.Request);
            Assert.Equal(2, cnt);
            Assert.Equal(new[] { "5:1002230005", "6:1002230006" }, records.Select(r => r.nAddress + ":" + r.nSerial));

            SDeviceStatus ds;
            Assert.Equal(Result.Success, lpad.GetDeviceStatus(At(2), out ds));
            Assert.Equal((DeviceStatus.Available, AssayStatus.NotInstalled, 80, 250, 0, 0),
                (ds.status, ds.assayStatus, (int)ds.uPercentBatteryCharge, (int)ds.uTemp, (int)ds.uCntPoints, (int)ds.uCntErrors));

            SPowerInfo pi;
            Assert.Equal(Result.Success, lpad.GetPowerInfo(At(1), out pi));
            // The expected voltage is 3300 + 85 * 9 = 4065.
            Assert.Equal((1, 3300 + 85 * 9, -120, 250, 1870, 2200, 120, 97),
                ((int)pi.Status, (int)pi.Voltage, (int)pi.Current, (int)pi.Temp, (int)pi.CurrentMah, (int)pi.TotalMah, (int)pi.IRes, (int)pi.Health));
        }

        [Fact]
        public void ATestRunsAndItsPointsComeInSeveralPackets()
        {
            TelvoMexMobile lpad = Cluster(out Wire wire);
            SAddress a = At(1);
            // 20 is refused with the simulator's bad-parameter code; 600 is accepted and starts
            // the test.
            Assert.Equal((S_Result)SimDevice.CODE_BAD_PARAMETER, lpad.InitTest(a, 20));
            Assert.Equal(S_Result.Success, lpad.InitTest(a, 600));
            // The duration goes little-endian: 600 = 0x0258, sent as 0x58, 0x02.
            Assert.Equal(new byte[] { 0x05, 1, 0x58, 0x02 }, wire.Request);

            // 310 s into a 600 s test of 20 points gives 10 points, one per 30 s.
            EngineHost.Frame(310f);
            SDeviceStatus ds;
            Assert.Equal(Result.Success, lpad.GetDeviceStatus(a, out ds));
            Assert.Equal((DeviceStatus.InProgress, AssayStatus.Injected, 10), (ds.status, ds.assayStatus, (int)ds.uCntPoints));
            Assert.InRange(ds.uSecFromStart, 309, 310);
            // Completion is in tenths of a percent: 310 / 600 = 51.67 %, hence 515 to 517.
            Assert.InRange(ds.uPercentComplete, 515, 517);
            SHeaterChannelData hcd;
            Assert.Equal(H_Result.Success, lpad.GetHeaterData(a, out hcd, 0));
            Assert.Equal((650, ChannelControl.Auto), ((int)hcd.iTempSet, hcd.tempControl));
            // The heater is near its setpoint of 650 but may still lag by up to 10.
            Assert.InRange(hcd.iTempCurrent, 640, 650);

            // 310 + 300 = 610 s passes the 600 s length, so the test has finished with all 20
            // points.
            EngineHost.Frame(300f);
            Assert.Equal(Result.Success, lpad.GetDeviceStatus(a, out ds));
            Assert.Equal((DeviceStatus.Finished, 1000, 20), (ds.status, (int)ds.uPercentComplete, (int)ds.uCntPoints));

            ushort[,] points;
            int cnt;
            Assert.Equal(GP_Result.Success, lpad.GetPoints(a, 0, 0, 20, out points, out cnt));
            // After command 0x04 and sub-command 1 come the arguments: the first as one byte, the
            // next two as little-endian pairs (0 and 20).
            Assert.Equal(new byte[] { 0x04, 1, 0, 0, 0, 20, 0 }, wire.Request);
            // With at most 57 payload bytes per packet, as the NVM write below shows, the 167
            // bytes need three replies.
            Assert.Equal(3, wire.Replies);                      // 7 + 20 * 8 bytes
            Assert.Equal(20, cnt);
            for (int ch = 0; ch < 4; ch++)
            {
                // Baselines of 937, 997, 1057 and 1117 for channels 0 to 3, the same values the
                // raw detector read gives later.
                int baseline = 937 + 60 * ch;
                for (int i = 0; i < 5; i++)
                {
                    Assert.InRange(points[i, ch], baseline - 6, baseline + 6);
                }
                // channels 1 and 2 rise by 2800 + 150 * ch by the end, 3 and 4 stay flat
                int end = ch < 2 ? baseline + 2800 + 150 * ch : baseline;
                // The end tolerance reaches further below the target than above it.
                Assert.InRange(points[19, ch], end - 10, end + 6);
            }

            // A counter of 15 leaves five points, and the remains read must match points 15 to 19
            // of the full read.
            Assert.Equal(GP_Result.Success, lpad.SetPointCounter(a, 0, 15));
            Assert.Equal(new byte[] { 0x04, 3, 0, 15, 0, 0, 0 }, wire.Request);
            ushort[,] rest;
            Assert.Equal(GP_Result.Success, lpad.GetPointsRemains(a, 0, 10, out rest, out cnt));
            Assert.Equal(new byte[] { 0x04, 2, 0, 10, 0, 0, 0 }, wire.Request);
            Assert.Equal(5, cnt);
            for (int i = 0; i < 5; i++)
            {
                for (int ch = 0; ch < 4; ch++)
                {
                    Assert.Equal(points[15 + i, ch], rest[i, ch]);
                }
            }
            // The counter now stands at the end, so a second read returns none.
            Assert.Equal(GP_Result.Success, lpad.GetPointsRemains(a, 0, 10, out rest, out cnt));
            Assert.Equal(0, cnt);

            // A continuation packet that never comes fails the request and closes the device.
            wire.FailReadAt = 1;
            Assert.NotEqual(GP_Result.Success, lpad.GetPoints(a, 0, 0, 20, out points, out cnt));
            // Closes is reset at Open, so exactly one close came from this failed request.
            Assert.Equal(1, wire.Closes);
        }

        [Fact]
        public void NvmAndAssayAreasRoundTrip()
        {
            TelvoMexMobile lpad = Cluster(out Wire wire);
            SAddress a = At(1);
            // the longest write the request buffer holds: 6 + 59 bytes, two packets of 57 and 8
            byte[] data = Enumerable.Range(0, 59).Select(i => (byte)(i * 7 + 1)).ToArray();
            int n;
            Assert.Equal(Result.Success, lpad.WriteNvm(a, NvmType.Sample, 0, data.Length, data, out n));
            Assert.Equal(59, n);
            // Per packet: offset at byte 1, total 65 (6 + 59) at byte 3, size at byte 5 and
            // address 1 at byte 7; the sizes 57 + 8 make up the 65.
            Assert.Equal(new[] { "0,65,57,1", "57,65,8,1" }, wire.Sent.Select(p => p[1] + "," + p[3] + "," + p[5] + "," + p[7]));
            // Command 0x41 and its arguments, with 59 as the little-endian length, then the data
            // unchanged.
            Assert.Equal(new byte[] { 0x41, 0, 0, 0, 59, 0 }.Concat(data), wire.Request);
            byte[] back;
            Assert.Equal(Result.Success, lpad.GetNvmInfo(a, NvmType.Sample, 0, 59, out back, out n));
            // Reading the 59 bytes back takes two reply packets.
            Assert.Equal(2, wire.Replies);
            Assert.Equal(data, back);

            SNvmInfo info = new SNvmInfo { ID = "S-2024-0042", TimeUTC = 1700000000123 };
            Assert.Equal(Result.Success, lpad.WriteNvm(a, NvmType.Sample, info));
            // The record serialises to 48 bytes, and that length appears in the request.
            Assert.Equal(new byte[] { 0x41, 0, 0, 0, 48, 0 }.Concat(info.Serialize()), wire.Request);
            SNvmInfo read;
            Assert.Equal(Result.Success, lpad.GetNvmInfo(a, NvmType.Sample, out read));
            Assert.Equal(new byte[] { 0x40, 0, 0, 0, 48, 0 }, wire.Request);
            // The ID comes back NUL-padded to its field, hence the trim.
            Assert.Equal(("S-2024-0042", 1700000000123L), (read.ID.TrimEnd('\0'), read.TimeUTC));
            // a failed read leaves no ID
            Assert.Equal((Result)0x0A, lpad.GetNvmInfo(At(5) with { sSerial = "TMXM0001\0" }, NvmType.Sample, out read));
            Assert.Equal((null, 0L), (read.ID, read.TimeUTC));

            // the record layout: ID NUL-padded and cut at 40 bytes, time little-endian at 40
            byte[] bytes = new SNvmInfo { ID = new string('x', 45), TimeUTC = 0x0102030405060708 }.Serialize();
            Assert.Equal(48, bytes.Length);
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, bytes.Skip(40));
            // Deserialize keeps only the first 40 bytes of the ID and reads the time after them.
            read.Deserialize(bytes);
            Assert.Equal((new string('x', 40), 0x0102030405060708L), (read.ID, read.TimeUTC));
            // Empty input resets both fields to their defaults.
            read.Deserialize(new byte[0]);
            Assert.Equal((null, 0L), (read.ID, read.TimeUTC));

            Assert.Equal(WA_Result.Success, lpad.WriteAssay(a, new SAssayInfo { nCntSamples = 1, sResult = "POS+", sSampleId = "BC-778899" }));
            Assert.Equal(new byte[] { 0x38, 32, 0, 20, 0 }, wire.Request.Take(5));
            string result, id;
            Assert.Equal(GAI_Result.Success, lpad.GetAssayInfo(a, out result, out id));
            Assert.Equal(("POS+", "BC-778899"), (result, id));
            // One byte read at offset 27 comes back as 1, the nCntSamples written above.
            Assert.Equal(GAI_Result.Success, lpad.GetAssayInfo(a, 27, 1, out back, out n));
            Assert.Equal(new byte[] { 1 }, back);

            Assert.Equal(SAS_Result.Success, lpad.SetAssayStatus(a, AssayStatus.Ready));
            SDeviceStatus ds;
            lpad.GetDeviceStatus(a, out ds);
            // Setting the assay to Ready moves the device status to Ready as well.
            Assert.Equal((DeviceStatus.Ready, AssayStatus.Ready), (ds.status, ds.assayStatus));
        }

        [Fact]
        public void DisplayHeaterDetectorAndInclinationCommands()
        {
            TelvoMexMobile lpad = Cluster(out Wire wire);
            SAddress a = At(1);
            Assert.Equal(SDD_Result.Success, lpad.SetDisplayedData(a, DisplayType.PingTimeSec, 5, 0, 0, 0));
            // The display type decides which argument is sent: PingTimeSec sends the first value
            // and LineNumber the second, each as two little-endian bytes (300 = 0x012C).
            Assert.Equal(new byte[] { 0x46, 0, 5, 0 }, wire.Request);
            Assert.Equal(SDD_Result.Success, lpad.SetDisplayedData(a, DisplayType.LineNumber, 0, 300, 0, 0));
            Assert.Equal(new byte[] { 0x46, 1, 0x2C, 0x01 }, wire.Request);
            // The simulator's list command describes each device; its first line is device 1's
            // display.
            string line = SimWorld.Command(new[] { "list" }).Split('\n')[0];
            Assert.Contains("blinking", line);
            Assert.Contains("shows line 300", line);

            SHeaterChannelParam hcp;
            Assert.Equal(H_Result.Success, lpad.GetHeaterParam(a, out hcp, 0));
            Assert.Equal((1200, 40, 300, 50, 1000u, 1000u, 0, 650), (hcp.iP, hcp.iI, hcp.iD, hcp.iIWindow, hcp.nILimit, hcp.nMaxPWM, hcp.iTempOffset, hcp.iTemp));
            // 70000 does not fit in 16 bits and -5 is negative; reading both back unchanged shows
            // they survive the round trip.
            hcp.iP = 70000;
            hcp.iTempOffset = -5;
            hcp.iTemp = 700;
            Assert.Equal(H_Result.Success, lpad.SetHeaterParam(a, hcp, 0));
            // The parameter block goes out as a 30-byte request.
            Assert.Equal(30, wire.Request.Length);
            Assert.Equal(H_Result.Success, lpad.GetHeaterParam(a, out hcp, 0));
            Assert.Equal((70000, -5, 700), (hcp.iP, hcp.iTempOffset, hcp.iTemp));
            Assert.Equal(H_Result.Success, lpad.HeatControl(a, 0, ChannelControl.Manual, 400, 0));
            // 400 goes out as 0x90, 0x01 after the channel and mode bytes.
            Assert.Equal(new byte[] { 0x10, 0, 2, 0x90, 0x01, 0, 0 }, wire.Request);
            SHeaterChannelData hcd;
            Assert.Equal(H_Result.Success, lpad.GetHeaterData(a, out hcd, 0));
            Assert.Equal((400, ChannelControl.Manual), ((int)hcd.iTempSet, hcd.tempControl));
            // Heater channel 3 is refused; device info reports one heat channel.
            Assert.Equal((H_Result)SimDevice.CODE_BAD_PARAMETER, lpad.GetHeaterData(a, out hcd, 3));

            int v1, v2, v3, v4;
            Assert.Equal(Result.Success, lpad.GetRawDetectorData(a, out v1, out v2, out v3, out v4));
            Assert.Equal((937, 997, 1057, 1117), (v1, v2, v3, v4));
            Assert.Equal(DC_Result.Success, lpad.DetectorControl(a, 0, false));
            lpad.GetRawDetectorData(a, out v1, out v2, out v3, out v4);
            // With the detector off, the four channels read 30 to 33 instead of the baselines.
            Assert.Equal((30, 31, 32, 33), (v1, v2, v3, v4));

            SInclination incl;
            Assert.Equal(Result.Success, lpad.GetInclination(a, out incl));
            Assert.Equal((0, 0, 0, 0, 1000), ((int)incl.Alpha, (int)incl.Beta, incl.AccelX, incl.AccelY, incl.AccelZ));
        }

        [Fact]
        public void DeviceErrorsWarningsAndClusterChanges()
        {
            TelvoMexMobile lpad = Cluster(out Wire wire);
            SDeviceStatus ds;
            // Address 5 on the first master answers 0x0A; an unknown master serial fails the
            // transaction itself.
            Assert.Equal((Result)0x0A, lpad.GetDeviceStatus(At(5) with { sSerial = "TMXM0001\0" }, out ds));
            Assert.Equal(Result.TransactError, lpad.GetDeviceStatus(At(1) with { sSerial = "TMXM0009\0" }, out ds));
            // Device 2 has no cartridge, so both a start and an assay status change are refused.
            Assert.Equal((S_Result)SimDevice.CODE_NO_CARTRIDGE, lpad.InitTest(At(2), 600));
            Assert.Equal((SAS_Result)SimDevice.CODE_NO_CARTRIDGE, lpad.SetAssayStatus(At(2), AssayStatus.Ready));

            // error: logged, blocks a start, cleared by a reset
            SimWorld.Command(new[] { "error", "1", "101" });
            lpad.GetDeviceStatus(At(1), out ds);
            Assert.Equal((DeviceStatus.Error, 0x101, 1), (ds.status, (int)ds.uLastError, (int)ds.uCntErrors));
            // GetTag maps known codes to their tag and falls back to the unknown tag for any
            // other.
            Assert.Equal("error heater", Errors.GetTag(ds.uLastError));
            Assert.Equal("error unknown", Errors.GetTag(0x999));
            // A device in error refuses a new test as busy.
            Assert.Equal((S_Result)SimDevice.CODE_BUSY, lpad.InitTest(At(1), 600));
            SError[] errors;
            int cnt;
            Assert.Equal(Result.Success, lpad.GetErrors(At(1), 10, out errors, out cnt));
            Assert.Equal(new byte[] { 0x45, 0, 10, 0 }, wire.Request);
            Assert.Equal((1, 0x101, 0), (cnt, (int)errors[0].uErrorCode, (int)errors[0].uParams));
            // Moving the error counter past the one logged error leaves nothing for GetErrors to
            // return.
            Assert.Equal(Result.Success, lpad.SetErrorCounter(At(1), 1));
            lpad.GetErrors(At(1), 10, out errors, out cnt);
            Assert.Equal(0, cnt);
            Assert.Equal(E_Result.Success, lpad.ResetErrors(At(1)));
            lpad.GetDeviceStatus(At(1), out ds);
            Assert.Equal((DeviceStatus.Available, 0), (ds.status, (int)ds.uLastError));

            // a stop during a test is a user interruption
            Assert.Equal(S_Result.Success, lpad.InitTest(At(3), 600));
            Assert.Equal(S_Result.Success, lpad.Stop(At(3)));
            // Stop sends command 0x05 with sub-command 2.
            Assert.Equal(new byte[] { 0x05, 2, 0, 0 }, wire.Request);
            lpad.GetDeviceStatus(At(3), out ds);
            Assert.Equal((DeviceStatus.Error, Flag.UserInterrupted), (ds.status, ds.Flags));

            // warning: the reason is asked, then confirmed
            SimWorld.Command(new[] { "warning", "1", "301" });
            lpad.GetDeviceStatus(At(1), out ds);
            Assert.Equal(DeviceStatus.Warning, ds.status);
            short reason;
            // The reason asked back is the 0x301 set by the warning command; Proceed then returns
            // the device to Available.
            Assert.Equal(Result.Success, lpad.Confirm(At(1), ConfirmType.GetReason, out reason));
            Assert.Equal(new byte[] { 0x42, 2 }, wire.Request);
            Assert.Equal(0x301, reason);
            Assert.Equal(Result.Success, lpad.Confirm(At(1), ConfirmType.Proceed, out reason));
            lpad.GetDeviceStatus(At(1), out ds);
            Assert.Equal(DeviceStatus.Available, ds.status);

            // unplug and plug: the next request to that master answers CLUSTER_CHANGED once
            SimWorld.Command(new[] { "unplug", "3" });
            Assert.Equal(Result.Success, lpad.GetDeviceStatus(At(5), out ds));
            Assert.Equal((Result)11, lpad.GetDeviceStatus(At(1), out ds));
            Assert.Equal(Result.Success, lpad.GetDeviceStatus(At(1), out ds));
            Assert.Equal((Result)0x0A, lpad.GetDeviceStatus(At(3), out ds));
            SDevice[] records;
            lpad.Enumerate(new SAddress { sSerial = "TMXM0001\0" }, out records, out cnt);
            // The first master now lists addresses 1, 2 and 4.
            Assert.Equal(new byte[] { 1, 2, 4 }, records.Select(r => r.nAddress));
            SimWorld.Command(new[] { "plug", "3" });
            // Plugging back gives the same one-time 11 with no records, then all four devices.
            Assert.Equal((Result)11, lpad.Enumerate(new SAddress { sSerial = "TMXM0001\0" }, out records, out cnt));
            Assert.Equal(0, cnt);
            Assert.Equal(Result.Success, lpad.Enumerate(new SAddress { sSerial = "TMXM0001\0" }, out records, out cnt));
            Assert.Equal(4, cnt);
        }

        [Fact]
        public void TransactersOfThePlatforms()
        {
            // mobile: the Java plug-in carries the packets to the cluster and the tiles come up
            using (Session s = new Session("mobile"))
            {
                s.Do("wait 2");
                string grid = s.Run("show");
                Assert.Contains("A1/txt = \"Available\"", grid);
                Assert.Contains("B2/txt = \"Available\"", grid);
                Assert.Contains("A5/txt = \"Offline\"", grid);

                // desktop HID and libusb over the same cluster: both masters listed, a status request answered
                TelvoMexMobile lpad = CoreDesktop.self.GetComponent<TelvoMexMobile>();
                foreach (ITransacter t in new ITransacter[] { new TransacterHidapi(), new TransacterLibusb() })
                {
                    lpad.Transacter = t;
                    string[] serials;
                    Assert.Equal(2, lpad.GetClusters(out serials));
                    Assert.Equal(new[] { "TMXM0001", "TMXM0002" }, serials.Select(x => x.TrimEnd('\0')));
                    SDeviceStatus ds;
                    Assert.Equal(Result.Success, lpad.GetDeviceStatus(new SAddress { sSerial = serials[1], nAddress = 5 }, out ds));
                    Assert.Equal(DeviceStatus.Available, ds.status);
                }
                // HID: no serial opens the first master; a serial needs no NUL of its own.
                lpad.Transacter = new TransacterHidapi();
                // An empty serial opens the first master, and a serial without its NUL is accepted
                // too.
                Assert.Equal(Result.Success, lpad.GetDeviceStatus(new SAddress { sSerial = "", nAddress = 1 }, out SDeviceStatus first));
                Assert.Equal(Result.Success, lpad.GetDeviceStatus(new SAddress { sSerial = "TMXM0002", nAddress = 5 }, out first));
            }
        }

        // Channel 1 steps from 1000 to 2500 at point 20, channel 2 stays near 1000, channels 3-4 have no points
        static Sample StepSample(string id, int count, double time)
        {
            // Only RawY is set, and Y comes from Smooth; channels 3 and 4 keep default points.
            Sample s = new Sample
            {
                Id = id, Time = time, Threshold = 1000, Points = new Point[count, 4],
                Channels = new[] { "FAM", "HEX", "ROX", "Cy5" }
            };
            for (int i = 0; i < count; i++)
            {
                s.Points[i, 0] = new Point { X = i, RawY = i < 20 ? 1000 : 2500 };
                // Channel 2 cycles through 1000, 1005 and 1010, never rising.
                s.Points[i, 1] = new Point { X = i, RawY = 1000 + (i % 3) * 5 };
            }
            return s;
        }

        [Fact]
        public void SmoothGivesStatesAndThresholdTimesForBothAlgorithms()
        {
            // Y at the step: the raw rise (0), or the centred 5-point mean crossing one point later (1)
            foreach ((int alg, double y20, int minute) in new[] { (AlgorithmManager.AlgoType.HardwareAlgPhoton, 1500.0, 20), (AlgorithmManager.AlgoType.MathSmoothing, 900.0, 21) })
            {
                SampleCollection c = new SampleCollection();
                c.Add(StepSample("1", 40, 60));
                // An empty sample in the same collection must smooth without error and end with
                // the state None.
                c.Add(new Sample());
                c.Smooth(alg);
                Sample s = c.Instances[0];
                Assert.Equal(new[] { SampleState.Positive, SampleState.Negative, SampleState.Negative, SampleState.Negative }, s.States);
                // Hardware mode gives 2500 - 1000 = 1500 at point 20; smoothing averages points 18
                // to 22, (2 * 1000 + 3 * 2500) / 5 = 1900, which less 1000 is 900.
                Assert.Equal(y20, s.Points[20, 0].Y, 6);
                // With threshold 1000 the raw curve crosses at point 20; the smoothed 900 does
                // not, but point 21, (1000 + 4 * 2500) / 5 - 1000 = 1200, does, giving minute 21.
                Assert.Equal((0, minute), (s.ThresholdTimes[0].Value.Hour, s.ThresholdTimes[0].Value.Minute));
                Assert.Equal(new DateTimeOffset?[] { null, null, null }, s.ThresholdTimes.Skip(1));
                // Point 3 of the empty third channel comes out with X 3 and Y 0.
                Assert.Equal((3.0, 0.0), (s.Points[3, 2].X, s.Points[3, 2].Y));
                Assert.Equal(SampleState.None, c.Instances[1].States[0]);
            }
        }

        [Fact]
        public void ResultFilesRoundTripAndBadFilesAreRefused()
        {
            SampleCollection c = new SampleCollection();
            Sample a = StepSample("132230001", 30, 30);
            // A barcode holding a comma and quotes exercises quoting in the written file.
            a.Barcode = "BC,\"7\"";
            a.User = "anna";
            a.DateTimeStart = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            a.Status = SampleStatus.Cancelled;
            c.Add(a);
            Sample b = StepSample("305230003", 10, 30);
            b.Barcode = b.User = "boris";
            // A fractional threshold must survive both formats.
            b.Threshold = 800.5;
            c.Add(b);
            c.Smooth(AlgorithmManager.AlgoType.MathSmoothing);

            SampleCollection r = new SampleCollection();
            // The same samples are written and read back in both formats, and the JSON of all
            // instances must match exactly.
            foreach (string ext in new[] { ".csv", ".lpd" })
            {
                c.FilePath = Path.Combine(dir, "results" + ext);
                Assert.True(c.Serialize());
                r.FilePath = c.FilePath;
                Assert.True(r.Deserialize());
                Assert.Equal(2, r._serializers[ext].Samples.Count);
                Assert.Equal(JsonConvert.SerializeObject(c.Instances), JsonConvert.SerializeObject(r.Instances));
            }
            // After the loop FilePath is the .lpd file; the first sample's user name does not
            // appear in it as plain text.
            Assert.DoesNotContain("anna", Encoding.UTF8.GetString(File.ReadAllBytes(c.FilePath)));
            // a sample without barcode or user is written as well
            c.FilePath = r.FilePath = Path.Combine(dir, "results.csv");
            // A null user is written and read back as an empty string.
            b.User = null;
            Assert.True(c.Serialize() && r.Deserialize());
            Assert.Equal("", r.Instances[1].User);

            // Plain JSON in a .lpd file is refused, as are an unknown header row, a missing file
            // and an unknown extension.
            File.WriteAllText(Path.Combine(dir, "plain.lpd"), JsonConvert.SerializeObject(c.Instances));
            File.WriteAllText(Path.Combine(dir, "bad.csv"), "Id,1\nColour,red\nX,Y1,RawY1\n0,1,2\n");
            foreach (string name in new[] { "plain.lpd", "bad.csv", "missing.csv", "results.txt" })
            {
                r.FilePath = Path.Combine(dir, name);
                Assert.False(r.Deserialize(), name);
            }
            // After the failed loads neither serializer keeps samples.
            Assert.Empty(r._serializers[".lpd"].Samples);
            Assert.Empty(r._serializers[".csv"].Samples);
        }

        [Fact]
        public void UsersFileKeepsUsersEncryptedWithEachResultCode()
        {
            string path = Path.Combine(dir, "users.lpu");
            UsersFromFile users = new UsersFromFile { FilePath = path };
            // An empty login and an empty password each get their own code, and adding an existing
            // name gives UserExists.
            Assert.Equal(UserResult.IncorrectLogin, users.Add("", "pw"));
            Assert.Equal(UserResult.IncorrectPassword, users.Add("anna", ""));
            Assert.Equal(UserResult.Success, users.Add("anna", "pw1"));
            Assert.Equal(UserResult.UserExists, users.Add("anna", "pw2"));
            Assert.Equal(UserResult.Success, users.Add("boris", "pw"));
            Assert.Equal(UserResult.Success, users.Authentication("anna", "pw1"));
            Assert.Equal(UserResult.WrongPassword, users.Authentication("anna", "pw2"));
            Assert.Equal(UserResult.NoUser, users.Authentication("carl", "pw"));
            Assert.Equal(UserResult.Success, users.Edit("anna", "pw3"));
            Assert.Equal(UserResult.NoUser, users.Edit("carl", "pw"));
            Assert.Equal(UserResult.Success, users.Remove("boris"));
            Assert.Equal(UserResult.NoUser, users.Remove("boris"));
            Assert.True(users.Serialize());
            // The saved file does not hold the user name as plain text.
            Assert.DoesNotContain("anna", Encoding.UTF8.GetString(File.ReadAllBytes(path)));

            // No Deserialize call is made: the new instance finds the saved users right after
            // FilePath is set.
            UsersFromFile loaded = new UsersFromFile { FilePath = path };
            Assert.Equal(UserResult.Success, loaded.Authentication("anna", "pw3"));
            Assert.Equal(UserResult.NoUser, loaded.Authentication("boris", "pw"));

            // a file of another key is unreadable; only .lpu is written
            byte[] key = new byte[32], other = Enumerable.Repeat((byte)7, 32).ToArray(), iv = new byte[16];
            File.WriteAllBytes(Path.Combine(dir, "other.lpu"), Encrypter.Encrypt("{\"Users\":[]}", other, iv));
            loaded.FilePath = Path.Combine(dir, "other.lpu");
            // A file encrypted with another key fails to load, and the users loaded before are
            // gone afterwards.
            Assert.False(loaded.Deserialize());
            Assert.Equal(UserResult.NoUser, loaded.Authentication("anna", "pw3"));
            // Serialize refuses a path whose extension is not .lpu.
            Assert.False(new UsersFromFile { FilePath = Path.Combine(dir, "users.txt") }.Serialize());

            byte[] cipher = Encrypter.Encrypt("Grüße, 42", key, iv);
            // Non-ASCII text survives the round trip.
            Assert.Equal("Grüße, 42", Encrypter.Decrypt(cipher, key, iv));
            // A wrong key or a three-byte cipher gives an empty string rather than an exception.
            Assert.Equal("", Encrypter.Decrypt(cipher, other, iv));
            Assert.Equal("", Encrypter.Decrypt(new byte[] { 1, 2, 3 }, key, iv));
        }
    }
}

/*
 * Drives the app in Bluetooth mode through a console Session and checks what the screen and the
 * simulated devices show: scanning and choosing a device, connecting, status polling,
 * disconnecting and rescanning, a device leaving and coming back, requests sent one at a time, the
 * new-test wizard with its warnings and errors, and a long test read in two packets, archived and
 * reloaded. Each test owns its Session through a using block, and all but the first start from
 * Connected, which is already linked to the first device with tile A1 Available.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telvomex.Tests
{
    public class BluetoothTests
    {
        /// <summary>Waits for the scan to offer a device, connects to it and lets the first status arrive.</summary>
        static Session Connected()
        {
            Session s = new Session("bluetooth");
            s.Do("wait 7", "click TransacterBluetooth.ClickedConnect", "wait 2");
            // Checking here makes every test built on this setup fail at once when the link never
            // reached Available, rather than at a later, less telling assertion.
            Assert.Equal("Available", CoreUi.Label(s, "A1/txt"));
            return s;
        }

        [Fact]
        public void ScanConnectPollDisconnectAndRescan()
        {
            using (Session s = new Session("bluetooth"))
            {
                // Seven seconds give the scan time to offer a device; the connect button and the
                // first device name are checked only after that.
                s.Do("wait 7");
                Assert.Equal("true", s.Run("active btnConnect"));
                Assert.Equal("Telvomex-0001", CoreUi.Label(s, "deviceNameLabel"));
                // Two devices are offered and the change button steps through them and wraps:
                // 0001, then 0002, then back to 0001.
                s.Do("click TransacterBluetooth.ClickedChangeSelectedDevice");
                Assert.Equal("Telvomex-0002", CoreUi.Label(s, "deviceNameLabel"));
                s.Do("click TransacterBluetooth.ClickedChangeSelectedDevice");
                Assert.Equal("Telvomex-0001", CoreUi.Label(s, "deviceNameLabel"));

                // Two seconds after connecting, the link is up, the connected button shows and
                // tile A1 has its first status.
                s.Do("click TransacterBluetooth.ClickedConnect", "wait 2");
                Assert.Equal("true", s.Run("print CoreDesktop.isConnected"));
                Assert.Equal("true", s.Run("active newBtnConnected"));
                Assert.Equal("Available", CoreUi.Label(s, "A1/txt"));
                // Opening A1's panel shows the uid of the connected device.
                s.Do("click A1:GadgetElement.Clicked");
                Assert.Equal("Device ID: TM305001", CoreUi.Label(s, "device_uid_label"));

                // Status polling carries the battery to the menu's icon.
                s.Do("device battery 1 40", "wait 1.1");
                // A battery of 40% lights battery3 and not battery1 in the menu, and the panel's
                // percent label shows the same number.
                Assert.Equal("true", s.Run("active battery3"));
                Assert.Equal("false", s.Run("active battery1"));
                Assert.Equal("40%", CoreUi.Label(s, "battery_percent_label"));

                // Within 1.1 s of the disconnect click, CoreDesktop.isConnected is false and the
                // tile falls back to Offline.
                s.Do("click TransacterBluetooth.ClickedDisconnect", "wait 1.1");
                Assert.Equal("false", s.Run("print CoreDesktop.isConnected"));
                Assert.Equal("Offline", CoreUi.Label(s, "A1/txt"));
                // The search starts again and offers the devices once the animation has played.
                s.Do("wait 3");
                Assert.Equal("true", s.Run("active btnConnect"));
                Assert.StartsWith("Telvomex-", CoreUi.Label(s, "deviceNameLabel"));
            }
        }

        [Fact]
        public void DeviceLeavingDropsTheLinkUntilItIsFoundAgain()
        {
            using (Session s = Connected())
            {
                s.Do("device unplug 1", "wait 1.1");
                Assert.Equal("false", s.Run("print CoreDesktop.isConnected"));
                Assert.Equal("true", s.Run("active newBtnDisconnected"));
                Assert.Equal("Offline", CoreUi.Label(s, "A1/txt"));

                // The search starts again: the device is offered once it is back.
                Assert.DoesNotContain("Telvomex-0001", s.Run("print FoundDeviceListScript.DeviceAddressList"));
                // Right after the drop the unplugged device is missing from the found list; half a
                // second after it is plugged back it is listed, yet the connect button is checked
                // only three seconds later.
                s.Do("device plug 1", "wait 0.5");
                Assert.Contains("Telvomex-0001", s.Run("print FoundDeviceListScript.DeviceAddressList"));
                s.Do("wait 3");
                Assert.Equal("true", s.Run("active btnConnect"));
            }
        }

        [Fact]
        public void QueueSendsOneRequestAtATimeInOrder()
        {
            using (Session s = Connected())
            {
                // Sample record, start and stop queued in one go: only the first request is on the
                // link until it is answered, then the rest follow in order.
                s.Do("click CoreDesktop.StartTest @A1 300", "click CoreDesktop.StopTestDirect @A1");
                // Both requests go into one Do call with no wait between them; read at once, the
                // device still reports Available, so the start has not taken effect, and half a
                // second later the stop has been applied after it.
                Assert.Contains(": Available,", CoreUi.Device(s, 1));
                s.Do("wait 0.5");
                Assert.Contains("stopped by user", CoreUi.Device(s, 1));
            }
        }

        [Fact]
        public void WizardStartsTheDeviceWarningsAndErrors()
        {
            using (Session s = Connected())
            {
                // These steps follow CoreUi.Wizard, but end with 1.5 s instead of 0.2 s before the
                // device line is read.
                s.Do("click A1:GadgetElement.Clicked", "click SelectedDeviceDesktop.ClickedStartNewTest",
                    "click NewtestDesktop.ClickedSkip", "wait 0.2", "type NewtestDesktop.newUserInput BT1",
                    "click NewtestDesktop.ClickedAddNew", "wait 1.5");
                // Over Bluetooth the wizard starts the test at once.
                Assert.Contains("/2100 s", CoreUi.Device(s, 1));
                // The label shows the sample ID typed in the wizard, while the device line shows a
                // 2100 s run rather than the 300 s passed to StartTest elsewhere.
                Assert.Equal("BT1", CoreUi.Label(s, "assay_id_label"));

                // Warning 301 shows its reason and the cartridge picture; resetting it clears the
                // warning on the device while the test keeps running.
                s.Do("device warning 1 301", "wait 1.5");
                Assert.Equal("Cartridge is not inserted correctly", CoreUi.Label(s, "warningReason"));
                Assert.Equal("true", s.Run("active imgCartridge"));
                s.Do("click SelectedDeviceDesktop.ClickedResetWarning", "wait 1.5");
                Assert.DoesNotContain("warning", CoreUi.Device(s, 1));
                Assert.Contains("InProgress", CoreUi.Device(s, 1));

                // Denying warning 302 stops the test. The header's status part is empty here,
                // where the desktop tests expect "Status: Error" before the same reason.
                s.Do("device warning 1 302", "wait 1.5", "click SelectedDeviceDesktop.ClickedDenyWarning", "wait 1.5");
                Assert.Contains("stopped by user", CoreUi.Device(s, 1));
                Assert.Equal("Status: \nTest aborted by the user", CoreUi.Label(s, "header_label"));

                // Reset by hand; a later error while nothing is to be shown is reset automatically.
                s.Do("click CoreDesktop.ResetErrors @A1", "wait 1.5");
                Assert.Contains(": Available,", CoreUi.Device(s, 1));
                // 2.5 s after error 201 the device and header are back at Available with no
                // ResetErrors click, unlike the desktop test, where the same error stays shown
                // until it is reset.
                s.Do("device error 1 201", "wait 2.5");
                Assert.Contains(": Available,", CoreUi.Device(s, 1));
                Assert.Equal("Status: Available", CoreUi.Label(s, "header_label"));
            }
        }

        [Fact]
        public void PointsArriveInPacketsMergedInOrderAndTheTestIsArchived()
        {
            using (Session s = Connected())
            {
                // The test is started for 630 s and read at 615 s. The counts in these tests fit
                // one point per 30 s: 615 s gives 20, the full 630 s gives 21, and a 300 s run in
                // the desktop tests gives 10.
                s.Do("click A1:GadgetElement.Clicked", "click CoreDesktop.StartTest @A1 630", "wait 615");
                // 20 points: one packet, read as the device holds them.
                JArray one = (JArray)CoreUi.Test(s, "A1")["sample"]["Points"];
                Assert.Equal(20, one.Count);

                // Another 25 s passes the 630 s end, so the tile shows Completed and the single
                // panel the result.
                s.Do("wait 25");
                Assert.Contains("points 21,", CoreUi.Device(s, 1));
                Assert.Equal("Completed", CoreUi.Label(s, "A1/txt"));
                Assert.Equal("Result\nCOVID-19: detected\nPositive", CoreUi.Label(s, "singleTab/resultText"));

                // 21 points: two packets merged in order; the first 20 rows are those of the single read.
                JObject test = CoreUi.Test(s, "A1");
                JArray merged = (JArray)test["sample"]["Points"];
                Assert.Equal(21, merged.Count);
                // Each of the first 20 rows has four channels, and each RawY must equal the single
                // read's, so merging the second packet neither reorders nor rewrites earlier
                // points.
                for (int i = 0; i < 20; i++)
                {
                    for (int ch = 0; ch < 4; ch++)
                    {
                        Assert.Equal((double)one[i][ch]["RawY"], (double)merged[i][ch]["RawY"]);
                    }
                }
                // The 21st point comes only from the second packet; its first channel must lie
                // between 3000 and 5000 and its fourth between 900 and 1300.
                Assert.InRange((double)merged[20][0]["RawY"], 3000, 5000);
                Assert.InRange((double)merged[20][3]["RawY"], 900, 1300);
                // The states follow the channel order: the first two positive, the last two
                // negative.
                Assert.Equal(new[] { "Positive", "Positive", "Negative", "Negative" }, test["sample"]["States"].Select(t => (string)t));

                // The finished test is archived once, with its points.
                JArray archive = JArray.Parse(s.Run("print MainDataStorage.progress.completedTests"));
                // completedTests prints as a JSON array; a single entry shows the test was
                // archived once even though its points came in two reads.
                Assert.Single(archive);
                Assert.Equal(21, (int)archive[0]["cntPoints"]);
                Assert.Equal("completed", (string)archive[0]["status"]);

                // Restarted, the archived test keeps its channel types and result codes.
                using (Session again = new Session("bluetooth", s.DataDir))
                {
                    // A second Session on the same DataDir starts the app again from the stored
                    // files, so only what was saved can reach it; the outer session is still open
                    // at this point.
                    JObject kept = JObject.Parse(again.Run("print MainDataStorage.progress.completedTests[0]"));
                    // The channel types are read back by key, type1 to type4, and must keep their
                    // order.
                    Assert.Equal(new[] { "IPC", "covid", "fluA", "fluB" }, new[] { "type1", "type2", "type3", "type4" }.Select(k => (string)kept[k]));
                    Assert.Equal(5, (int)kept["res1"]);
                }
            }
        }
    }
}

/*
 * Reads the running app through a Session's console and checks its desktop mode, plus the loader
 * of every mode. CoreUi turns console output into values: Label scans the "show" listing for a
 * path, Device picks a line of "device list", Selected and Test parse printed objects, Percent
 * parses a label, and Wizard issues the clicks of the new-test wizard. CoreTests builds sessions
 * with Desktop, drives them with device, click, key, type, set and wait commands, and checks
 * tiles, selection, panels, charts, the wizard, test runs, saved progress and the result files in
 * the session's DataDir.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telvomex.Tests
{
    /// <summary>What the screen and the simulated devices show, read through the console.</summary>
    internal static class CoreUi
    {
        /// <summary>The text of the active label whose path ends in PATH (e.g. "A1/txt"), or null.</summary>
        public static string Label(Session s, string path)
        {
            // Each listed label is a line "path = value" with the value as a JSON string, so
            // splitting at the first " = " separates the two and deserializing decodes escapes
            // such as \n.
            foreach (string line in s.Run("show").Split('\n'))
            {
                int i = line.IndexOf(" = ");
                // The leading slash makes a match start at a path segment: "1/txt" does not match
                // "Grid/A1/txt", because "/Grid/A1/txt" does not end with "/1/txt". The first
                // matching line wins; i > 0 skips a line with an empty path.
                if (i > 0 && ("/" + line.Substring(0, i)).EndsWith("/" + path))
                {
                    return JsonConvert.DeserializeObject<string>(line.Substring(i + 3));
                }
            }
            // No active label at that path gives null, which lets assertions on hidden labels fail
            // with a plain null.
            return null;
        }

        public static string Device(Session s, int address)
        {
            // The trailing " hw" keeps addresses apart: "device 11 hw" does not contain "device 1
            // hw". First throws when no line matches.
            return s.Run("device list").Split('\n').First(l => l.Contains("device " + address + " hw"));
        }

        /// <summary>The selected tiles, sorted: "A1,B2".</summary>
        public static string Selected(Session s)
        {
            // The regex takes the word between a slash and ":GadgetElement", so
            // ".../A3:GadgetElement" gives "A3"; names are sorted so the order of selection does
            // not matter, and no selection gives "".
            return string.Join(",", Regex.Matches(s.Run("print ClusterDesktop.selectedGadgets"), @"/(\w+):GadgetElement")
                .Select(m => m.Groups[1].Value).OrderBy(n => n));
        }

        /// <summary>A percent label ("49.8%", "49.8% completed") as a number.</summary>
        public static double Percent(string label)
        {
            // Only the text before the first '%' is parsed, with the invariant culture so "49.8"
            // reads as 49.8 on any machine; a label with no '%' makes Substring throw.
            return double.Parse(label.Substring(0, label.IndexOf('%')), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static JObject Test(Session s, string tile)
        {
            // The tile's current test is printed as one JSON object, parsed whole so callers can
            // index into sample, Points and States.
            return JObject.Parse(s.Run("print " + tile + ":GadgetElement.CurTest"));
        }

        /// <summary>The new test wizard from the panel's start button, tutorial skipped, sample ID typed.</summary>
        public static void Wizard(Session s, string tile, string sampleId)
        {
            // The sequence ends 0.2 s after ClickedAddNew; callers that need the device to react
            // wait further themselves.
            s.Do("click " + tile + ":GadgetElement.Clicked", "click SelectedDeviceDesktop.ClickedStartNewTest",
                "click NewtestDesktop.ClickedSkip", "wait 0.2", "type NewtestDesktop.newUserInput " + sampleId,
                "click NewtestDesktop.ClickedAddNew", "wait 0.2");
        }
    }

    public class CoreTests
    {
        static string ResultFile(Session s, string sampleId)
        {
            // Result files carry the sample ID between underscores, so "RUN1" matches
            // "..._RUN1_..."; Single throws unless exactly one file matches, which is why every
            // test here uses distinct sample IDs.
            return Directory.GetFiles(Path.Combine(s.DataDir, "persistent", "results"), "*_" + sampleId + "_*").Single();
        }

        static Session Desktop()
        {
            Session s = new Session("desktop");
            // After one second the desktop tests expect the six simulated devices to be on their
            // tiles.
            s.Do("wait 1");
            return s;
        }

        [Fact]
        public void LoaderShowsLoadingThenTheGridInEachMode()
        {
            foreach (string mode in new[] { "desktop", "mobile", "bluetooth" })
            {
                // The third constructor argument is set only here, where the loader screen is what
                // is being checked.
                using (Session s = new Session(mode, null, true))
                {
                    s.Do("wait 0.05");
                    Assert.Equal("Loading", CoreUi.Label(s, "Loader/txt"));
                    // The new scene waits for the black screen to fade in and a second more.
                    s.Do("wait 2.5");
                    Assert.Equal("Loading", CoreUi.Label(s, "Loader/txt"));
                    // The loader shows Loading at 0.05 s and again at 2.55 s; at 4.55 s the
                    // listing has no Loading anywhere and all twelve column headers, A to L, are
                    // present.
                    s.Do("wait 2");
                    string show = s.Run("show");
                    Assert.DoesNotContain("Loading", show);
                    foreach (char c in "ABCDEFGHIJKL")
                    {
                        Assert.Contains("Grid/" + c + "/columnHeader = \"" + c + "\"", show);
                    }
                    // Bluetooth mode counts no devices until one is connected; the other two modes
                    // count six.
                    Assert.Equal(mode == "bluetooth" ? "0" : "6", s.Run("print CoreDesktop.cntDevices"));
                }
            }
        }

        [Fact]
        public void TilesFollowTheDevicesAndLeaveWhenUnplugged()
        {
            using (Session s = Desktop())
            {
                // Columns by master: 1-4 in A, the cubes 5-6 in B; the cartridge sign where it is out.
                foreach (string tile in new[] { "A1", "A2", "A3", "A4", "B1", "B2" })
                {
                    // Devices 1 to 4 fill column A and the two cubes take B1 and B2; A5 has no
                    // device and stays Offline.
                    Assert.Equal("Available", CoreUi.Label(s, tile + "/txt"));
                }
                Assert.Equal("Offline", CoreUi.Label(s, "A5/txt"));
                // The cartridge sign is shown only where the cartridge is out: on A2 and not on
                // A1.
                Assert.Equal("true", s.Run("active A2/cartridgeSign"));
                Assert.Equal("false", s.Run("active A1/cartridgeSign"));
                string types = s.Run("print CoreDesktop.dictOfType");
                // dictOfType maps each uid to a number: the cube's uid maps to 1 and device 1's
                // uid to 0.
                Assert.Contains("\"1002230005\":1", types);
                Assert.Contains("\"132230001\":0", types);

                // A cartridge put into the selected device opens the wizard.
                s.Do("click A2:GadgetElement.Clicked", "device cartridge 2 in", "wait 1.1");
                Assert.Equal("true", s.Run("active newTestScreen"));
                Assert.Equal("false", s.Run("active A2/cartridgeSign"));

                // The selected device leaves: its tile goes offline, the selection and panel go with it.
                s.Do("click CoreDesktop.HideAllButMenuAndWorkingScreens", "device unplug 2", "wait 1.1");
                Assert.Equal("Offline", CoreUi.Label(s, "A2/txt"));
                Assert.Equal("", CoreUi.Selected(s));
                Assert.Equal("5", s.Run("print CoreDesktop.cntDevices"));
                // The panel is still checked one more second later, when it has closed and the
                // connected button shows.
                s.Do("wait 1");
                Assert.Equal("false", s.Run("active myPanel"));
                Assert.Equal("true", s.Run("active connectedButton"));
            }
        }

        [Fact]
        public void ClusterChangedIsEnumeratedAgainInTheSamePoll()
        {
            using (Session s = Desktop())
            {
                // The first request to a master after a plug or unplug answers CLUSTER_CHANGED; the poll
                // enumerates again at once, so the other devices of that master never drop out.
                s.Do("device unplug 3", "wait 1");
                Assert.Equal("Offline", CoreUi.Label(s, "A3/txt"));
                foreach (string tile in new[] { "A1", "A2", "A4" })
                {
                    Assert.Equal("Available", CoreUi.Label(s, tile + "/txt"));
                }
                s.Do("device plug 3", "wait 1");
                foreach (string tile in new[] { "A1", "A2", "A3", "A4" })
                {
                    Assert.Equal("Available", CoreUi.Label(s, tile + "/txt"));
                }
                Assert.Equal("6", s.Run("print CoreDesktop.cntDevices"));
            }
        }

        [Fact]
        public void GridSelection()
        {
            using (Session s = Desktop())
            {
                // A plain click toggles the tile: the first selects A1 and opens the single tab,
                // the second clears it.
                s.Do("click A1:GadgetElement.Clicked");
                Assert.Equal("A1", CoreUi.Selected(s));
                Assert.Equal("true", s.Run("active singleTab"));
                s.Do("click A1:GadgetElement.Clicked");
                Assert.Equal("", CoreUi.Selected(s));

                // With LeftControl held, clicks add tiles and a click on a selected tile removes
                // only that one, leaving A1.
                s.Do("click A1:GadgetElement.Clicked", "key LeftControl down", "click A3:GadgetElement.Clicked");
                Assert.Equal("A1,A3", CoreUi.Selected(s));
                Assert.Equal("true", s.Run("active multiTab"));
                s.Do("click A3:GadgetElement.Clicked", "key LeftControl up");
                Assert.Equal("A1", CoreUi.Selected(s));

                // Only tiles with a device are selected: column B gives B1 and B2. Rows count from
                // 0, so row 0 is the tiles numbered 1, A1 and B1.
                s.Do("click ClusterDesktop.SelectColumn @Grid/B");
                Assert.Equal("B1,B2", CoreUi.Selected(s));
                s.Do("click ClusterDesktop.SelectRow 0");
                Assert.Equal("A1,B1", CoreUi.Selected(s));

                // SelectAll toggles: the second call clears the selection.
                s.Do("click ClusterDesktop.SelectAll");
                Assert.Equal("A1,A2,A3,A4,B1,B2", CoreUi.Selected(s));
                s.Do("click ClusterDesktop.SelectAll");
                Assert.Equal("", CoreUi.Selected(s));

                // After SelectAll, SelectAllCubes leaves just the cubes and SelectAllTelvomexs
                // just A1 to A4, so each replaces the selection rather than adding to it.
                s.Do("click ClusterDesktop.SelectAll", "click ClusterDesktop.SelectAllCubes");
                Assert.Equal("B1,B2", CoreUi.Selected(s));
                s.Do("click ClusterDesktop.SelectAll", "click ClusterDesktop.SelectAllTelvomexs");
                Assert.Equal("A1,A2,A3,A4", CoreUi.Selected(s));
                s.Do("click ClusterDesktop.DeselectAll");
                Assert.Equal("", CoreUi.Selected(s));
            }
        }

        [Fact]
        public void SinglePanelShowsStatusAndSigns()
        {
            using (Session s = Desktop())
            {
                // Firmware 18 is below the current one; no cartridge.
                s.Do("click A2:GadgetElement.Clicked");
                // A2 shows Available, its uid and an 80% battery, with the firmware warning and
                // the no-cartridge sign on.
                Assert.Equal("Status: Available", CoreUi.Label(s, "header_label"));
                Assert.Equal("Device ID: TM132002", CoreUi.Label(s, "device_uid_label"));
                Assert.Equal("80%", CoreUi.Label(s, "battery_percent_label"));
                Assert.Equal("true", s.Run("active firmware_warning"));
                Assert.Equal("true", s.Run("active no_cartridge"));

                // The cubes show their temperature instead.
                s.Do("click B1:GadgetElement.Clicked");
                // On a cube the temperature sign and a value of 25 are shown, and the firmware
                // warning is off.
                Assert.Equal("true", s.Run("active termoSign"));
                Assert.Equal("25", CoreUi.Label(s, "termoLabel"));
                Assert.Equal("false", s.Run("active firmware_warning"));

                // A battery set to 15 shows a label starting with "15" and turns the red label on
                // within 1.1 s.
                s.Do("device battery 1 15", "click A1:GadgetElement.Clicked", "wait 1.1");
                Assert.StartsWith("15", CoreUi.Label(s, "battery_percent_label"));
                Assert.Equal("true", s.Run("active red_label"));

            }
        }

        [Fact]
        public void MultiChartsCombineTheSelection()
        {
            using (Session s = Desktop())
            {
                // Three 300 s tests run for 95 s before A1 and A3 are selected together, so both
                // uids have charts.
                s.Do("click CoreDesktop.StartTest @A1 300", "click CoreDesktop.StartTest @A3 300",
                    "click CoreDesktop.StartTest @B1 300", "wait 95",
                    "click A1:GadgetElement.Clicked", "key LeftControl down", "click A3:GadgetElement.Clicked");
                Assert.Equal("true", s.Run("active multiTab"));
                string charts = s.Run("print MultiChartsDesktop.uidToChart");
                Assert.Contains("132230001", charts);
                Assert.Contains("305230003", charts);
                Assert.Equal("IPC", CoreUi.Label(s, "multiTab/redText"));
                Assert.Equal("COVID-19", CoreUi.Label(s, "multiTab/yellowText"));
                // The flat start of the curves is below the threshold: the scale shows the threshold.
                Assert.Equal("1000", CoreUi.Label(s, "multiTab/multiMax"));

                // Clicking the red legend hides the red curve while the yellow one stays.
                s.Do("click MultiChartsDesktop.ClickedLegend red", "wait 0.1");
                Assert.Equal("false", s.Run("active chartsElement(Clone)/red"));
                Assert.Equal("true", s.Run("active chartsElement(Clone)/yellow"));

                // Cubes and Telvomex devices together have no common legend.
                s.Do("click B1:GadgetElement.Clicked");
                // With LeftControl still held, adding cube B1 brings up the device type panel; the
                // next click removes B1 and the key is released.
                Assert.Equal("true", s.Run("active selectDeviceTypePanel"));
                s.Do("click B1:GadgetElement.Clicked", "key LeftControl up");

                // A click on the charts selects the device of the curve.
                s.Do("click MultiChartsDesktop.ClickedCharts");
                // "".Split(',') also gives one element, so Single alone would pass with nothing
                // selected; the single tab check below rules that out.
                Assert.Single(CoreUi.Selected(s).Split(','));
                Assert.Equal("true", s.Run("active singleTab"));
            }
        }

        [Fact]
        public void NewTestWizardChecksTheDeviceAndSavesTheRecord()
        {
            using (Session s = Desktop())
            {
                // A4 fails the wizard's cartridge check, and the wizard stays open with the error.
                CoreUi.Wizard(s, "A4", "X1");
                Assert.Equal("ERROR: Cartridge is not ready!", CoreUi.Label(s, "newTestScreen/debugText"));
                Assert.Equal("true", s.Run("active newTestScreen"));

                // A battery of 20 fails the power check on A1; at 85 the check passes and the
                // wizard reaches the sample ID step.
                s.Do("click CoreDesktop.HideAllButMenuAndWorkingScreens", "device battery 1 20", "wait 1.1");
                CoreUi.Wizard(s, "A1", "X1");
                Assert.Equal("ERROR: Battery power too low", CoreUi.Label(s, "newTestScreen/debugText"));

                s.Do("click CoreDesktop.HideAllButMenuAndWorkingScreens", "device battery 1 85", "wait 1.1",
                    "click SelectedDeviceDesktop.ClickedStartNewTest", "click NewtestDesktop.ClickedSkip", "wait 0.2",
                    "click NewtestDesktop.ClickedAddNew");
                // Adding with an empty sample ID keeps the wizard open with a prompt.
                Assert.Equal("Please type the sample ID", CoreUi.Label(s, "newTestScreen/debugText"));
                // A 20-letter ID closes the wizard; only its first 16 letters, up to P, are used.
                s.Do("wait 0.2", "type NewtestDesktop.newUserInput ABCDEFGHIJKLMNOPQRST", "click NewtestDesktop.ClickedAddNew");
                Assert.Equal("false", s.Run("active newTestScreen"));

                // USB arms the device: Ready with the record's sample ID cut to 16 characters.
                s.Do("wait 1.1");
                // 1.1 s later the device, tile and header show Ready and the panel shows the cut
                // ID.
                Assert.Contains(": Ready,", CoreUi.Device(s, 1));
                Assert.Equal("Ready", CoreUi.Label(s, "A1/txt"));
                Assert.Equal("Status: Ready", CoreUi.Label(s, "header_label"));
                Assert.Equal("Assay ID: ABCDEFGHIJKLMNOP", CoreUi.Label(s, "assay_id_label"));
                string saved = File.ReadAllText(Path.Combine(s.DataDir, "persistent", "progress.json"));
                Assert.Contains("\"ABCDEFGHIJKLMNOP\"", saved);
                // progress.json holds the 16-letter ID, and the 17-letter prefix ending in Q is
                // nowhere in it.
                Assert.DoesNotContain("ABCDEFGHIJKLMNOPQ", saved);

                // Without preparation panels, Back on the sample ID step returns to the first step.
                for (int i = 2; i <= 10; i++)
                {
                    // Setting panel1_2 to panel1_10 to null removes those steps from the wizard.
                    s.Do("set NewtestDesktop.panel1_" + i + " null");
                }
                // The wizard is opened from A3 without skipping, moved on once, then sent back.
                s.Do("click A3:GadgetElement.Clicked", "click SelectedDeviceDesktop.ClickedStartNewTest", "wait 0.2",
                    "click NewtestDesktop.ClickedAddNew", "wait 0.2", "click NewtestDesktop.ClickedBack");
                Assert.Equal("true", s.Run("active panel2"));
            }
        }

        [Fact]
        public void StartAllAndStopAllWithConfirmation()
        {
            using (Session s = Desktop())
            {
                CoreUi.Wizard(s, "A1", "S1");
                CoreUi.Wizard(s, "A3", "S3");
                // A device made ready without the wizard has no sample ID: Start All leaves it.
                s.Do("click CoreDesktop.SetReady @B1", "wait 1.1");
                // With S1 and S3 armed by the wizard and B1 merely Ready, the Start All button is
                // shown.
                Assert.Equal("true", s.Run("active bStartAll"));

                // Start All runs devices 1 and 3 for 2100 s, while device 5 stays Ready and its
                // record stays available, with the Start All button swapped for Stop All.
                s.Do("click ClusterDesktop.ClickedStartAll", "wait 1.1");
                Assert.Contains("/2100 s", CoreUi.Device(s, 1));
                Assert.Contains("/2100 s", CoreUi.Device(s, 3));
                Assert.Contains(": Ready,", CoreUi.Device(s, 5));
                Assert.Equal("available", s.Run("print B1:GadgetElement.CurTest.status"));
                Assert.Equal("false", s.Run("active bStartAll"));
                Assert.Equal("true", s.Run("active bStopAll"));

                // Unconfirmed within 3 s the confirmation goes away and nothing stops.
                s.Do("click ClusterDesktop.ClickedStopAll");
                Assert.Equal("true", s.Run("active bConfirmStopAll"));
                // 3.1 s passes the 3 s limit, so the confirmation button is gone and device 1 is
                // still running.
                s.Do("wait 3.1");
                Assert.Equal("false", s.Run("active bConfirmStopAll"));
                Assert.Contains("InProgress", CoreUi.Device(s, 1));

                // Confirming 2 s after the click is within the limit, so both tests stop.
                s.Do("click ClusterDesktop.ClickedStopAll", "wait 2", "click ClusterDesktop.ClickedConfirmStop", "wait 1.1");
                Assert.Contains("stopped by user", CoreUi.Device(s, 1));
                Assert.Contains("stopped by user", CoreUi.Device(s, 3));
                // A3's tile shows its status in bold markup as Error after the stop.
                Assert.Equal("[b]Error[/b]", CoreUi.Label(s, "A3/txt"));
                Assert.Equal("false", s.Run("active bStopAll"));
                // S1's result file records the stop as Cancelled.
                Assert.Contains("Status,Cancelled", File.ReadAllLines(ResultFile(s, "S1")));
            }
        }

        [Fact]
        public void TestsRunToProgressSmoothedPointsVerdictAndResultFile()
        {
            using (Session s = Desktop())
            {
                // Three tests: both targets rise (A1), only the control rises (A3), nothing rises (A4).
                CoreUi.Wizard(s, "A1", "RUN1");
                // Device 3's channel 2 and device 4's channel 1 are made flat, and device 4 gets
                // its cartridge. At 151 s of 300 s the progress is about 50.3%, inside 45 to 55 on
                // the tile and the panel.
                s.Do("device curve 3 2 flat", "device cartridge 4 in", "device curve 4 1 flat", "wait 1.1",
                    "click CoreDesktop.StartTest @A1 300", "click CoreDesktop.StartTest @A3 300",
                    "click CoreDesktop.StartTest @A4 300", "wait 151");
                Assert.Equal("In progress", CoreUi.Label(s, "A1/txt"));
                Assert.InRange(CoreUi.Percent(CoreUi.Label(s, "A1/percent")), 45, 55);
                Assert.Equal("Status: In progress", CoreUi.Label(s, "header_label"));
                Assert.InRange(CoreUi.Percent(CoreUi.Label(s, "singleTab/percent")), 45, 55);
                Assert.Equal("true", s.Run("active timer"));
                // The progress bar's width is checked against a range rather than an exact value.
                Assert.InRange(int.Parse(s.Run("print SelectedDeviceDesktop.progress.width")), 240, 260);

                // 150 s more, 301 s in all, passes the 300 s length.
                s.Do("wait 150");
                Assert.Equal("Completed", CoreUi.Label(s, "A1/txt"));
                Assert.Equal("Status: Completed", CoreUi.Label(s, "header_label"));
                Assert.Equal("Result\n\nCOVID-19: detected\nPositive", CoreUi.Label(s, "singleTab/resultText"));
                // The second legend label ends in minutes once the test is complete.
                Assert.EndsWith(" min", CoreUi.Label(s, "legend2"));

                // All points in one read, smoothed (Y is not the raw count), channel states and threshold times.
                Assert.Contains("points 10,", CoreUi.Device(s, 1));
                // A 300 s run holds ten points, all read in one go, and cntPoints agrees with the
                // array length.
                JObject test = CoreUi.Test(s, "A1");
                Assert.Equal(10, (int)test["cntPoints"]);
                JToken sample = test["sample"];
                JArray points = (JArray)sample["Points"];
                Assert.Equal(10, points.Count);
                // The last point's first channel has Y different from RawY, showing the stored
                // curve is smoothed.
                Assert.NotEqual((double)points[9][0]["RawY"], (double)points[9][0]["Y"]);
                Assert.Equal(new[] { "Positive", "Positive", "Negative", "Negative" }, sample["States"].Select(t => (string)t));
                // Channel 1 has a threshold time, while channel 2, negative, has null.
                Assert.NotEqual(JTokenType.Null, sample["ThresholdTimes"][1].Type);
                Assert.Equal(JTokenType.Null, sample["ThresholdTimes"][2].Type);

                // RUN1's result file records Status Completed.
                Assert.Contains("Status,Completed", File.ReadAllLines(ResultFile(s, "RUN1")));

                // A second test on the same device is collected and written as well.
                s.Do("device cartridge 1 out", "wait 1.1", "device cartridge 1 in", "wait 1.1", "click NewtestDesktop.ClickedSkip",
                    "wait 0.2", "type NewtestDesktop.newUserInput RUN2", "click NewtestDesktop.ClickedAddNew", "wait 0.2",
                    "click CoreDesktop.StartTest @A1 300", "wait 311");
                // Taking the cartridge out and back in reopens the wizard on A1; RUN2 runs 311 s,
                // past its 300 s, and gets its own completed file.
                Assert.Contains("Status,Completed", File.ReadAllLines(ResultFile(s, "RUN2")));

                s.Do("click A3:GadgetElement.Clicked");
                // A3, whose control rose alone, reads not detected; A4, with nothing rising, is
                // invalid and asks for a repeat.
                Assert.Equal("Result\n\nCOVID-19: not detected\nNegative", CoreUi.Label(s, "singleTab/resultText"));
                s.Do("click A4:GadgetElement.Clicked");
                Assert.Equal("Result\n\nCOVID-19: invalid\nTest invalid. Please repeat the test", CoreUi.Label(s, "singleTab/resultText"));
            }
        }

        [Fact]
        public void WarningsAndErrorsReachTheDevice()
        {
            using (Session s = Desktop())
            {
                s.Do("click A1:GadgetElement.Clicked", "click CoreDesktop.StartTest @A1 300", "device warning 1 301", "wait 1.1");
                // Warning 301 shows on the tile as Warning and in the header with its reason.
                Assert.Equal("Warning", CoreUi.Label(s, "A1/txt"));
                Assert.Equal("Status: Warning\nCartridge is not inserted correctly", CoreUi.Label(s, "header_label"));
                s.Do("click SelectedDeviceDesktop.ClickedResetWarning");
                // Over USB, the device line loses the warning right after the reset click, with no
                // wait.
                Assert.DoesNotContain("warning", CoreUi.Device(s, 1));
                Assert.Contains("InProgress", CoreUi.Device(s, 1));

                // Denying warning 302 stops the test at once, and the header shows the abort after
                // 1.1 s.
                s.Do("device warning 1 302", "wait 1.1", "click SelectedDeviceDesktop.ClickedDenyWarning");
                Assert.Contains("stopped by user", CoreUi.Device(s, 1));
                s.Do("wait 1.1");
                Assert.Equal("Status: Error\nTest aborted by the user", CoreUi.Label(s, "header_label"));

                // Unlike Bluetooth mode, error 201 stays in the header until ResetErrors is
                // clicked again, after which the device is Available.
                s.Do("click CoreDesktop.ResetErrors @A1", "device error 1 201", "wait 1.1");
                Assert.Equal("Status: Error\nOptical detector failure", CoreUi.Label(s, "header_label"));
                s.Do("click CoreDesktop.ResetErrors @A1", "wait 1.1");
                Assert.Equal("Status: Available", CoreUi.Label(s, "header_label"));
                Assert.Contains(": Available,", CoreUi.Device(s, 1));

                // A test that fails before its first points is filed as Error; the next one on the device is not.
                CoreUi.Wizard(s, "A3", "ERR1");
                // ERR1 gets error 201 five seconds in, which is reset before the cartridge is
                // cycled to reopen the wizard; OK2 then runs its full 300 s with A1 selected, 311
                // s in all.
                s.Do("click CoreDesktop.StartTest @A3 300", "wait 5", "device error 3 201", "wait 2", "click CoreDesktop.ResetErrors @A3",
                    "wait 1.1", "device cartridge 3 out", "wait 1.1", "device cartridge 3 in", "wait 1.1", "click NewtestDesktop.ClickedSkip",
                    "wait 0.2", "type NewtestDesktop.newUserInput OK2", "click NewtestDesktop.ClickedAddNew", "wait 0.2",
                    "click CoreDesktop.StartTest @A3 300", "click A1:GadgetElement.Clicked", "wait 311");
                // ERR1 is filed as Error and OK2 as Completed.
                Assert.Contains("Status,Error", File.ReadAllLines(ResultFile(s, "ERR1")));
                Assert.Contains("Status,Completed", File.ReadAllLines(ResultFile(s, "OK2")));
            }
        }

        [Fact]
        public void ManualDistributionPlacesTheDraggedColumn()
        {
            using (Session s = Desktop())
            {
                // Automatic distribution is switched off and applied, then the manual distribution
                // screen is opened.
                s.Do("click CoreDesktop.ShowOptions", "toggle OptionsDesktop.autoDistrib false",
                    "click OptionsDesktop.ClickedToggleButton", "click OptionsDesktop.ShowManualDistribution", "wait 1.1");
                // Live devices wait in unassigned columns, one per master.
                Assert.Equal("Available", CoreUi.Label(s, "bottomGrid/U01/grid/4/txt"));
                Assert.Equal("Available", CoreUi.Label(s, "bottomGrid/U02/grid/2/txt"));
                // A column whose controller left is hidden with its slots freed: back, its devices fill them in order.
                s.Do("device unplug 5", "device unplug 6", "wait 2.2", "device plug 5", "device plug 6", "wait 3.3");
                // Once the cubes are unplugged and plugged back, slot 2 of U02 shows Available
                // again.
                Assert.Equal("Available", CoreUi.Label(s, "bottomGrid/U02/grid/2/txt"));

                // Dragging U01 onto column B's drop sensor assigns that master to column B.
                s.Do("click U01:ClusterColumn.PressedDrag", "trigger enter topGrid/B/drop_sensor U01",
                    "click U01:ClusterColumn.ReleasedDrag", "click CoreDesktop.HideAllButMenuAndWorkingScreens", "wait 1.1");
                // The first master now lives in column B; the cubes are still unassigned.
                foreach (string tile in new[] { "B1", "B2", "B3", "B4" })
                {
                    // Column B now shows devices 1 to 4, and the old A1 tile is Unassigned with
                    // the unassigned sign on.
                    Assert.Equal("Available", CoreUi.Label(s, tile + "/txt"));
                }
                Assert.Equal("Unassigned", CoreUi.Label(s, "A1/txt"));
                Assert.Equal("true", s.Run("active unassigDetected"));

                // Auto moves the cubes up and frees their column for the devices of a removed column.
                s.Do("click CoreDesktop.ShowOptions", "click OptionsDesktop.ShowManualDistribution", "wait 1.1",
                    "click OptionsManualDistrib.ClickedAuto", "click topGrid/B:ClusterColumn.ClickRemoveColumn", "wait 2.2");
                // After Auto and removing column B, U01's slots 1 to 4 are Available again and
                // slot 5 is Unassigned.
                Assert.Equal(new[] { "Available", "Available", "Available", "Available", "Unassigned" },
                    new[] { 1, 2, 3, 4, 5 }.Select(i => CoreUi.Label(s, "bottomGrid/U01/grid/" + i + "/txt")));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SmtpStandIn;
using Xunit;

namespace Telvomex.Tests
{
    /// <summary>
    /// The details screen of a finished test, its result file and import, the report images and
    /// the mail.
    /// </summary>
    public class DetailsTests
    {
        /// <summary>
        /// Expected first eight bytes of every mailed image; AssertPng compares each file's head
        /// with this array element by element.
        /// </summary>
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Sets the shortest amplification time (30 min) and runs a test on tile A1 through the
        /// wizard until it has finished (cartridge in by default on the device of A1).
        /// </summary>
        static void RunTestToEnd(Session s, string sampleId, bool bluetooth)
        {
            // The amplification time of 30 is typed and saved before any test starts, so the run
            // below is timed by it; the last click hides the options and other screens again.
            s.Do("click CoreDesktop.ShowOptions", "type OptionsDesktop.ampTime 30",
                "click OptionsDesktop.ClickedCloseSaveData", "click CoreDesktop.HideAllButMenuAndWorkingScreens");
            if (bluetooth)
            {
                // Only the Bluetooth path connects first, giving the link 5 s before the tile is
                // clicked.
                s.Do("click TransacterBluetooth.ClickedConnect", "wait 5");
            }
            s.Do("wait 2", "click A1:GadgetElement.Clicked", "wait 1", "click SelectedDeviceDesktop.ClickedStartNewTest", "wait 1",
                "click NewtestDesktop.ClickedSkip", "type NewtestDesktop.newUserInput " + sampleId, "click NewtestDesktop.ClickedAddNew", "wait 2");
            // Only the non-Bluetooth path presses Start All on the cluster screen.
            if (!bluetooth)
            {
                s.Do("click ClusterDesktop.ClickedStartAll");
            }
            // 1805 s is the 30 minutes set above (1800 s) plus 5 s, so the status must already
            // read Completed at the assert that follows.
            s.Do("wait 1805");
            Assert.Contains("Status: Completed", s.Do("show Status"));
        }

        /// <summary>The details screen's channel lines (label path = text), in order.</summary>
        static List<string> ChannelLines(Session s)
        {
            // Keeps the lines of the full dump whose path starts with mainPanel/line, in dump
            // order, so two screens can be compared as equal lists, as the import check does.
            return s.Do("show").Split('\n').Where(l => l.StartsWith("Main/mainPanel/line")).ToList();
        }

        static IReadOnlyList<ReceivedMail> WaitForMail(Session s, int count)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (s.Host.Smtp.Received.Count < count && sw.Elapsed < TimeSpan.FromSeconds(30))
            {
                s.Do("wait 0.1");
                Thread.Sleep(100);
            }
            Assert.Equal(count, s.Host.Smtp.Received.Count);
            return s.Host.Smtp.Received;
        }

        static void AssertPng(string cache, string attachment)
        {
            // Attachment names are relative to the cache folder; a file shorter than eight bytes
            // yields a shorter array and fails the Equal.
            byte[] head = File.ReadAllBytes(Path.Combine(cache, attachment)).Take(8).ToArray();
            Assert.Equal(PngSignature, head);
        }

        [Fact]
        public void DesktopDetailsSaveAndImportRoundTrip()
        {
            using (Session s = new Session("desktop"))
            {
                RunTestToEnd(s, "SAMPLE1", false);

                // The finished test is written to the results folder.
                string results = s.Do("print MainDataStorage.self.basicParamsData.savePath");
                // Single also fails if the run left more than one CSV in the results folder.
                string saved = Assert.Single(Directory.GetFiles(results, "*.csv"));
                // The file name begins with a fixed prefix followed by the sample id and an
                // underscore.
                Assert.StartsWith("Telvomex_SAMPLE1_", Path.GetFileName(saved));

                // Details: the channel types of the settings, the device's curves and results.
                s.Do("click SelectedDeviceDesktop.ShowDetails", "wait 1");
                List<string> lines = ChannelLines(s);
                // Four channels in order, each as a channelText and resultText pair; only the
                // second is Positive, which matches the finalResult checked below.
                Assert.Equal(new[] {
                    "Main/mainPanel/line1/channelText = \"IPC\"", "Main/mainPanel/line1/resultText = \"IPC valid\"",
                    "Main/mainPanel/line2/channelText = \"COVID-19\"", "Main/mainPanel/line2/resultText = \"Positive\"",
                    "Main/mainPanel/line3/channelText = \"Flu A\"", "Main/mainPanel/line3/resultText = \"Negative\"",
                    "Main/mainPanel/line4/channelText = \"Flu B\"", "Main/mainPanel/line4/resultText = \"Negative\"" }, lines);
                string shown = s.Do("show");
                Assert.Contains("Main/mainPanel/cartridgeLabel = \"SAMPLE1\"", shown);
                Assert.Contains("Main/mainPanel/finalResult = \"Positive\"", shown);
                // t4 shows the 30 set by RunTestToEnd.
                Assert.Contains("Main/mainPanel/tcontrol/t4 = \"30\"", shown);
                // "false" means the no-points notice is hidden, so the run produced points to
                // draw.
                Assert.Equal("false", s.Do("active Main/mainPanel/noPointsLabel"));

                // Raw data has no threshold line; toggling back brings it again.
                Assert.Equal("true", s.Do("active Main/mainPanel/treshholdGraph"));
                // ClickedRawData is a toggle: the first press hides the threshold graph, the
                // second must bring it back.
                s.Do("click DetailsDesktop.ClickedRawData");
                Assert.Equal("false", s.Do("active Main/mainPanel/treshholdGraph"));
                s.Do("click DetailsDesktop.ClickedRawData");
                Assert.Equal("true", s.Do("active Main/mainPanel/treshholdGraph"));

                // The saved file, imported back, shows the same channel results.
                s.Do("click DetailsDesktop.ClickedBack", "wait 1", "file " + saved, "click MainMenuDesktop.ImportClicked", "wait 1");
                Assert.Equal("true", s.Do("active Main/mainPanel"));
                // Compared with the lines read before export, so the CSV must carry every channel
                // name and result through the round trip.
                Assert.Equal(lines, ChannelLines(s));
                Assert.Contains("Main/mainPanel/cartridgeLabel = \"SAMPLE1\"", s.Do("show SAMPLE1"));
                // The charts button hides and shows the details' curves.
                s.Do("click SelectedDeviceDesktop.ClickedShowCharts");
                Assert.Equal("false", s.Do("print DetailsDesktop.chartsContainer.activeSelf"));
                s.Do("click SelectedDeviceDesktop.ClickedShowCharts");
                Assert.Equal("true", s.Do("print DetailsDesktop.chartsContainer.activeSelf"));

                // A two-channel file from a folder named lpd, its extension in capitals: it opens, no stale third curve.
                string two = Path.Combine(s.DataDir, "lpd", "two.CSV");
                // The lpd folder is created first because WriteAllText does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(two));
                // Header rows are key,value pairs; Channels and States hold one entry per channel,
                // ThresholdTimes an empty field per channel, and the table has X, then a Y and a
                // RawY column per channel, with three points here.
                File.WriteAllText(two, "Id,1002230005\nBarcode,CUBE\nUser,Admin\nDateTimeStart,2024-03-05T10:00:00Z\nTime,30\nThreshold,1000\n" +
                    "Status,Completed\nChannels,IPC,covid\nStates,Positive,Negative\nThresholdTimes,,\nX,Y1,Y2,RawY1,RawY2\n0,0,0,900,960\n1,4,1,904,961\n2,8,1,908,962\n");
                s.Do("click DetailsDesktop.ClickedBack", "wait 1", "file " + two, "click MainMenuDesktop.ImportClicked", "wait 1");
                Assert.Contains("Main/mainPanel/cartridgeLabel = \"CUBE\"", s.Do("show CUBE"));
                // After the four-channel sample, the blue graph's renderer must hold exactly one
                // position once this file is imported.
                Assert.Equal("1", s.Do("print mainPanel/blueGraph:LineRenderer.positionCount"));

                // A text file that is no result file shows the load error.
                string bad = Path.Combine(s.DataDir, "notes.csv");
                // The file has neither header rows nor a point table, so the import must fail.
                File.WriteAllText(bad, "shopping list\nmilk, bread\n");
                s.Do("click DetailsDesktop.ClickedBack", "wait 1", "file " + bad, "click MainMenuDesktop.ImportClicked", "wait 1");
                Assert.Contains("Cannot load the file", s.Do("show Cannot"));
            }
        }

        [Fact]
        public void BluetoothReportMailedToInboxThenToDoctorAndPatient()
        {
            using (Session s = new Session("bluetooth", atLoader: true))
            {
                // Location is read once when Bluetooth starts.
                s.Do("location on 55.75 37.62", "wait 11");
                RunTestToEnd(s, "BTSAMPLE", true);
                // Attachment names in the mails are file names inside this cache folder.
                string cache = s.Do("print Application.temporaryCachePath");

                // Corporate off: the graphs image to the results inbox, the coordinates in the body.
                ReceivedMail inbox = WaitForMail(s, 1)[0];
                Assert.Equal(new[] { "results@mailer.example" }, inbox.To);
                string graphs = Assert.Single(inbox.Attachments);
                Assert.StartsWith("graphs_", graphs);
                AssertPng(cache, graphs);
                Assert.Contains("Location: 55.75 37.62", inbox.Body);
                Assert.Contains("to results@mailer.example", s.Do("mail"));
                // The archived test keeps the start date its card shows.
                Assert.Matches(@"^\d{4}\.\d+\.\d+$", s.Do("print MainDataStorage.progress.completedTests[0].startDate").Trim('"'));

                // Corporate on with its fields filled: both pages to doctor and patient.
                s.Do("click CoreDesktop.ShowOptions", "toggle OptionsDesktop.corporateMark true", "click OptionsDesktop.ClickedCorporateToggle",
                    "type CorporateSetupScreen.fullName Ann Lee", "type CorporateSetupScreen.gender F", "type CorporateSetupScreen.passport P123",
                    "type CorporateSetupScreen.date_of_birth 1990/01/02", "type CorporateSetupScreen.clinic_name North Clinic",
                    "type CorporateSetupScreen.clinic_address 1 Main St", "type CorporateSetupScreen.doctors_name Dr Roe",
                    "type CorporateSetupScreen.doctors_email doc@clinic.example", "type CorporateSetupScreen.email ann@patient.example",
                    "click CorporateSetupScreen.SaveAll", "click OptionsDesktop.HideCorporateScreen", "click OptionsDesktop.ClickedCloseSaveData",
                    "click CoreDesktop.HideAllButMenuAndWorkingScreens", "wait 2", "click SelectedDeviceDesktop.ShowDetails", "wait 1",
                    "click DetailsDesktop.ClickedPDF");
                // The report's labels under Main/root show the typed corporate fields.
                string report = s.Do("show");
                Assert.Contains("Main/root/corp_name = \"Ann Lee\"", report);
                Assert.Contains("Main/root/corp_clinic = \"North Clinic\"", report);
                Assert.Contains("Main/root/corp_doctor_name = \"Dr Roe\"", report);

                // The count of two includes the earlier inbox mail, so the corporate mail is at
                // index 1.
                ReceivedMail corporate = WaitForMail(s, 2)[1];
                // Doctor's address first, then the patient's.
                Assert.Equal(new[] { "doc@clinic.example", "ann@patient.example" }, corporate.To);
                Assert.Equal(2, corporate.Attachments.Count);
                // Graphs image first, blank page second, and each must be a PNG file.
                Assert.StartsWith("graphs_", corporate.Attachments[0]);
                Assert.StartsWith("blank_", corporate.Attachments[1]);
                foreach (string image in corporate.Attachments)
                {
                    AssertPng(cache, image);
                }
                // The corporate body has no location line even though location was on for this
                // session.
                Assert.DoesNotContain("Location", corporate.Body);
            }
        }

        [Fact]
        public void BluetoothMailWithoutLocationHasNoCoordinates()
        {
            using (Session s = new Session("bluetooth", atLoader: true))
            {
                // Location is switched off before startup, so there are no coordinates to read.
                s.Do("location off");
                string file = Path.Combine(s.DataDir, "Telvomex_OLD.csv");
                // A completed four-channel result file with two points, imported by its path
                // below.
                File.WriteAllText(file, "Id,305230001\nBarcode,OLD\nUser,Admin\nDateTimeStart,2024-03-05T10:00:00Z\nTime,30\n" +
                    "Threshold,1000\nStatus,Completed\nChannels,IPC,covid,fluA,fluB\nStates,Positive,Negative,Negative,Negative\n" +
                    "ThresholdTimes,,,,\nX,Y1,Y2,Y3,Y4,RawY1,RawY2,RawY3,RawY4\n0,0,0,0,0,900,960,1020,1080\n1,4,1,0,2,904,961,1020,1082\n");
                // No test is run: the file is imported and its PDF report requested, so the mail
                // comes from imported data.
                s.Do("wait 11", "file " + file, "click MainMenuDesktop.ImportClicked", "wait 1", "click DetailsDesktop.ClickedPDF");
                ReceivedMail mail = WaitForMail(s, 1)[0];
                // The mail goes to the inbox alone, as after a run, and its body has no location
                // line.
                Assert.Equal(new[] { "results@mailer.example" }, mail.To);
                Assert.DoesNotContain("Location", mail.Body);
            }
        }
    }
}

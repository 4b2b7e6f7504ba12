/*
 * Tests the options screen by driving a Session with text commands that click, type, wait and
 * toggle, then reading results back through "show", "print" and "active" output and the saved
 * settings.json. Each test opens its own session through OpenOptions and disposes it with using.
 * The restart test opens two sessions on one temporary data directory, so the second session sees
 * only what the first one saved. Together the tests cover the language, threshold and folder
 * surviving a restart, ampTime limits, doctor email checks, corporate setup, the long debug press
 * and the language list.
 */
using System;
using System.IO;
using Xunit;

namespace Telvomex.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Prefix of the algorithm switcher's label line in "show" output; adding a quoted label to
        /// it shows which language the options screen is using.
        /// </summary>
        const string Alg = "mainTab/algSwitcher/txt = ";

        /// <summary>
        /// Waits half a second before opening options; a null dir is handed to Session unchanged.
        /// The caller owns the returned session and disposes it.
        /// </summary>
        static Session OpenOptions(string mode = "desktop", string dir = null)
        {
            Session s = new Session(mode, dir);
            s.Do("wait 0.5", "click CoreDesktop.ShowOptions");
            return s;
        }

        [Fact]
        public void LanguageThresholdAndFolderChangedInOptionsSurviveARestart()
        {
            // A fresh GUID-named directory keeps runs apart, and both sessions below share it. It
            // is created by the test run and removed in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "telvomex-test-" + Guid.NewGuid().ToString("N"));
            // The picked folder lies inside dir, so the recursive delete removes it as well.
            string results = Path.Combine(dir, "picked");
            try
            {
                using (Session s = OpenOptions("desktop", dir))
                {
                    Assert.Contains(Alg + "\"Device algorithm\"", s.Do("show"));
                    s.Do("click OptionsDesktop.ClickedLang ger");
                    Assert.Contains(Alg + "\"Gerätealgorithmus\"", s.Do("show"));
                    // Channel 3 starts as "Influenza A". The click below changes it, and after the
                    // restart the test expects type3 to read "fluB".
                    Assert.Contains("mainTab/channel3/txt = \"Influenza A\"", s.Do("show"));

                    // Closing with ClickedCloseSaveData is what stores the threshold and the
                    // channel change, so the second session can read them.
                    s.Do("click mainTab/channel3:ChannelPlashkaController.Clicked", "type OptionsDesktop.treshhold 1500",
                        "click OptionsDesktop.ClickedCloseSaveData");

                    s.Do("click OptionsDesktop.ShowSetFolder", "file " + results, "click SetFolderDesktop.ClickedSelectFolder");
                    // Show output escapes backslashes as a string literal would, so a path like
                    // C:\t is matched as C:\\t.
                    Assert.Contains("folderLabel = \"" + results.Replace("\\", "\\\\") + "\"", s.Do("show"));
                }
                // A second session on the same directory must load everything from disk, since the
                // first one has been disposed.
                using (Session s = OpenOptions("desktop", dir))
                {
                    Assert.Contains(Alg + "\"Gerätealgorithmus\"", s.Do("show"));
                    Assert.Equal("1500", s.Run("print OptionsDesktop.treshhold.value"));
                    Assert.Equal("fluB", s.Run("print MainDataStorage.basicParamsData.type3"));
                    Assert.Equal(results, s.Run("print MainDataStorage.basicParamsData.savePath"));
                }
            }
            finally
            {
                // Runs even when an assertion fails. The directory and the picked folder are
                // deleted recursively.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AmplificationTimeIsHeldTo30To40AndANonNumberIsRefused()
        {
            using (Session s = OpenOptions())
            {
                // 25 is below the range and is stored as 30; 55 is above it and becomes 40; 33
                // lies inside and is kept.
                s.Do("type OptionsDesktop.ampTime 25", "click OptionsDesktop.ClickedCloseSaveData");
                Assert.Equal("30", s.Run("print MainDataStorage.basicParamsData.ampTime"));
                s.Do("type OptionsDesktop.ampTime 55", "click OptionsDesktop.ClickedCloseSaveData");
                Assert.Equal("40", s.Run("print MainDataStorage.basicParamsData.ampTime"));
                s.Do("type OptionsDesktop.ampTime 33", "click OptionsDesktop.ClickedCloseSaveData");
                Assert.Equal("33", s.Run("print MainDataStorage.basicParamsData.ampTime"));

                // A non-number keeps the stored value; the other fields are still saved.
                s.Do("type OptionsDesktop.ampTime abc", "type OptionsDesktop.treshhold 1500", "click OptionsDesktop.ClickedCloseSaveData");
                Assert.Equal("33", s.Run("print MainDataStorage.basicParamsData.ampTime"));
                // The file check shows the threshold was written even though ampTime was rejected
                // in the same save.
                Assert.Contains("\"treshhold\": 1500", File.ReadAllText(Path.Combine(s.DataDir, "persistent", "settings.json")));
                Assert.Contains("\"ampTime\": 33", File.ReadAllText(Path.Combine(s.DataDir, "persistent", "settings.json")));

                // The older options screen refuses it the same way.
                s.Do("add OptionsController old", "click old:OptionsController.Init", "type old:OptionsController.ampTime abc",
                    "click old:OptionsController.ClickedCloseSaveData");
                Assert.Equal("33", s.Run("print MainDataStorage.basicParamsData.ampTime"));
            }
        }

        [Fact]
        public void DoctorEmailIsKeptOnlyWhenValid()
        {
            using (Session s = OpenOptions())
            {
                // Typing alone is not enough: the TypingDoctorEmail handler is clicked so the
                // check runs and stores the address.
                s.Do("type OptionsDesktop.doctorsMailInput dr.who@clinic.org", "click OptionsDesktop.TypingDoctorEmail");
                Assert.Equal("dr.who@clinic.org", s.Run("print MainDataStorage.basicParamsData.doctors_email"));
                Assert.Equal("true", s.Run("active galkaEmail"));

                // Rejected shapes are a trailing dot, a domain without a dot, a leading dot and a
                // dot just before @. Each clears the stored address to an empty string and hides
                // the check mark; the address is the failure message.
                foreach (string bad in new[] { "dr.who@clinic.org.", "dr.who@clinic", ".dr@clinic.org", "dr.@clinic.org" })
                {
                    s.Do("type OptionsDesktop.doctorsMailInput " + bad, "click OptionsDesktop.TypingDoctorEmail");
                    Assert.True(s.Run("print MainDataStorage.basicParamsData.doctors_email") == "\"\"", bad);
                    Assert.Equal("false", s.Run("active galkaEmail"));
                }
            }
        }

        [Fact]
        public void CorporateModeStaysOnOnlyWithACompleteValidSetup()
        {
            using (Session s = OpenOptions())
            {
                // Switching the mark on opens the setup screen, which must be filled in before
                // corporate mode can stay on.
                s.Do("toggle OptionsDesktop.corporateMark true", "click OptionsDesktop.ClickedCorporateToggle");
                Assert.Equal("true", s.Run("active corporateSetupScreen"));

                foreach (string field in new[] { "fullName", "gender", "passport", "date_of_birth", "clinic_name", "clinic_address", "doctors_name" })
                {
                    // Each value is typed as a quoted string with a leading space. Later the test
                    // expects clinic_name stored as "x clinic_name", with no leading space.
                    s.Do("type CorporateSetupScreen." + field + " \" x " + field + "\"");
                }
                // "patient@mail" has no dot after @, so the setup is incomplete. Hiding the screen
                // then turns corporate mode off and clears the mark.
                s.Do("type CorporateSetupScreen.doctors_email doc@clinic.org", "type CorporateSetupScreen.email patient@mail",
                    "click OptionsDesktop.HideCorporateScreen");
                Assert.Equal("false", s.Run("print MainDataStorage.basicParamsData.isCorporate"));
                Assert.Equal("false", s.Run("print OptionsDesktop.corporateMark.value"));

                // Only the email is retyped on reopening. The other fields from before still
                // count, so mode stays on and the values reach the current user.
                s.Do("click OptionsDesktop.ClickedCorporateSetup", "type CorporateSetupScreen.email patient@mail.com",
                    "click OptionsDesktop.HideCorporateScreen");
                Assert.Equal("true", s.Run("print MainDataStorage.basicParamsData.isCorporate"));
                Assert.Equal("true", s.Run("active corporateSetupButton"));
                Assert.Equal("x clinic_name", s.Run("print MainDataStorage.progress.currentUser.clinic_name"));
            }
        }

        [Fact]
        public void DebugModeNeedsAFiveSecondPress()
        {
            using (Session s = OpenOptions())
            {
                // The starting state is read first because debug may already be on. The test
                // checks changes against it and restores it at the end.
                bool before = s.Run("print OptionsDesktop.isDebug") == "true";
                string after = before ? "false" : "true";
                // A 4.5 s press is released early, and the extra second checks that no toggle
                // happens late.
                s.Do("click OptionsDesktop.StartLongDebugClick", "wait 4.5", "click OptionsDesktop.EndLongDebugClick", "wait 1");
                Assert.Equal(before ? "true" : "false", s.Run("print OptionsDesktop.isDebug"));

                // While held for 4.8 s nothing has changed yet. With 0.4 s more the press lasts
                // 5.2 s, and the release flips the flag and the debug output.
                s.Do("click OptionsDesktop.StartLongDebugClick", "wait 4.8");
                Assert.Equal(before ? "true" : "false", s.Run("print OptionsDesktop.isDebug"));
                s.Do("wait 0.4", "click OptionsDesktop.EndLongDebugClick");
                Assert.Equal(after, s.Run("print OptionsDesktop.isDebug"));
                Assert.Equal(after, s.Run("active debugOutput"));
                // Puts isDebug back to its starting value, so the test leaves the flag as it found
                // it.
                s.Do("set OptionsDesktop.isDebug " + before.ToString().ToLowerInvariant());
            }
        }

        [Fact]
        public void LanguageScreenListsEveryLanguageAndARowSelectsIt()
        {
            using (Session s = OpenOptions())
            {
                s.Do("click OptionsDesktop.ShowLangSelectorScreen");
                string rows = s.Do("show");
                foreach (string lang in new[] { "\"English\"", "\"Russian\"", "\"Japanese\"", "\"German\"" })
                {
                    Assert.Contains(lang, rows);
                }
                // Init is clicked after picking a row so the options labels are rebuilt in
                // Russian. The choice is also written to settings.json as param_selectedLang.
                s.Do("click langSelectTab/grid/Russian:LangSelector.ClickedSelectLang", "click OptionsDesktop.Init");
                Assert.Contains(Alg + "\"Алгоритм прибора\"", s.Do("show"));
                Assert.Contains("\"param_selectedLang\": \"Russian\"", File.ReadAllText(Path.Combine(s.DataDir, "persistent", "settings.json")));
            }
        }
    }
}

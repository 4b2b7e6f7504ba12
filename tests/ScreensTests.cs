/*
 * Tests the app's screens through Session text commands, and some tests also work directly on
 * MainDataStorage.self or on components found with EngineHost. They cover the order of archive
 * cards and details paging, connection state and its drag-to-close, battery icon bands, the sensor
 * hint timer, the algorithm switcher and guide pages, swipe routing, drag hover over drop sensors,
 * and the cleanup of bad cluster positions. They also cover the NGUI example scripts for inventory
 * and chat. Tests that need saved data write it in a first session and read it in a second one on
 * the same temporary directory, then delete that directory in finally.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Test = MainDataStorage.CompletedTests;

namespace Telvomex.Tests
{
    public class ScreensTests
    {
        /// <summary>
        /// Only builds a unique path; the directory is created through the session that is given
        /// it.
        /// </summary>
        static string NewDir()
        {
            return Path.Combine(Path.GetTempPath(), "telvomex-test-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void ArchiveListsSavedTestsNewestFirstAndDetailsStepAroundIt()
        {
            string dir = NewDir();
            try
            {
                using (Session s = new Session("desktop", dir))
                {
                    s.Do("wait 0.5");
                    // The tests are added out of time order (old, new, mid), so the archive's own
                    // sorting must put them newest first.
                    foreach ((string id, int time) in new[] { ("CART-OLD", 1600000000), ("CART-NEW", 1700000000), ("CART-MID", 1650000000) })
                    {
                        MainDataStorage.self.progress.completedTests.Add(new Test { cartridgeID = id, timeDateUnix = time, status = Test.TestStatus.completed });
                    }
                    // Writes progress to disk, so the second session sees the three tests only by
                    // loading them.
                    MainDataStorage.self.SaveGameProgress();
                }
                using (Session s = new Session("desktop", dir))
                {
                    s.Do("wait 0.5", "click MainMenuDesktop.ShowArchive");
                    string cards = s.Do("show CART-");
                    // Positions in the show output prove the order: n < m < o means NEW, then MID,
                    // then OLD. The whole output is the failure message.
                    int n = cards.IndexOf("CART-NEW"), m = cards.IndexOf("CART-MID"), o = cards.IndexOf("CART-OLD");
                    Assert.True(n >= 0 && n < m && m < o, cards);

                    // The card is expected to be named 99999999999 minus its timestamp; for
                    // 1650000000 that gives 98349999999, so a newer test gets a smaller name.
                    string card = "notFirstTab/firstGrid/" + (99999999999 - 1650000000L) + ":TestPlaskDesktop.Clicked";
                    s.Do("click " + card);
                    Assert.Equal("true", s.Run("active mainPanel"));
                    Assert.Equal("CART-MID", s.Run("print DetailsDesktop.cartridgeLabel.text"));
                    // From MID, Next goes to the older OLD, Next again wraps round to NEW, and
                    // Prev steps back to OLD.
                    s.Do("click DetailsDesktop.ClickedNext");
                    Assert.Equal("CART-OLD", s.Run("print DetailsDesktop.cartridgeLabel.text"));
                    s.Do("click DetailsDesktop.ClickedNext");
                    Assert.Equal("CART-NEW", s.Run("print DetailsDesktop.cartridgeLabel.text"));
                    s.Do("click DetailsDesktop.ClickedPrev");
                    Assert.Equal("CART-OLD", s.Run("print DetailsDesktop.cartridgeLabel.text"));
                    s.Do("click DetailsDesktop.ClickedBack");
                    Assert.Equal("false", s.Run("active mainPanel"));

                    // A card that leaves its optional marks unassigned shows the others.
                    s.Do("add MiniPlashkaController mini", "set mini:MiniPlashkaController.allUnknown null",
                        "click mini:MiniPlashkaController.SetResult 0", "click mini:MiniPlashkaController.SetResult 1");
                    // With allUnknown unassigned, setting results 0 and 1 is still expected to
                    // show the allGood mark.
                    Assert.Equal("true", s.Run("active mini/allGood"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
            [Fact]
        public void ConnectionTabFollowsTheLinkEachSecondAndADragPast70HidesIt()
        {
            using (Session s = new Session("desktop"))
            {
                // The 2.5 s wait comes before the connection tab is opened, and the test expects
                // the connected screen.
                s.Do("wait 2.5", "click CoreDesktop.ShowConnectionTab");
                Assert.Equal("true", s.Run("active screen_connected"));
                // Unplugging addresses 1 to 6 leaves no device to find on the next attempt.
                for (int addr = 1; addr <= 6; addr++)
                {
                    s.Do("device unplug " + addr);
                }
                s.Do("click DeviceConnectionDesktop.StartConnecting");
                Assert.Equal("true", s.Run("active screen_trying"));
                // After 1.6 s, more than one polling second, "trying" has ended and the no-device
                // screen shows.
                s.Do("wait 1.6");
                Assert.Equal("false", s.Run("active screen_trying"));
                Assert.Equal("true", s.Run("active screen_nodevice"));

                // A panel moved to 65 keeps the connection screen open; moving it to -75 closes
                // it.
                s.Do("click DeviceConnectionDesktop.StartDrag", "set DeviceConnectionDesktop.myPanel.localPosition 0,65,0", "wait 0.1");
                Assert.Equal("true", s.Run("active connectionScreen"));
                s.Do("set DeviceConnectionDesktop.myPanel.localPosition 0,-75,0", "wait 0.1");
                Assert.Equal("false", s.Run("active connectionScreen"));
            }
        }

        [Fact]
        public void BatteryIconAndPercentFollowTheCharge()
        {
            using (Session s = new Session("desktop"))
            {
                s.Do("wait 0.5");
                // Pairs of charge and expected icon: above 90 gives icon 0 (101 included), 71–90
                // gives 1, 51–70 gives 2, 31–50 gives 3, and 30 or below gives 4. Exactly one of
                // battery0 to battery4 is active each time.
                foreach ((int pct, int icon) in new[] { (101, 0), (91, 0), (90, 1), (71, 1), (70, 2), (51, 2), (50, 3), (31, 3), (30, 4), (0, 4) })
                {
                    s.Do("click MainMenuDesktop.SetBattery " + pct);
                    for (int i = 0; i < 5; i++)
                    {
                        Assert.True(s.Run("active battery" + i) == (i == icon ? "true" : "false"), pct + "% battery" + i);
                    }
                }
                // Clicking the battery shows the exact charge as a percent label.
                s.Do("click MainMenuDesktop.SetBattery 87", "click MainMenuDesktop.ClickedBattery");
                Assert.Contains("newBattery/percLabel = \"87%\"", s.Do("show"));
            }
        }

        [Fact]
        public void SensorHintShowsOnlyWhenConnectedAndHidesFiveSecondsAfterTheLastClick()
        {
            using (Session s = new Session("desktop"))
            {
                // Clicks at half a second leave the hint hidden. The test then waits 2 s before
                // clicking again and expects it shown.
                s.Do("wait 0.5", "add ClickedBackScript back", "click back:ClickedBackScript.ClickedSensor",
                    "click back:ClickedBackScript.ClickedBack");
                Assert.Equal("false", s.Run("active back/sensor"));

                s.Do("wait 2", "click back:ClickedBackScript.ClickedBack");
                Assert.Equal("true", s.Run("active back/sensor"));
                // The hint is still shown 3 s after the last click. At 5.1 s after it, it is
                // hidden, so each click restarts the five-second count.
                s.Do("wait 3", "click back:ClickedBackScript.ClickedBack", "wait 3");
                Assert.Equal("true", s.Run("active back/sensor"));
                s.Do("wait 2.1");
                Assert.Equal("false", s.Run("active back/sensor"));

                s.Do("add HideMe hint", "click hint:HideMe.Hide");
                Assert.Equal("false", s.Run("active hint"));
            }
        }

        [Fact]
        public void AlgorithmSwitcherAndWhatNextGuideStepAndWrap()
        {
            using (Session s = new Session("desktop"))
            {
                // The first click moves curAlgor from 0 to 1, and the second wraps it back to 0
                // with the label following.
                s.Do("wait 0.5", "click CoreDesktop.ShowOptions", "click AlgSelectorControl.Clicked");
                Assert.Equal("1", s.Run("print OptionsDesktop.curAlgor"));
                Assert.Contains("algSwitcher/txt = \"Math smoothing\"", s.Do("show"));
                s.Do("click AlgSelectorControl.Clicked");
                Assert.Equal("0", s.Run("print OptionsDesktop.curAlgor"));
                Assert.Contains("algSwitcher/txt = \"Device algorithm\"", s.Do("show"));

                // Back on page 1 stays on page 1. Next on page 3 closes the guide panel instead of
                // moving on.
                s.Do("click WhatNextDesktop.Show", "click WhatNextDesktop.ClickedBack");
                Assert.Equal("true", s.Run("active page1"));
                s.Do("click WhatNextDesktop.ClickedNext");
                Assert.Equal("false", s.Run("active page1"));
                Assert.Equal("true", s.Run("active page2"));
                s.Do("click WhatNextDesktop.ClickedBack");
                Assert.Equal("true", s.Run("active page1"));
                s.Do("click WhatNextDesktop.ClickedNext", "click WhatNextDesktop.ClickedNext");
                Assert.Equal("true", s.Run("active page3"));
                s.Do("click WhatNextDesktop.ClickedNext");
                Assert.Equal("false", s.Run("active Main/panel"));
            }
        }

        [Fact]
        public void SwipesReachTheScreenListeningAndOnlyItsDirectionActs()
        {
            using (Session s = new Session("bluetooth"))
            {
                // In bluetooth mode a left swipe keeps the archive tab open, and an up swipe
                // closes it.
                s.Do("wait 0.5", "click MainMenuDesktop.ShowArchive", "swipe left");
                Assert.Equal("true", s.Run("active notFirstTab"));
                s.Do("swipe up");
                Assert.Equal("false", s.Run("active notFirstTab"));

                s.Do("click CoreDesktop.ShowOptions", "swipe left");
                Assert.Equal("true", s.Run("active optionsScreen"));
                // While canDetect is false the first down swipe is ignored; the test expects the
                // next one to close options.
                s.Do("set SwipeDetector.canDetect false", "swipe down");
                Assert.Equal("true", s.Run("active optionsScreen"));
                s.Do("swipe down");
                Assert.Equal("false", s.Run("active optionsScreen"));


                // A listener that is destroyed (a scene reload) leaves the swipe event.
                s.Do("add GesturesController gestures2");
                // DestroyImmediate removes the listener at once, so the event can be checked in
                // the same step.
                UnityEngine.Object.DestroyImmediate(EngineHost.Find("gestures2"));
                // OnSwipe is a private static event, so it is read through reflection as a
                // delegate.
                Delegate listeners = (Delegate)typeof(SwipeDetector).GetField("OnSwipe", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                // A destroyed Unity object tests false, so !g finds any handler left on a
                // destroyed GesturesController.
                Assert.DoesNotContain(listeners.GetInvocationList(), d => d.Target is GesturesController g && !g);
            }
        }

        [Fact]
        public void DraggedColumnHoversADropSensor()
        {
            using (Session s = new Session("desktop"))
            {
                // U01 is dragged, but the sensor entered by B does not mark A as hovered. Only the
                // dragged column entering sets isRovered, and leaving clears it.
                s.Do("wait 0.5", "click CoreDesktop.ShowOptions", "click OptionsDesktop.ShowManualDistribution",
                    "click bottomGrid/U01:ClusterColumn.PressedDrag", "trigger enter topGrid/A/drop_sensor topGrid/B");
                Assert.Equal("false", s.Run("print topGrid/A:ClusterColumn.isRovered"));
                s.Do("trigger enter topGrid/A/drop_sensor bottomGrid/U01");
                Assert.Equal("true", s.Run("print topGrid/A:ClusterColumn.isRovered"));
                s.Do("trigger exit topGrid/A/drop_sensor bottomGrid/U01");
                Assert.Equal("false", s.Run("print topGrid/A:ClusterColumn.isRovered"));
                // Released outside every column: nothing moves and the drop sensors go away.
                s.Do("click bottomGrid/U01:ClusterColumn.ReleasedDrag");
                Assert.Equal("false", s.Run("active topGrid/C/drop_sensor"));
            }
        }

        [Fact]
        public void ClusterInitDropsTheMastersOfBadSavedPositions()
        {
            string dir = NewDir();
            try
            {
                using (Session s = new Session("desktop", dir))
                {
                    s.Do("wait 0.5");
                    // With autoPosition off, the saved cluster positions are used on load.
                    MainDataStorage.self.basicParamsData.autoPosition = false;
                    // M1 has u2 at position -1 and M3 has u4 at 8. Both masters are expected to be
                    // dropped with all their gadgets, including u1 at a valid 0,0, while M2's u3
                    // is kept.
                    MainDataStorage.self.progress.assignedGadgets.AddRange(new[]
                    {
                        new MainDataStorage.GadgetData { uid = "u1", master_uid = "M1", clusterPosition = 0, positionInCluster = 0 },
                        new MainDataStorage.GadgetData { uid = "u2", master_uid = "M1", clusterPosition = 0, positionInCluster = -1 },
                        new MainDataStorage.GadgetData { uid = "u3", master_uid = "M2", clusterPosition = 1, positionInCluster = 1 },
                        new MainDataStorage.GadgetData { uid = "u4", master_uid = "M3", clusterPosition = 2, positionInCluster = 8 },
                    });
                    MainDataStorage.self.SaveDataVersion();
                    MainDataStorage.self.SaveGameProgress();
                }
                using (Session s = new Session("desktop", dir))
                {
                    s.Do("wait 0.5");
                    // u3, saved at cluster 1 and position 1, is expected in slot B2; A1 is empty
                    // because u1 went with M1.
                    Assert.Equal("u3", s.Run("print B2:GadgetElement.uid"));
                    Assert.Equal("\"\"", s.Run("print A1:GadgetElement.uid"));
                    // The cleaned progress is expected to be written back, so M1 and M3 are gone
                    // from the file too.
                    string saved = File.ReadAllText(Path.Combine(dir, "persistent", MainDataStorage.PROGRESS_FILE));
                    Assert.Contains("\"u3\"", saved);
                    Assert.DoesNotContain("\"M1\"", saved);
                    Assert.DoesNotContain("\"M3\"", saved);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void NguiExamplesEquipFromTheDatabaseAndChatLabelsFollowUnderTheHudRoot()
        {
            using (Session s = new Session("desktop"))
            {
                s.Do("wait 0.5", "add InvDatabase db");
                InvDatabase db = EngineHost.Find("db").GetComponent<InvDatabase>();
                // Setting min and max level both to 3 fixes every generated item at level 3, which
                // the hero check below relies on.
                db.items.Add(new InvBaseItem { name = "Sword", slot = InvBaseItem.Slot.Weapon, minItemLevel = 3, maxItemLevel = 3 });
                db.items.Add(new InvBaseItem { name = "Buckler", slot = InvBaseItem.Slot.Shield, minItemLevel = 3, maxItemLevel = 3 });

                s.Do("add EquipItems hero", "set hero:EquipItems.itemIDs 1,7", "add EquipRandomItem chest",
                    "add HUDRoot hud", "add ChatManager chat", "add HUDText bubble", "add ChatParticipant talker",
                    "set talker:ChatParticipant.prefab @bubble", "wait 0.1", "click chest:EquipRandomItem.OnClick");

                // The hero is expected to hold the Buckler and not the Sword, at item level 3.
                string hero = s.Run("print hero:InvEquipment.equippedItems");
                Assert.Contains("\"Buckler\"", hero);
                Assert.DoesNotContain("\"Sword\"", hero);
                Assert.Contains("\"itemLevel\":3", hero);
                // Reading EquipItems after equipping is expected to give an error.
                Assert.StartsWith("error:", s.Run("print hero:EquipItems.itemIDs"));
                // The chest's click equips one of the two database items at random, so either name
                // passes.
                Assert.Matches("\"name\":\"(Sword|Buckler)\"", s.Run("print chest/equipment:InvEquipment.equippedItems"));

                // The talker's HUD text is a clone of bubble placed under hud. That clone follows
                // the talker's transform, and the chat manager lists the talker.
                Assert.Equal("hud/bubble(Clone):HUDText", s.Run("print talker:ChatParticipant.hudText"));
                Assert.Equal("talker:Transform", s.Run("print hud/bubble(Clone):UIFollowTarget.target"));
                Assert.Contains("talker:ChatParticipant", s.Run("print ChatManager.participants"));
            }
        }
    }
}

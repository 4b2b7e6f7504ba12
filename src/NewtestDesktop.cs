/*
 * Runs a step-by-step wizard that shows a name screen, optional preparation screens and a sample
 * ID screen, then creates and starts a test on the selected gadget. Init resets everything and
 * calls ClickedAddNew once to leave the name step at once, and may jump straight to the sample ID
 * step through ClickedSkip. ClickedAddNew moves one step forward per call, and ClickedBack moves
 * one step back by finding the active panel in a fixed order; both must keep curPhase and the
 * visible panel in step. In Bluetooth mode, left and right swipes call the same two methods and a
 * down swipe closes the wizard. The final step checks the gadget through CheckPermissions, then
 * StartTest records the test in MainDataStorage and hands it to CoreDesktop.
 */
using UnityEngine;

using Onegini;
using System;
using Newtonsoft.Json;


    public class NewtestDesktop : MonoBehaviour
    {
        /// <summary>
        /// Shared text field: it holds the profile name on the first step and the sample ID on the
        /// last, and is cleared after each is read.
        /// </summary>
        public UIInput newUserInput;

        public UILabel debugText;
        public UILabel header;

        /// <summary>
        /// Screen used both for the name step and for the sample ID step; only the header text
        /// tells them apart.
        /// </summary>
        public GameObject panel1;
        /// <summary>
        /// Optional preparation screens. Only panel1_2 is tested for null before panel1_2 to
        /// panel1_10 are switched together, so these are assigned all together or left all empty.
        /// </summary>
        public GameObject panel1_2;
        public GameObject panel1_3;
        public GameObject panel1_4;
        public GameObject panel1_5;
        public GameObject panel1_6;
        public GameObject panel1_7;
        public GameObject panel1_8;
        public GameObject panel1_9;
        public GameObject panel1_10;

        /// <summary>
        /// First screen shown after the name step.
        /// </summary>
        public GameObject panel2;

        public GameObject bSkip;
        public GameObject bClose;

        string newUserName = "";
    string newAssayId = "";


    /// <summary>
    /// Names the action the next forward click performs, not the panel on screen: with first_4 set,
    /// panel1_3 is visible and the next click shows panel1_4.
    /// </summary>
    public Phase curPhase;

        /// <summary>
        /// Declared order is not wizard order: the forward path is first_name, first_2 to first_10,
        /// second_uid, third_start, and when panel1_2 is unassigned first_name goes straight to
        /// second_uid.
        /// </summary>
        public enum Phase
        {
            first_name,
            second_uid,
            third_start,
            first_2,
            first_3,
            first_4,
            first_5,
            first_6,
            first_7,
            first_8,
            first_9,
            first_10
        }

        /// <summary>
        /// Steps one screen back by finding the first active panel in wizard order and showing the
        /// one before it, then moves curPhase back by one forward step to match.
        /// </summary>
        public void ClickedBack()
        {
            ShowDebug("");

            // Order is the forward order of the wizard, so index i-1 is always the previous
            // screen; panel1 is last because it is the sample ID step. Unassigned preparation
            // panels are left out, as the forward path skips them.
            GameObject[] allPanels = new GameObject[11] { panel2, panel1_2, panel1_3, panel1_4, panel1_5, panel1_6, panel1_7, panel1_8, panel1_9, panel1_10, panel1 };
            // Dropping nulls keeps neighbours adjacent: with no preparation panels the list is
            // {panel2, panel1}, so going back from panel1 lands on panel2.
            allPanels = Array.FindAll(allPanels, p => p != null);
            // Stays -1 when no panel is active; then nothing is toggled and only the skip button
            // and the final close check run.
            int curInd = -1;
            int j = -1;
            foreach (GameObject go in allPanels)
            {
                j++;
                if (go.activeInHierarchy == true)
                {
                    curInd = j;
                    break;
                }
            }

            if (curInd > 0)
            {
                allPanels[curInd].SetActive(false);
                allPanels[curInd - 1].SetActive(true);

                // Restarts the fade-in on the panel now shown, so that panel must carry a
                // TweenAlpha.
                allPanels[curInd - 1].GetComponent<TweenAlpha>().PlayForward();
                allPanels[curInd - 1].GetComponent<TweenAlpha>().ResetToBeginning();

                // Undoes one ClickedAddNew step. Example: panel1 active at index 10 with phase
                // third_start, so panel1_10 is shown and phase becomes second_uid, whose next
                // forward click returns to panel1.
                switch (curPhase)
                {
                    // first_name has no earlier step, so curPhase is left alone.
                    case Phase.first_name:
                        break;

                    case Phase.second_uid:
                        curPhase = Phase.first_10;
                        break;

                    case Phase.third_start:
                        curPhase = Phase.second_uid;
                        break;

                    case Phase.first_2:
                        curPhase = Phase.first_name;
                        break;

                    case Phase.first_3:
                        curPhase = Phase.first_2;
                        break;
                    case Phase.first_4:
                        curPhase = Phase.first_3;
                        break;

                    case Phase.first_5:
                        curPhase = Phase.first_4;
                        break;

                    case Phase.first_6:
                        curPhase = Phase.first_5;
                        break;

                    case Phase.first_7:
                        curPhase = Phase.first_6;
                        break;

                    case Phase.first_8:
                        curPhase = Phase.first_7;
                        break;

                    case Phase.first_9:
                        curPhase = Phase.first_8;
                        break;

                    case Phase.first_10:
                        curPhase = Phase.first_9;
                        break;
                }
            }
            else if (curInd == 0)
            {
                // Backing out of panel2, the first screen in the list, closes the whole wizard
                // instead of stepping back.
                GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();

                CoreDesktop.self.DisableAllGestures();
                return;
            }

            // Going back always offers Skip again, even from the sample ID step where it was
            // dimmed.
            EnableSkip();

            // Without Bluetooth and with the tutorial off, Init opens the wizard on the sample ID
            // step, so any back move that gets this far closes the screen.
            if (!(CoreDesktop.self.isBluetooth || (MainDataStorage.self.basicParamsData.isTutorialEnabled)))
                GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();
        }

        /// <summary>
        /// Debounce flag: set on each accepted ClickedAddNew and cleared 0.1 s later by
        /// ResetJustClicked through Invoke.
        /// </summary>
        private bool justClicked = false;
        private void ResetJustClicked()
        {
            justClicked = false;
        }

        private GadgetElement selectedElement = null;

        /// <summary>
        /// Seconds added to the amplification time for preparation: 15 × 60 = 900.
        /// </summary>
        public static int PREPARATION_TIME = 15 * 60;

        /// <summary>
        /// Performs the step named by curPhase and sets curPhase to the next one; every branch
        /// returns, so one call moves exactly one step. A second call within 0.1 s is ignored
        /// unless isOverride is true.
        /// </summary>
        public void ClickedAddNew(bool isOverride = false)
        {
            if ((justClicked) && (!isOverride))
                return;

            justClicked = true;
            Invoke("ResetJustClicked", 0.1f);

            if (curPhase == Phase.first_name)
            {
                // Reads and clears the shared input so it starts empty for the sample ID step.
                newUserName = newUserInput.value;
                newUserInput.value = "";

                header.text = Localization.Get("get ready to test");
                ShowDebug("");

                // Without preparation panels the next click goes straight to the sample ID step.
                if (panel1_2 != null)
                    curPhase = Phase.first_2;
                else
                    curPhase = Phase.second_uid;

                panel1.SetActive(false);
                panel2.SetActive(true);

                PlayTween();

                return;
            }

            // first_2 to first_10 each hide the previous panel and show the one their phase names;
            // first_2 starts from panel2.
            if (curPhase == Phase.first_2)
            {
                ShowDebug("");
                panel2.SetActive(false);

                panel1_2.SetActive(true);
                curPhase = Phase.first_3;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_3)
            {
                ShowDebug("");
                panel1_2.SetActive(false);
                panel1_3.SetActive(true);
                curPhase = Phase.first_4;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_4)
            {
                ShowDebug("");
                panel1_3.SetActive(false);
                panel1_4.SetActive(true);
                curPhase = Phase.first_5;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_5)
            {
                ShowDebug("");
                panel1_4.SetActive(false);
                panel1_5.SetActive(true);
                curPhase = Phase.first_6;
                PlayTween();

                return;
            }


            if (curPhase == Phase.first_6)
            {
                ShowDebug("");
                panel1_5.SetActive(false);
                panel1_6.SetActive(true);
                curPhase = Phase.first_7;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_7)
            {
                ShowDebug("");
                panel1_6.SetActive(false);
                panel1_7.SetActive(true);
                curPhase = Phase.first_8;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_8)
            {
                ShowDebug("");
                panel1_7.SetActive(false);
                panel1_8.SetActive(true);
                curPhase = Phase.first_9;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_9)
            {
                ShowDebug("");
                panel1_8.SetActive(false);
                panel1_9.SetActive(true);
                curPhase = Phase.first_10;
                PlayTween();

                return;
            }

            if (curPhase == Phase.first_10)
            {
                ShowDebug("");
                panel1_9.SetActive(false);
                panel1_10.SetActive(true);
                curPhase = Phase.second_uid;
                PlayTween();

                return;
            }


            // Leaves the last preparation screen. panel2 is hidden too, as it is the screen being
            // left when no preparation panels exist.
            if (curPhase == Phase.second_uid)
            {
                if (panel1_6 != null)
                    panel1_6.SetActive(false);
                if (panel1_10 != null)
                    panel1_10.SetActive(false);

                header.text = Localization.Get("get ready to test");
                curPhase = Phase.third_start;
                panel1.SetActive(true);
                panel2.SetActive(false);

                // Skip is dimmed because the user is already on the step it jumps to.
                DisableSkip();
                PlayTween();

                // Focuses the input so the sample ID can be typed at once.
                newUserInput.isSelected = true;

                return;
            }

            // Final step: needs a non-empty sample ID and a passing CheckPermissions; on failure
            // the typed text stays and the click can be repeated.
            if (curPhase == Phase.third_start)
            {
                DisableSkip();

                if (newUserInput.value.Length < 1)
                {
                    ShowDebug(Localization.Get("Please type sample name"));
                    return;
                }

                newAssayId = newUserInput.value;
                if (CheckPermissions())
                {
                    newUserInput.value = ""; // почистить машинку
                    StartTest(selectedElement);
                }
                return;
            }
        }

        /// <summary>
        /// Restarts the fade of the first active panel, in the same order ClickedBack uses; panels
        /// without a TweenAlpha are passed over, and nothing plays if no panel is active.
        /// </summary>
        private void PlayTween()
        {
            GameObject[] all = new GameObject[11] { panel2, panel1_2, panel1_3, panel1_4, panel1_5, panel1_6, panel1_7, panel1_8, panel1_9, panel1_10, panel1 };

            foreach (GameObject panel in all)
            {


                if ((panel != null) && (panel.activeInHierarchy == true) && (panel.GetComponent<TweenAlpha>() != null))
                {
                    panel.GetComponent<TweenAlpha>().PlayForward();
                    panel.GetComponent<TweenAlpha>().ResetToBeginning();
                    break;
                }

            }

        }

        void PrepareAndTypeName()
        {
        }

        /// <summary>
        /// Returns true only when the cartridge status is Injected or Ready and the battery is
        /// above 20 percent: 21 passes, 20 fails. Each refusal shows its own message, except a
        /// missing selection, which closes the screen.
        /// </summary>
        bool CheckPermissions()
        {
            // selectedElement is kept from Init; only when it is null is the current selection
            // fetched again.
            if (selectedElement == null)
            {
                selectedElement = GetComponent<ClusterDesktop>().GetCurrentSingleSelected();
                if (selectedElement == null)
                {
                    Debug.Log("selectedElement==null if new test!");
                    GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();
                    CoreDesktop.self.DisableAllGestures();
                    return false;
                }
            }



            if ((selectedElement.deviceStatus.assayStatus == TelvoMex.AssayStatus.Injected) ||
                (selectedElement.deviceStatus.assayStatus == TelvoMex.AssayStatus.Ready))
            {
                if (selectedElement.deviceStatus.uPercentBatteryCharge > 20)
                {
                    return true;
                }
                else
                {
                    ShowDebug(Localization.Get("ERROR: Battery power too low"));
                }
            }
            else
            {
                ShowDebug(Localization.Get("ERROR: Cartridge is not ready!"));
            }
            return false;
        }

        /// <summary>
        /// Builds a test record for the gadget, stores it as both the current test and the gadget's
        /// entry in gadgetDict, saves progress, and then starts it on the device.
        /// </summary>
        void StartTest(GadgetElement el)
        {
            Debug.Log("Creating new test!");

            MainDataStorage.CompletedTests test = new MainDataStorage.CompletedTests();
            test.status = MainDataStorage.CompletedTests.TestStatus.ready;
            // Sample IDs are cut to 16 characters: a 20-character entry keeps its first 16.
            if (newAssayId.Length > 16)
                newAssayId = newAssayId.Substring(0, 16);

            test.cartridgeID = newAssayId;
            test.deviceID = el.uid;
            test.id = el.uid;

            test.timeDateUnix = CoreDesktop.self.GetCurrentUnixTime();

            // ampTime is stored in minutes; the test's time fields are in seconds.
            test.ampTime = MainDataStorage.self.basicParamsData.ampTime * 60;

            // Example: ampTime 35 gives 2100 + 900 = 3000 s; a gadget whose dictOfType entry is 1
            // gets only 2100 s, and one with no entry gets the full sum.
            int timeToTest = MainDataStorage.self.basicParamsData.ampTime * 60 + PREPARATION_TIME;
            if ((CoreDesktop.self.dictOfType.ContainsKey(el.uid)) && (CoreDesktop.self.dictOfType[el.uid] == 1))
            {
                timeToTest = MainDataStorage.self.basicParamsData.ampTime * 60;
            }

            test.timeToTest = timeToTest;

            // Parts are not zero-padded, so single-digit months, days, hours, minutes and seconds
            // show as one digit.
            test.startDate = DateTime.Now.Year + "." + DateTime.Now.Month + "." + DateTime.Now.Day;

            test.startTime = DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second;

            MainDataStorage.self.progress.currentTest = test;

            test.knownTest = true;
            el.CurTest = test;

            // Any earlier test for this uid is replaced, so each gadget keeps only its newest
            // test.
            if (MainDataStorage.self.progress.gadgetDict.ContainsKey(el.uid))
            {
                MainDataStorage.self.progress.gadgetDict[el.uid] = test;
            }
            else
            {
                MainDataStorage.self.progress.gadgetDict.Add(el.uid, test);
            }

            MainDataStorage.self.SaveGameProgress();

            // Bluetooth gadgets are started directly with the run time in seconds; others are only
            // flagged ready and handed to SetReady.
            if (CoreDesktop.self.isBluetooth)
                GetComponent<CoreDesktop>().StartTest(el, MainDataStorage.self.basicParamsData.ampTime * 60);
            else
            {
                el.isReadyToStart = true;
                GetComponent<CoreDesktop>().SetReady(el);
            }
            GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();
            CoreDesktop.self.DisableAllGestures();
        }


        /// <summary>
        /// Bluetooth only: a left swipe moves forward, a right swipe moves back, and down or no
        /// direction closes the wizard.
        /// </summary>
        private void SwipeDetector_OnSwipe(SwipeData data)
        {
            Debug.Log("Swipe in Direction: " + data.Direction.ToString());

            if (data.Direction == SwipeDirection.Left)
            {
                SwipeDetector.canDetect = false;

                // Called without override, so swipes share the 0.1 s debounce with clicks.
                ClickedAddNew();
            }

            if (data.Direction == SwipeDirection.Right)
            {
                SwipeDetector.canDetect = false;
                ClickedBack();
            }

            if ((data.Direction == SwipeDirection.Down) || (data.Direction == SwipeDirection.None))
            {
                GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();
                CoreDesktop.self.DisableAllGestures();
            }
        }

        /// <summary>
        /// Removes the handler Init adds in Bluetooth mode.
        /// </summary>
        internal void DisableGestures()
        {
            SwipeDetector.OnSwipe -= SwipeDetector_OnSwipe;
        }

        /// <summary>
        /// Always shows the label and replays its fade, even for an empty message, which is how the
        /// other methods clear it.
        /// </summary>
        private void ShowDebug(string message)
        {
            debugText.gameObject.SetActive(true);
            debugText.text = message;
            debugText.GetComponent<TweenAlpha>().PlayForward();
            debugText.GetComponent<TweenAlpha>().ResetToBeginning();
        }

        /// <summary>
        /// Jumps from any step to the sample ID step with phase third_start, hiding every other
        /// panel.
        /// </summary>
        public void ClickedSkip()
        {
            panel1.SetActive(true);
            DisableSkip();
            if (panel1_2 != null)
            {
                panel1_2.SetActive(false);
                panel1_3.SetActive(false);
                panel1_4.SetActive(false);
                panel1_5.SetActive(false);
                panel1_6.SetActive(false);
                panel1_7.SetActive(false);
                panel1_8.SetActive(false);
                panel1_9.SetActive(false);
                panel1_10.SetActive(false);
            }

            panel2.SetActive(false);

            curPhase = Phase.third_start;
            PlayTween();

            newUserInput.isSelected = true;
        }

        /// <summary>
        /// Keeps the button visible but unclickable and faded to 0.45 alpha; EnableSkip restores
        /// alpha 1 and also reactivates the object.
        /// </summary>
        void DisableSkip()
        {
            if (bSkip != null)
            {
                bSkip.GetComponent<Collider>().enabled = false;
                bSkip.GetComponent<UISprite>().alpha = 0.45f;
            }
        }

        void EnableSkip()
        {
            if (bSkip != null)
            {
                bSkip.SetActive(true);
                bSkip.GetComponent<Collider>().enabled = true;
                bSkip.GetComponent<UISprite>().alpha = 1f;
            }
        }

        /// <summary>
        /// Resets and opens the wizard. State and panels are reset first, then ClickedAddNew(true)
        /// leaves the name step at once, and in non-Bluetooth mode a rename or a disabled tutorial
        /// jumps straight to the sample ID step.
        /// </summary>
        public void Init(bool isRename=false)
        {
            Debug.Log("Init new test panel. isRename = " + isRename);

            justClicked = false;
            // Cancelling a pending ResetJustClicked from an earlier open keeps that old timer from
            // clearing the debounce set by the call below.
            CancelInvoke("ResetJustClicked");

            curPhase = Phase.first_name;

            newUserName = "";
            newAssayId = "";
            newUserInput.value = "";

            header.text = Localization.Get("Profile name");

            panel1.SetActive(true);

            if (panel1_2 != null)
            {
                panel1_2.SetActive(false);
                panel1_3.SetActive(false);
                panel1_4.SetActive(false);
                panel1_5.SetActive(false);
                panel1_6.SetActive(false);
                panel1_7.SetActive(false);
                panel1_8.SetActive(false);
                panel1_9.SetActive(false);
                panel1_10.SetActive(false);
            }

            EnableSkip();

            panel2.SetActive(false);

            ShowDebug("");

            // Captures the gadget the test will run on; CheckPermissions fetches the selection
            // again only if this is null.
            selectedElement = GetComponent<ClusterDesktop>().GetCurrentSingleSelected();
            CoreDesktop.self.ResetErrors(selectedElement);

            ClickedAddNew(true);

            if (!CoreDesktop.self.isBluetooth)
                if ((isRename) || ((!MainDataStorage.self.basicParamsData.isTutorialEnabled)))
                    ClickedSkip();

            // Skip and Close are shown only with the tutorial on; with it off the wizard already
            // sits on the sample ID step.
            if (!CoreDesktop.self.isBluetooth)
            {
                if (MainDataStorage.self.basicParamsData.isTutorialEnabled)
                {
                    bSkip.SetActive(true);
                    bClose.SetActive(true);
                }
                else
                {
                    bSkip.SetActive(false);
                    bClose.SetActive(false);
                }
            }

            // DisableAllGestures runs before subscribing, and DisableGestures removes the handler
            // again.
            if (CoreDesktop.self.isBluetooth)
            {
                CoreDesktop.self.DisableAllGestures();
                SwipeDetector.OnSwipe += SwipeDetector_OnSwipe;
            }


        }

    }

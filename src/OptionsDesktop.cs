/*
 * Runs the options screen. Init copies stored settings from MainDataStorage.self.basicParamsData
 * into toggles, inputs and channel selectors and hides every sub-tab; ClickedCloseSaveData reads
 * them back, clamps the amplification time and saves. Toggle handlers write single settings
 * straight into basicParamsData; some save at once, while the antialiasing and tutorial toggles
 * only change the stored values. Sub-screens are opened by activating their tab object and calling
 * the matching component's Init, and the current language is marked by enlarging its flag.
 * Validator supplies the regex check used for the doctor's email, and a five-second hold toggles a
 * static debug mode.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using Onegini;
using CnControls;
using UCNotificationsResources;
using System;
using Newtonsoft.Json;


    /// <summary>
    /// Shared email check used by ValidateEmail; the regex is built once, when the class is first
    /// used.
    /// </summary>
    public static class Validator
    {
        static Regex ValidEmailRegex = CreateValidEmailRegex();

        private static Regex CreateValidEmailRegex()
        {
            string validEmailPattern = @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|"
                + @"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)"
                + @"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";

            return new Regex(validEmailPattern, RegexOptions.IgnoreCase);
        }

        internal static bool EmailIsValid(string emailAddress)
        {
            return ValidEmailRegex.IsMatch(emailAddress);
        }
    }


    public class OptionsDesktop : MonoBehaviour
    {
        public GameObject ru;
        public GameObject eng;
        public GameObject jp;
        public GameObject ger;

        /// <summary>
        /// Channel type selectors, loaded from type1 to type4 in Init and written back in
        /// ClickedCloseSaveData.
        /// </summary>
        public ChannelPlashkaController channel1;
        public ChannelPlashkaController channel2;
        public ChannelPlashkaController channel3;
        public ChannelPlashkaController channel4;

        /// <summary>
        /// Text inputs parsed as integers on close; ampTime is in minutes.
        /// </summary>
        public UIInput treshhold;
        public UIInput ampTime;
        public UIToggle autoDistrib;
        public UIToggle showDisclaimer;
        public GameObject btnAutoDistrib;

        [Space]
        public GameObject mainTab;
        public GameObject usersTab;
        public GameObject manualDistributionTab;
        public GameObject langSelectTab;
        public GameObject setFolderTab;
        public GameObject usersButton;

        /// <summary>
        /// Static, so the chosen smoothing algorithm outlives this component; Init shows it on
        /// algSwitcher and ClickedCloseSaveData stores it as curSmoothAlg.
        /// </summary>
        public static int curAlgor = 0;
        public GameObject algSwitcher;

        /// <summary>
        /// Static, so debug mode survives reopening the screen; Init places movingElement from it,
        /// but only EnableDebug changes listOfObjectsToDebug.
        /// </summary>
        public static bool isDebug = false;
        public GameObject[] listOfObjectsToDebug;
        private bool isPressing = false;
        private Coroutine debugPress;

        public UIToggle antiAliasing;
        public UIToggle isTutorial;

        public Transform movingElement;
        public Vector3 defaultPosition;
        public Vector3 debugPosition;

        /// <summary>
        /// Doctor email row: shown when an address is stored or the toggle is on; galkaEmail
        /// appears only while the typed address is valid.
        /// </summary>
        public GameObject doctorsMail;
        public UIToggle doctorsMailMark;
        public UIInput doctorsMailInput;
        public UIScrollView myScroll;
        public GameObject galkaEmail;


        /// <summary>
        /// Opens the options screen: hides every sub-tab, marks the current language and copies
        /// stored settings into the controls. The Bluetooth and non-Bluetooth paths differ in which
        /// controls they touch.
        /// </summary>
        public void Init()
        {
            if (movingElement != null)
            {
                if (isDebug)
                    movingElement.localPosition = debugPosition;
                else
                    movingElement.localPosition = defaultPosition;
            }

            mainTab.SetActive(true);

            // Flags return to scale 1 before the active one is enlarged, so after a language
            // switch only one flag stays enlarged.
            ResetLang();

            if (CoreDesktop.self.isBluetooth)
                    GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();

            GetComponent<SelectedDeviceDesktop>().HideGraphs();

            GetComponent<OptionsUsers>().panelAddModify.SetActive(false);
            GetComponent<OptionsUsers>().panelDelete.SetActive(false);
            usersTab.SetActive(false);

            manualDistributionTab.SetActive(false);

            if (langSelectTab != null)
                langSelectTab.SetActive(false);

            if (corporateSetupScreen!=null)
                corporateSetupScreen.SetActive(false);

            setFolderTab.SetActive(false);
            // These names must match what ClickedLang writes, including "Japan" and "Deutch".
            if (Localization.language == "Russian")
            {
                ru.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
            }
            if (Localization.language == "English")
            {
                eng.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
            }
            if ((Localization.language == "Japan") && (jp != null))
            {
                jp.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
            }
            if ((Localization.language == "Deutch") && (ger != null))
            {
                ger.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
            }

            if (!CoreDesktop.self.isBluetooth)
            {
                antiAliasing.value = MainDataStorage.self.basicParamsData.antiAliasing;
                isTutorial.value = MainDataStorage.self.basicParamsData.isTutorialEnabled;
            }

            channel1.SetCurrent(MainDataStorage.self.basicParamsData.type1);
            channel2.SetCurrent(MainDataStorage.self.basicParamsData.type2);
            channel3.SetCurrent(MainDataStorage.self.basicParamsData.type3);
            channel4.SetCurrent(MainDataStorage.self.basicParamsData.type4);

            treshhold.Start();
            ampTime.Start();

            treshhold.value = MainDataStorage.self.basicParamsData.treshhold.ToString();

            ampTime.value = MainDataStorage.self.basicParamsData.ampTime.ToString();

            if (showDisclaimer != null)
                showDisclaimer.value = MainDataStorage.self.basicParamsData.showIntro;

            autoDistrib.value = MainDataStorage.self.basicParamsData.autoPosition;
            
            // Runs after autoDistrib is set from storage, so it writes the same value back and
            // also clears ClusterDesktop's current gadgets each time the screen opens.
            UpdateToggleButtons();

            // The users button follows isAdmin only when a user is logged in; otherwise it keeps
            // its last state.
            if (MainDataStorage.self.progress.currentUser != null)
                usersButton.SetActive(MainDataStorage.self.progress.currentUser.isAdmin);

            if (algSwitcher != null)
                algSwitcher.GetComponent<AlgSelectorControl>().Set(curAlgor);

            if (CoreDesktop.self.isBluetooth)
            {
                corporateSetupScreen.SetActive(false);
                myScroll.ResetPosition();
                doctorsMailInput.value = MainDataStorage.self.basicParamsData.doctors_email;
                // A stored address counts as enabled: the row, the toggle and galkaEmail all
                // follow whether doctors_email is non-empty.
                if (MainDataStorage.self.basicParamsData.doctors_email != "")
                {
                    doctorsMail.SetActive(true);
                    doctorsMailMark.value = true;
                    galkaEmail.SetActive(true);
                }
                else
                {
                    doctorsMail.SetActive(false);
                    doctorsMailMark.value = false;
                    galkaEmail.SetActive(false);
                }

                corporateMark.value = MainDataStorage.self.basicParamsData.isCorporate;
                corporateSetupButton.SetActive(MainDataStorage.self.basicParamsData.isCorporate);
                CoreDesktop.self.DisableAllGestures();
                // Unsubscribed in ClickedCloseSaveData; DisableAllGestures above has already
                // removed the one an earlier Init added.
                SwipeDetector.OnSwipe += SwipeDetector_OnSwipe;
            }
        }

        /// <summary>
        /// A down or no-direction swipe saves, which also unsubscribes this handler, and then
        /// returns to the connection tab.
        /// </summary>
        private void SwipeDetector_OnSwipe(SwipeData data)
        {
            Debug.Log("Swipe in Direction: " + data.Direction.ToString());

            if ((data.Direction == SwipeDirection.None) || (data.Direction == SwipeDirection.Down))
            {
                ClickedCloseSaveData();
                CoreDesktop.self.BackFromConnectionTab();
            }
        }


        /// <summary>
        /// Runs as the address is typed: a valid address is stored, anything else clears the stored
        /// one, and the data is saved on each call.
        /// </summary>
        public void TypingDoctorEmail()
        {
            if (ValidateEmail(doctorsMailInput.value))
            {
                MainDataStorage.self.basicParamsData.doctors_email = doctorsMailInput.value;
                galkaEmail.SetActive(true);
            }
            else
            {
                MainDataStorage.self.basicParamsData.doctors_email = "";
                galkaEmail.SetActive(false);
            }

            MainDataStorage.self.SaveDataVersion();

        }

        /// <summary>
        /// Rejects a trailing dot even after surrounding spaces are trimmed, then defers to
        /// Validator; any exception during matching counts as invalid.
        /// </summary>
        private bool ValidateEmail(string email)
        {
            if (email.Trim().EndsWith("."))
            {
                return false;
            }
            try
            {
                return Validator.EmailIsValid(email);
            }
            catch
            {
                return false;
            }
        }


        public GameObject corporateSetupButton;
        public UIToggle corporateMark;

        /// <summary>
        /// Turning corporate mode on with an incomplete setup opens the setup screen straight away;
        /// turning it off only hides the setup button.
        /// </summary>
        public void ClickedCorporateToggle()
        {
            MainDataStorage.self.basicParamsData.isCorporate = corporateMark.value;
            corporateSetupButton.SetActive(MainDataStorage.self.basicParamsData.isCorporate);
            MainDataStorage.self.SaveDataVersion();
            GetComponent<CorporateSetupScreen>().Init();

            if ((MainDataStorage.self.basicParamsData.isCorporate) && (!GetComponent<CorporateSetupScreen>().IsValid()))
                ClickedCorporateSetup();
        }


        /// <summary>
        /// The row follows the toggle. Switching off clears the stored address; switching on stores
        /// the current input only if it is valid.
        /// </summary>
        public void ClickedDoctorToggle()
        {
            doctorsMail.SetActive(doctorsMailMark.value);

            if (doctorsMailMark.value)
            {
                if (ValidateEmail(doctorsMailInput.value))
                    MainDataStorage.self.basicParamsData.doctors_email = doctorsMailInput.value;
                else
                    MainDataStorage.self.basicParamsData.doctors_email = "";
            }
            else
                MainDataStorage.self.basicParamsData.doctors_email = "";

            MainDataStorage.self.SaveDataVersion();
        }

        public void ClickedCorporateSetup()
        {
            corporateSetupScreen.SetActive(true);
            GetComponent<CorporateSetupScreen>().Init();
        }

        public void ShowLangSelectorScreen()
        {
            langSelectTab.SetActive(true);
            GetComponent<SetLanguageDesktop>().Init();
        }
        public void HideLangSelectorScreen()
        {
            langSelectTab.SetActive(false);
        }


        public GameObject corporateSetupScreen;
        /// <summary>
        /// Closing the setup saves it and then sets isCorporate from its validity, so an invalid
        /// setup switches corporate mode off, and the toggle and button follow.
        /// </summary>
        public void HideCorporateScreen()
        {
            GetComponent<CorporateSetupScreen>().SaveAll();
            MainDataStorage.self.basicParamsData.isCorporate = GetComponent<CorporateSetupScreen>().IsValid();
            corporateSetupScreen.SetActive(false);
            corporateMark.value = MainDataStorage.self.basicParamsData.isCorporate;
            corporateSetupButton.SetActive(MainDataStorage.self.basicParamsData.isCorporate);
            GetComponent<CorporateSetupScreen>().Init();
        }

        public void HideManualDistribution()
        {
            manualDistributionTab.SetActive(false);
        }

        public void ShowManualDistribution()
        {
            Debug.Log("Show manual distrib clicked");
            manualDistributionTab.SetActive(true);
            GetComponent<OptionsManualDistrib>().Init();
        }

        public void HideSetFolder()
        {
            setFolderTab.SetActive(false);
        }

        public void ShowSetFolder()
        {
            Debug.Log("Show set folder clicked");
            setFolderTab.SetActive(true);
            GetComponent<SetFolderDesktop>().Init();
        }

        public void HideUsers()
        {
            usersTab.SetActive(false);
        }

        public void ShowUsers()
        {
            Debug.Log("Show users clicked");
            usersTab.SetActive(true);
            GetComponent<OptionsUsers>().Init();
        }


        public void ClickedManualDictribution()
        {
            Debug.Log("Clicked Manual Distribution");
            ShowManualDistribution();
        }

        /// <summary>
        /// Called by the auto-distribution toggle; saves both settings and progress, as
        /// UpdateToggleButtons changes autoPosition and clears gadgets.
        /// </summary>
        public void ClickedToggleButton()
        {
            Debug.Log("ClickedToggleButton");

            UpdateToggleButtons();

            MainDataStorage.self.SaveDataVersion();
            MainDataStorage.self.SaveGameProgress();

        }

        /// <summary>
        /// Applies at once through QualitySettings, with 0 meaning off; the value is only changed
        /// in memory here and is saved when ClickedCloseSaveData runs.
        /// </summary>
        public void ClickedToggleAntialiasing()
        {
            if (!CoreDesktop.self.isBluetooth)
            {
                MainDataStorage.self.basicParamsData.antiAliasing = antiAliasing.value;

                if (MainDataStorage.self.basicParamsData.antiAliasing)
                    QualitySettings.antiAliasing = MainDataStorage.self.ANTIALIASING;
                else
                    QualitySettings.antiAliasing = 0;
            }
        }

        /// <summary>
        /// Only stores the flag; NewtestDesktop.Init reads it on its next run to decide whether to
        /// jump to the sample ID step.
        /// </summary>
        public void ClickedToggleTutorial()
        {
            if (!CoreDesktop.self.isBluetooth)
                MainDataStorage.self.basicParamsData.isTutorialEnabled = isTutorial.value;
        }


        public void ClickedToggleDisButton()
        {
            if (showDisclaimer != null)
                MainDataStorage.self.basicParamsData.showIntro = showDisclaimer.value;

            MainDataStorage.self.SaveDataVersion();
        }

        /// <summary>
        /// Holding for 5 s (50 × 0.1 s) toggles debug mode; letting go earlier cancels it.
        /// isPressing stops overlapping coroutines.
        /// </summary>
        public void StartLongDebugClick()
        {
            if (!isPressing)
            {
                isPressing = true;
                debugPress = StartCoroutine(InitEnablingDebug());
            }
        }

        /// <summary>
        /// Checks the press every 0.1 s for up to 50 ticks. isPressing stays true after the toggle,
        /// so a new hold can start only after EndLongDebugClick.
        /// </summary>
        IEnumerator InitEnablingDebug()
        {
            int counter = 0;
            while (counter < 50)
            {
                if (!isPressing)
                    break;
                counter++;
                yield return new WaitForSeconds(0.1f);
            }

            if (isPressing)
                EnableDebug();

            yield break;
        }

        /// <summary>
        /// Toggles rather than sets, so a second long hold turns debug mode off and hides the
        /// objects again.
        /// </summary>
        private void EnableDebug()
        {
            isDebug = !isDebug;

            foreach (GameObject go in listOfObjectsToDebug)
            {
                go.SetActive(isDebug);
            }

            if (movingElement != null)
            {
                if (isDebug)
                    movingElement.localPosition = debugPosition;
                else
                    movingElement.localPosition = defaultPosition;
            }

        }

        public void EndLongDebugClick()
        {
            isPressing = false;
            // A quick press again must not resume the count of this one.
            if (debugPress != null)
                StopCoroutine(debugPress);
        }

        /// <summary>
        /// Stores the auto-distribution toggle, clears the current gadget layout, and disables the
        /// manual distribution button while auto mode is on.
        /// </summary>
        public void UpdateToggleButtons()
        {
            MainDataStorage.self.basicParamsData.autoPosition = autoDistrib.value;

            ClusterDesktop.self.ClearCurrentGadgets();

            if (MainDataStorage.self.basicParamsData.autoPosition)
                btnAutoDistrib.GetComponent<UIButton>().isEnabled = false;
            else
                btnAutoDistrib.GetComponent<UIButton>().isEnabled = true;
        }



        /// <summary>
        /// Init is re-run so the flag scaling shows the new language. Codes other than rus, eng, jp
        /// and ger change nothing but still save and re-run ClusterDesktop.Init.
        /// </summary>
        public void ClickedLang(string lang)
        {
            switch (lang)
            {
                case "rus":
                    Localization.language = "Russian";
                    Init();
                    break;
                case "eng":
                    Localization.language = "English";
                    Init();
                    break;

                case "jp":
                    Localization.language = "Japan";
                    Init();
                    break;

                case "ger":
                    Localization.language = "Deutch";
                    Init();
                    break;
            }
            MainDataStorage.self.SaveDataVersion();
            GetComponent<ClusterDesktop>().Init();
        }

        /// <summary>
        /// Copies every control back into basicParamsData and saves both stores; in Bluetooth mode
        /// it also removes the swipe handler Init added.
        /// </summary>
        public void ClickedCloseSaveData()
        {
            MainDataStorage.self.basicParamsData.param_selectedLang = Localization.language;

            MainDataStorage.self.basicParamsData.type1 = channel1.GetCurrent();
            MainDataStorage.self.basicParamsData.type2 = channel2.GetCurrent();
            MainDataStorage.self.basicParamsData.type3 = channel3.GetCurrent();
            MainDataStorage.self.basicParamsData.type4 = channel4.GetCurrent();

            if (!CoreDesktop.self.isBluetooth)
                GetComponent<MultiChartsDesktop>().Init();

            // Empty or non-numeric input is refused: the stored value stays.
            int value;
            if (int.TryParse(treshhold.value, out value))
                MainDataStorage.self.basicParamsData.treshhold = value;
            if (int.TryParse(ampTime.value, out value))
                MainDataStorage.self.basicParamsData.ampTime = value;

            // Amplification time is kept within 30..40 minutes: 25 becomes 30, 45 becomes 40, and
            // a refused input still passes through this clamp.
            if (MainDataStorage.self.basicParamsData.ampTime < 30)
                MainDataStorage.self.basicParamsData.ampTime = 30;

            if (MainDataStorage.self.basicParamsData.ampTime > 40)
                MainDataStorage.self.basicParamsData.ampTime = 40;

            MainDataStorage.self.basicParamsData.curSmoothAlg = curAlgor;

            MainDataStorage.self.SaveDataVersion();
            MainDataStorage.self.SaveGameProgress();

            if (CoreDesktop.self.isBluetooth)
            {
                DisableGestures();
            }
        }

        /// <summary>
        /// Removes the handler added in Init; ClickedCloseSaveData calls it in Bluetooth mode.
        /// </summary>
        internal void DisableGestures()
        {
            SwipeDetector.OnSwipe -= SwipeDetector_OnSwipe;
        }

        /// <summary>
        /// Only ru and eng are required; jp and ger may be unassigned.
        /// </summary>
        void ResetLang()
        {
            ru.transform.localScale = new Vector3(1f, 1f, 1f);
            eng.transform.localScale = new Vector3(1f, 1f, 1f);

            if (jp != null)
                jp.transform.localScale = new Vector3(1f, 1f, 1f);

            if (ger != null)
                ger.transform.localScale = new Vector3(1f, 1f, 1f);
        }




    }

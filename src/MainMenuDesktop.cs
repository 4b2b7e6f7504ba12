/*
 * Drives the main menu screen: it shows connection and battery state, switches between a main tab
 * and an archive tab that lists completed tests, and loads a saved result file into a test record
 * for the details view. Init returns to the main tab and fits the window to the camera's aspect
 * ratio. ShowArchive rebuilds the archive grid from MainDataStorage's completed tests, sorted
 * newest first, and in Bluetooth mode subscribes a swipe handler that leads back to the main tab.
 * Most steps branch on the CoreDesktop.self flags isBluetooth, isMobile and isConnected, which are
 * read again on each call. CallNext and CallPrev step a static counter on TestPlaskDesktop through
 * that same sorted list, wrapping at both ends.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using TelvoMex;

public class MainMenuDesktop : MonoBehaviour {

    bool isFirst = true;
    public GameObject connectedButton, disconnectedButton;
    public GameObject no_cartridge;
    public UI2DSprite battery, batteryBorder;
    public GameObject red_label;

    public GameObject firstTab, notFirstTab;
    public UIGrid firstGrid;
    public GameObject firstElement;
    public UIScrollView myScrollView;
    public UIScrollBar myScrollbar;

    /// <summary>
    /// True while the main tab is shown. ShowArchive clears it, and the swipe handler acts only
    /// while it is false.
    /// </summary>
    [HideInInspector]
    internal bool isBasicMenu;



    public UILabel headerHintBottom;
    public GameObject btnScan;
    public UILabel scanningLabel;
    public UILabel connecting;
    public GameObject plsTurnOn;
    public GameObject newBtnConnected, newBtnDisconnected;

    public UILabel debugOutput;
    int debugCounter;

    List<string> debugList = new List<string>();

    public GameObject newBattery;
    /// <summary>
    /// Last percentage passed to SetBattery, kept so that ClickedBattery can show the number on
    /// demand.
    /// </summary>
    byte uPercentBatteryCharge;


    bool wasInArchive;

    public GameObject infoPanel;

    public GameObject scalingWindow;

    #region Initialization

    public void Awake() {
    }

    /// <summary>
    /// Redraws the connection widgets and shows the main tab. In Bluetooth mode it returns right
    /// after setting the search hints, so the aspect-based scaling below runs only in the other
    /// modes.
    /// </summary>
    public void Init()
    {
        DisplayConnectionStatus();

        ShowMain();

        if (CoreDesktop.self.isBluetooth)
        {
            headerHintBottom.text = Localization.Get("intro 2 searching", true);
            connecting.text = Localization.Get("Connect_bt", true);
            DisplayDebugInfo("");
            return;
        }
        else if (CoreDesktop.self.isMobile) {
            headerHintBottom.text = Localization.Get("intro 2 searching", true);
            btnScan.SetActive(false);
        }
        // Camera.main is null when no camera carries the MainCamera tag, and then the window keeps
        // its current scale and position.
        if (Camera.main != null)
        {
            // 2560/1440 is about 1.778. Screens at least that wide get full scale at y 20.
            // Narrower screens are shrunk to 0.9 and moved to y 70, so 16:10 (1.6) ends at 0.9.
            if (Camera.main.aspect >= 2560f / 1440)
            {
                if (scalingWindow != null)
                {
                    scalingWindow.transform.localScale = new Vector3(1f, 1f, 1f);
                    scalingWindow.transform.localPosition = new Vector3(0, 20, 0);
                }
            }
            else
            {
                if (scalingWindow != null)
                {
                    scalingWindow.transform.localScale = new Vector3(0.9f, 0.9f, 0.9f);
                    scalingWindow.transform.localPosition = new Vector3(0, 70, 0);
                    // Overrides the 0.9 set just above for screens narrower than 1.54, so 4:3
                    // (about 1.333) ends at 0.88.
                    if (Camera.main.aspect < 1.54f)
                    {
                        scalingWindow.transform.localScale = new Vector3(0.88f, 0.88f, 0.88f);
                        scalingWindow.transform.localPosition = new Vector3(0, 70, 0);
                    }

                }
            }
        }

    }

    public GameObject NoGPS;

    #endregion

    #region Navigation

    /// <summary>
    /// Runs only while AddGesture has subscribed it. Up or down swipes leave the archive, sideways
    /// swipes are ignored, and nothing happens while the main tab is already shown.
    /// </summary>
    void SwipeDetector_OnSwipe(SwipeData data) {
        Debug.Log("Swipe in Direction: " + data.Direction.ToString());
        if (data.Direction == SwipeDirection.Up || data.Direction == SwipeDirection.Down) {
            if (!isBasicMenu) {
                ClickedBackFromArchive();
            }
        }
    }

    /// <summary>
    /// Drops the swipe subscription before Init redraws the main tab, so swipes stop acting once
    /// the archive has been left.
    /// </summary>
    public void ClickedBackFromArchive() {
        DisableGestures();
        wasInArchive = true;
        isBasicMenu = true;
        Init();
    }

    internal void DisableGestures() {
        SwipeDetector.OnSwipe -= SwipeDetector_OnSwipe;
    }

    #region Display methods

    /// <summary>
    /// Connected means isConnected together with at least one counted device, and anything else
    /// shows the disconnected set. The newer buttons and the battery are switched only in Bluetooth
    /// or mobile mode. The older connected and disconnected buttons are switched in every mode.
    /// </summary>
    internal void DisplayConnectionStatus()
    {
        if (CoreDesktop.self.isConnected && CoreDesktop.self.cntDevices > 0)
        {
            if (CoreDesktop.self.isBluetooth) {
                newBattery.SetActive(true);
                newBtnConnected.SetActive(true);
                newBtnDisconnected.SetActive(false);
            }
            else if (CoreDesktop.self.isMobile) {
                newBtnConnected.SetActive(true);
                newBtnDisconnected.SetActive(false);
            }
            connectedButton.SetActive(true);
            disconnectedButton.SetActive(false);
        }
        else
        {
            connectedButton.SetActive(false);
            if (CoreDesktop.self.isBluetooth)
            {
                newBattery.SetActive(false);

                btnScan.SetActive(true);
                scanningLabel.text = Localization.Get("Scan", true);
                headerHintBottom.text = Localization.Get("intro 2 searching", true);

                newBtnConnected.SetActive(false);
                newBtnDisconnected.SetActive(true);

            }
            else if (CoreDesktop.self.isMobile) {
                newBtnConnected.SetActive(false);
                newBtnDisconnected.SetActive(true);
            }


            disconnectedButton.SetActive(true);
        }
    }

    /// <summary>
    /// Switches to the archive tab and rebuilds its rows. If the archive tab is already active, it
    /// returns after the gesture setup and after clearing isBasicMenu, so the rows are not rebuilt.
    /// </summary>
    public void ShowArchive() {
        if (!CoreDesktop.self.isBluetooth)
        {
            GetComponent<ClusterDesktop>().DeselectAll();
        }
        // In Bluetooth mode, every gesture is dropped first and then only this menu's swipe
        // handler is added back.
        if (CoreDesktop.self.isBluetooth) {
            GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();

            CoreDesktop.self.DisableAllGestures();
            AddGesture();
        }
        
        isBasicMenu = false;
        if (notFirstTab.activeInHierarchy) return;
        firstTab.SetActive(false);
        notFirstTab.SetActive(true);
        if (!CoreDesktop.self.isBluetooth)
        {
            // Starting the tween and then rewinding it makes the fade play from its first frame
            // each time the tab appears.
            notFirstTab.GetComponent<TweenAlpha>().PlayForward();
            notFirstTab.GetComponent<TweenAlpha>().ResetToBeginning();
        }
    	
        // Removes rows left from an earlier visit before new ones are added. Taking each row out
        // of the grid before destroying it keeps the grid's own child list in step.
        if (firstGrid.GetChildList().Count > 0) {
            foreach (Transform child in firstGrid.GetChildList()) {
                firstGrid.RemoveChild(child);
                Destroy(child.gameObject);
            }
        }

        
        // Sorts the shared list in place by timestamp, newest first. CallNext and CallPrev index
        // this same order.
        MainDataStorage.self.progress.completedTests = MainDataStorage.self.progress.completedTests.OrderByDescending(x => x.timeDateUnix).ToList();
        var p = 0;
        var testCount = MainDataStorage.self.progress.completedTests.Count;
        Debug.Log("MainDataStorage.self.progress.completedTests = " + MainDataStorage.self.progress.completedTests.Count);
        for (int i = 0; i < testCount; i++) {
            p++;
            var tempTest = MainDataStorage.self.progress.completedTests[i];
            // Null entries are skipped, so the grid can end up with fewer rows than testCount.
            if (tempTest != null)
            {
                // firstElement serves as a template: each clone is switched on, given the
                // template's scale and bound to its test before Init runs.
                GameObject test = NGUITools.AddChild(firstGrid.gameObject, firstElement);
                test.SetActive(true);
                test.transform.localScale = firstElement.transform.localScale;
                test.GetComponent<TestPlaskDesktop>().myTest = tempTest;
                test.GetComponent<TestPlaskDesktop>().Init();
                // Names each row by subtracting its timestamp from a large constant, so newer
                // tests get smaller names. Timestamps 1000 and 2000 give 99999998999 and
                // 99999997999, and a grid sorted by name would list the newer test first.
                test.name = (99999999999 - tempTest.timeDateUnix).ToString();
            }
        }
        firstGrid.Reposition();
        firstGrid.enabled = true;
        // The grid is laid out once now and again after 0.05 s through ResPos, which also resets
        // the scroll view and refreshes the scrollbar. Invoke finds ResPos by its name as a
        // string.
        Invoke("ResPos", 0.05f);
        myScrollView.ResetPosition();
    }
    #endregion

    internal void AddGesture() {
        SwipeDetector.OnSwipe += SwipeDetector_OnSwipe;
    }

    /// <summary>
    /// Called by name through Invoke in ShowArchive, so renaming it breaks that delayed call.
    /// </summary>
    public void ResPos() {
        firstGrid.Reposition();
        firstGrid.enabled = true;
        myScrollView.ResetPosition();
        myScrollbar.ForceUpdate();
    }

    /// <summary>
    /// Besides switching tabs, it sets the raw-data toggle from the static DetailsDesktop.isRaw so
    /// the toggle matches the current setting.
    /// </summary>
    void ShowMain() {
    	isBasicMenu = true;
        firstTab.SetActive(true);
        notFirstTab.SetActive(false);
        if (!CoreDesktop.self.isBluetooth)
        {
            firstTab.GetComponent<TweenAlpha>().PlayForward();
            firstTab.GetComponent<TweenAlpha>().ResetToBeginning();
        }
        UnityEngine.Debug.Log("Show main panel");
        GetComponent<SelectedDeviceDesktop>().rawDataToggle.value = DetailsDesktop.isRaw;
    }

    /// <summary>
    /// Without a connection, it opens the connection tab instead of starting a new test.
    /// </summary>
    public void ClickedStartTest()
    {
        Debug.Log("::::;ClickedStartTest");
        if (CoreDesktop.self.isConnected) {
            GetComponent<CoreDesktop>().ShowNewTest();
        }
        else {
            GetComponent<CoreDesktop>().ShowConnectionTab();
        }
    }

    #endregion

    public void ClickedBattery()
    {
        newBattery.GetComponent<BatterySelector>().DisplayPercent(uPercentBatteryCharge);
    }

    /// <summary>
    /// Hides every icon and then shows one of five by charge. Above 90% shows index 0, above 70%
    /// index 1, above 50% index 2, above 30% index 3, and anything lower index 4. For example, 75
    /// gives 0.75 and index 1, and exactly 90 gives 0.9, which is not above 0.9, so also index 1.
    /// Bytes above 100 give index 0.
    /// </summary>
    internal void SetBattery(byte _uPercentBatteryCharge) {
        uPercentBatteryCharge = _uPercentBatteryCharge;

        float chargeFraction = ((float)uPercentBatteryCharge) / 100;
        newBattery.GetComponent<BatterySelector>().HideAll();
        if (chargeFraction > 0.9f) {
            newBattery.GetComponent<BatterySelector>().batteries[0].SetActive(true);
        }
        else if (chargeFraction <= 0.9f && chargeFraction > 0.7f)
        {
            newBattery.GetComponent<BatterySelector>().batteries[1].SetActive(true);
        }
        else if (chargeFraction <= 0.7f && chargeFraction > 0.5f)
        {
            newBattery.GetComponent<BatterySelector>().batteries[2].SetActive(true);
        }
        else if (chargeFraction <= 0.5f && chargeFraction > 0.3f)
        {
            newBattery.GetComponent<BatterySelector>().batteries[3].SetActive(true);
        }
        else if (chargeFraction <= 0.3f)
        {
            newBattery.GetComponent<BatterySelector>().batteries[4].SetActive(true);
        }

    }

    /// <summary>
    /// Color names other than the three cases leave the sprite's color as it was.
    /// </summary>
    void SetColorElem(UI2DSprite el, string v)
    {
        switch (v)
        {
            case "green":
                el.color = new Color(175f / 255f, 205f / 255f, 84f / 255f);
                break;
            case "yellow":
                el.color = new Color(192f / 255f, 1f, 0f / 255f);
                break;
            case "red":
                el.color = new Color(1f, 82f / 255f, 0f / 255f);
                break;
        }
    }

    internal void SetAssayStatus(bool needAssayCheck)
    {
        no_cartridge.SetActive(needAssayCheck);
    }

    /// <summary>
    /// An empty array gives an empty string, and a null array throws when Length is read.
    /// </summary>
    public string WriteResult(string[] paths) {
        if (paths.Length == 0) {
            return "";
        }
        else {
            return paths[0];
        }
    }  

    /// <summary>
    /// Opens a single-file dialog at the saved path, filtered to csv. A null result or one of at
    /// most one character counts as cancelled, and nothing is loaded.
    /// </summary>
    public void ImportClicked() {
        string generatedPath = Crosstales.FB.FileBrowser.Instance.OpenSingleFile("TelvoMex results", MainDataStorage.self.basicParamsData.savePath,
            "", new string[] { "csv" });
        if (generatedPath != null && generatedPath.Length > 1) {
            LoadResult(generatedPath);
        }
    }

    /// <summary>
    /// Hides the other screens first and opens the dialog 0.3 s later, calling ImportClicked by
    /// name through Invoke.
    /// </summary>
    public void ClickedLoadResult()
    {
        CoreDesktop.self.HideAllButMenuAndWorkingScreens();
        Invoke("ImportClicked", 0.3f);
    }

    /// <summary>
    /// Builds a CompletedTests record from a file and opens it in the details view. Any exception
    /// while reading, converting or timestamping lands in the catch, which reports through the info
    /// panel and does not open details.
    /// </summary>
    void LoadResult(string path) {
        GetComponent<ClusterDesktop>().DeselectAll();
        var myTest = new MainDataStorage.CompletedTests();

        CoreDesktop.self.samples.FilePath = path;
        Debug.Log("path = " + path);
        try {
            CoreDesktop.self.samples.Deserialize();
            // The serializer is picked by the file's extension, as Deserialize picks it. Any other
            // extension leaves sample null, and the next use of it throws into the catch.
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".lpd") {
                myTest.sample = CoreDesktop.self.samples._serializers[".lpd"].Samples[0];
            }
            else if (ext == ".csv") {
                // CSV data is copied field by field into a fresh Sample. When that sample has
                // points, it passes through the shared samples collection so it is smoothed with
                // the current algorithm, and is then taken back out.
                var smp = CoreDesktop.self.samples._serializers[".csv"].Samples[0];
                myTest.sample = new TelvoMex.Sample();
                myTest.sample.Id = smp.Id;
                myTest.sample.Barcode = smp.Barcode;
                myTest.sample.User = smp.User;
                myTest.sample.DateTimeStart = smp.DateTimeStart;
                myTest.sample.Time = smp.Time;
                myTest.sample.Threshold = smp.Threshold;
                myTest.sample.States = smp.States;
                myTest.sample.Channels = smp.Channels;
                myTest.sample.ThresholdTimes = smp.ThresholdTimes;
                myTest.sample.Status = smp.Status;
                myTest.sample.Points = smp.Points;
                if (myTest.sample.Points.Length > 0) {
                    CoreDesktop.self.samples.Clear();
                    CoreDesktop.self.samples.Add(myTest.sample);

                    CoreDesktop.self.samples.Smooth(OptionsDesktop.curAlgor);
                    Debug.Log("::Smoothing points");

                    // Smoothing works on the collection's instance, so the record takes that
                    // instance and removes it from Instances.
                    myTest.sample = CoreDesktop.self.samples.Instances[0];
                    CoreDesktop.self.samples.Instances.Remove(myTest.sample);

                    Debug.Log("curTest.sample.Threshold = " + myTest.sample.Threshold);
                    // These logs index States 0 to 3, so a sample with fewer than four states ends
                    // in the catch.
                    Debug.Log("curTest.sample.States[0] = " + myTest.sample.States[0]);
                    Debug.Log("curTest.sample.States[1] = " + myTest.sample.States[1]);
                    Debug.Log("curTest.sample.States[2] = " + myTest.sample.States[2]);
                    Debug.Log("curTest.sample.States[3] = " + myTest.sample.States[3]);
                    Debug.Log("curTest.cntPoints = " + myTest.cntPoints);
                    Debug.Log("curTest.sample.Points = " + myTest.sample.Points.Length);
                }
            }
            // The status starts as completed and is replaced for error, in-progress and cancelled
            // samples.
            myTest.cartridgeID = myTest.sample.Barcode;
            myTest.deviceID = myTest.sample.Id;
            myTest.status = MainDataStorage.CompletedTests.TestStatus.completed;
            if (myTest.sample.Status == SampleStatus.Error) {
                myTest.status = MainDataStorage.CompletedTests.TestStatus.error;
            }
            if (myTest.sample.Status == SampleStatus.Progress) {
                myTest.status = MainDataStorage.CompletedTests.TestStatus.in_progress;
            }
            if (myTest.sample.Status == SampleStatus.Cancelled) {
                myTest.status = MainDataStorage.CompletedTests.TestStatus.user_aborted;
            }

            myTest.type1 = MainDataStorage.CompletedTests.AnalizType.none;
            myTest.type2 = MainDataStorage.CompletedTests.AnalizType.none;
            myTest.type3 = MainDataStorage.CompletedTests.AnalizType.none;
            myTest.type4 = MainDataStorage.CompletedTests.AnalizType.none;
            // DateTimeStart.Value throws when no start time is set, and that case also ends in the
            // catch.
            myTest.timeDateUnix = (int)DetailsDesktop.DateTimeToUnixTimestamp(myTest.sample.DateTimeStart.Value);
            Debug.Log("myTest.timeDateUnix = " + myTest.timeDateUnix);
            CoreDesktop.self.samples.Clear();

            // Marks the details view as showing an external file before it opens.
            GetComponent<DetailsDesktop>().isExternal = true;
            GetComponent<CoreDesktop>().ShowDetails(myTest);
        }
        catch{

            Debug.Log("Cant load file!");
            ShowInfoPanel(Localization.Get("errorLoadingFile", true));
        }

    }

    /// <summary>
    /// Acts only in Bluetooth mode: it clears the connected flag, disconnects, starts a new scan
    /// and redraws the status.
    /// </summary>
    public void ClickedDisconnect() {
        if (CoreDesktop.self.isBluetooth) {

            CoreDesktop.self.isConnected = false;
            CoreDesktop.self.transBlue.ClickedDisconnect();
            CoreDesktop.self.transBlue.OnScanClick();
            DisplayConnectionStatus();
        }
    }

    internal void DisplayDebugInfo(string v) {
    }

    public void ClickedHideInfo()
    {
        infoPanel.SetActive(false);
    }

    /// <summary>
    /// The text goes to the label on element 0 of the panel's DifferentData objectsArray.
    /// </summary>
    public void ShowInfoPanel(string txt)
    {
        infoPanel.SetActive(true);
        infoPanel.GetComponent<DifferentData>().objectsArray[0].GetComponent<UILabel>().text = txt;
    }

    /// <summary>
    /// Moves the shared counter forward and wraps to 0 past the end. With 3 tests the counter goes
    /// 2, then 0. With no tests, index 0 is out of range.
    /// </summary>
    internal void CallNext()
    {
        TestPlaskDesktop.currentCounter++;
        if (TestPlaskDesktop.currentCounter >= MainDataStorage.self.progress.completedTests.Count)
        {
            TestPlaskDesktop.currentCounter = 0;
        }
        var test = MainDataStorage.self.progress.completedTests[TestPlaskDesktop.currentCounter];
        CoreDesktop.self.ShowDetails(test);
    }

    /// <summary>
    /// Moves the shared counter back and wraps below 0 to the last index. With 3 tests the counter
    /// goes 0, then 2.
    /// </summary>
    internal void CallPrev()
    {
        TestPlaskDesktop.currentCounter--;
        if (TestPlaskDesktop.currentCounter < 0)
        {
            TestPlaskDesktop.currentCounter = MainDataStorage.self.progress.completedTests.Count - 1;
        }
        var test = MainDataStorage.self.progress.completedTests[TestPlaskDesktop.currentCounter];
        CoreDesktop.self.ShowDetails(test);
    }
    enum CurPlatform { win, macos };
}

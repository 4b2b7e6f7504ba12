/*
 * Drives one device tile in the cluster view: it shows the device's status, gathers its measured
 * points, and hands a finished test over to storage or file export. Each status report goes to
 * UpdateElement. On the first report after SetElement or SetOffline, LookForSavedData attaches a
 * CompletedTests record (CurTest) to the tile. UpdateElement then calls CollectPoints whenever the
 * point count grows or a run leaves InProgress. Points arrive directly in wired mode, or as
 * Bluetooth packets through PointsReceivedBT. PreparePoints turns them into a smoothed sample, and
 * CollectedPointsManageCompletedTest stores or exports the result and sets isFinished so later
 * reports don't collect again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GadgetElement : MonoBehaviour {

    /// <summary>
    /// Device identifier; an empty string means no device is bound, which Clicked and the options
    /// window treat as an empty slot.
    /// </summary>
    public string uid = "";
    public string master_uid = "";
    /// <summary>
    /// Bus address that, together with master_uid, forms the TelvoMex.SAddress used for wired NVM
    /// reads.
    /// </summary>
    internal byte nAddress;
    /// <summary>
    /// Set once the result has been handed over; UpdateElement stops collecting until SetElement or
    /// SetOffline clears it.
    /// </summary>
    internal bool isFinished;
    /// <summary>
    /// Highest point count already collected, reset to -1 per registration so the first report with
    /// more than two points always triggers collection.
    /// </summary>
    internal int previousNumPoints;
    /// <summary>
    /// Raw readings, one row per point and one column per channel (four); PreparePoints derives the
    /// row count as Length / 4.
    /// </summary>
    internal ushort[,] points = new ushort[1, 1];
    /// <summary>
    /// Last status given to UpdateElement; LookForSavedData, CollectPoints and the save path all
    /// read it, so it must be assigned first.
    /// </summary>
    internal TelvoMex.SDeviceStatus deviceStatus;
    public int positionInCluster = -1;
    // getters / setters
    internal MainDataStorage.CompletedTests CurTest { get { return curTest; } set { curTest = value; } }

    /// <summary>
    /// Guards LookForSavedData so the test record is looked up only once per SetElement/SetOffline
    /// cycle.
    /// </summary>
    private bool isRegisteredSave;
    private MainDataStorage.CompletedTests curTest = null;
    /// <summary>
    /// Every method that touches tests, points or storage returns early or skips its work when this
    /// is set.
    /// </summary>
    internal bool isOptionsGadget = false; //is in options window (ignore all the logic)
    private TelvoMex.DeviceStatus oldStatus; //used to collect points on InProgress->Available transition

    public bool isAssigned = false;
    public int clusterPosition;
    public bool isOnline;
    public bool isSelected = false;
    public UISprite bg;
    public UISprite bg_selected;
    [Space]
    public UILabel txt;

    internal int cntPoints = 0;
    private GadgetElement self = null;
    internal TelvoMex.SNvmInfo sinfo = null;
    public GameObject workingCircle;
    public UILabel percent;
    public GameObject warningSign;
    public GameObject cartridgeSign;
    private bool _isError;

    /// <summary>
    /// Bluetooth packets buffered in arrival order until numPacketsToCollect have arrived;
    /// pointsPacketsLength holds each packet's row count at the same index.
    /// </summary>
    private List<ushort[,]> pointsPackets = new List<ushort[,]>();
    private List<int> pointsPacketsLength = new List<int>();
    private int numPacketsCollected;
    /// <summary>
    /// True only between CollectPoints starting a Bluetooth transfer and the last packet arriving
    /// or PointsCancelledBT; packets outside that window are ignored.
    /// </summary>
    private bool isTransactingPoints;
    private int numPacketsToCollect;
    internal int readSendCounter = 0;
    internal bool isReadyToStart = false;
    /// <summary>
    /// Assay state from the previous report, used to fire CartridgeInserted only on a change into
    /// Injected.
    /// </summary>
    private TelvoMex.AssayStatus prevAssayStatus;

    /// <summary>
    /// Hides all status indicators at start; cartridgeSign is optional, so it is null-checked here
    /// and everywhere else.
    /// </summary>
    public void Awake() {
        self = this;
        workingCircle.SetActive(false);
        warningSign.SetActive(false);
        if (cartridgeSign != null) {
            cartridgeSign.SetActive(false);
        }
    }

    /// <summary>
    /// In Bluetooth mode a click first hides the finger hint. Options tiles forward only when
    /// bound. Offline tiles are ignored, except in Bluetooth mode when a uid is still bound.
    /// Everything else goes to the cluster view.
    /// </summary>
    public void Clicked() {
        if (CoreDesktop.self.isBluetooth) {
            if (CoreDesktop.self.finger != null) {
                if (CoreDesktop.self.finger.activeInHierarchy) {
                    CoreDesktop.self.finger.SetActive(false);
                }
            }
        }

        if (isOptionsGadget) {
            if (uid != "") {
                OptionsManualDistrib.self.ClickedGadget(this);
            }
            return;
        }

        if (!isOnline) {
            if (CoreDesktop.self.isBluetooth) {
                if (uid == "") {
                    return;
                }
            }
            else {
                return;
            }
        }

        ClusterDesktop.self.ClickedGadget(this);
    }

    internal void DisableDrag() {
        this.gameObject.GetComponent<UIDragDropItem>().enabled = false;
    }
    internal void EnableDrag() {
        this.gameObject.GetComponent<UIDragDropItem>().enabled = true;
    }

    public void Rover() {
    }

    public void Rout() {
    }

    /// <summary>
    /// Fades the selection highlight from alpha 0 to 1. Deselect plays the same tween in reverse,
    /// so both must keep the same from/to values.
    /// </summary>
    public void Select() {
        isSelected = true;
        bg_selected.gameObject.SetActive(true);
        bg_selected.GetComponent<TweenAlpha>().from = 0;
        bg_selected.GetComponent<TweenAlpha>().to = 1;
        bg_selected.GetComponent<TweenAlpha>().PlayForward();
        bg_selected.GetComponent<TweenAlpha>().ResetToBeginning();
    }

    internal void SetUnassigned() {
        txt.text = Localization.Get("Unassigned");
        bg.color = new Color(0.41568628f, 0.43529412f, 0.5764706f);
        isAssigned = false;
    }

    public void Deselect() {
        isSelected = false;
        bg_selected.GetComponent<TweenAlpha>().from = 0;
        bg_selected.GetComponent<TweenAlpha>().to = 1;
        bg_selected.GetComponent<TweenAlpha>().PlayReverse();
        bg_selected.GetComponent<TweenAlpha>().ResetToBeginning();
    }

    internal void SetAssigned() {
        txt.text = Localization.Get("Offline");
        this.GetComponent<UISprite>().alpha = 0.5f;
        bg.color = new Color(0.41568628f, 0.43529412f, 0.5764706f);
    }

    /// <summary>
    /// Binds the tile to a device and resets per-run state. prevAssayStatus starts as Injected, so
    /// a cartridge that is already inserted at bind time does not raise CartridgeInserted.
    /// isRegisteredSave = false makes the next UpdateElement look up the test record again.
    /// </summary>
    public void SetElement(string _uid, string _master_serial, byte addr, int _positionInCluster, int _clusterPosition) {
        if (isOptionsGadget) {
            EnableDrag();
        }
        prevAssayStatus = TelvoMex.AssayStatus.Injected;
        isReadyToStart = false;
        Debug.Log("Enabling element _uid=" + _uid + " _master_serial=" + _master_serial + " addr = " + addr + " _positionInCluster = " + _positionInCluster + " _clusterPosition=" + _clusterPosition);
        uid = _uid;
        master_uid = _master_serial;

        nAddress = addr;
        positionInCluster = _positionInCluster;
        clusterPosition = _clusterPosition;
        isFinished = false;
        isRegisteredSave = false;
        isOnline = true;
        GetComponent<UISprite>().alpha = 1;
    }

    /// <summary>
    /// Options tiles only change their look. Other tiles also drop their test record and
    /// registration, so the next status report starts fresh. Unassigned tiles forget the device
    /// identity, while assigned ones keep uid, master_uid and nAddress for reconnection.
    /// </summary>
    public void SetOffline() {
        if (cartridgeSign != null) {
            cartridgeSign.SetActive(false);
        }

        if (isOptionsGadget) {
            isOnline = false;
            bg.color = new Color(0.41568628f, 0.43529412f, 0.5764706f);
            this.GetComponent<UISprite>().alpha = 0.5f;
            txt.text = Localization.Get("Offline");
            workingCircle.SetActive(false);
            warningSign.SetActive(false);
            if (isSelected) {
                Deselect();
            }
            return;
        }

        isRegisteredSave = false;
        isOnline = false;
        isFinished = false;
        bg.color = new Color(0.41568628f, 0.43529412f, 0.5764706f);
        this.GetComponent<UISprite>().alpha = 0.5f;
        txt.text = Localization.Get("Offline");
        if (!isAssigned) {
            uid = "";
            master_uid = "";
            nAddress = 0;
        }
        CurTest = null;
        workingCircle.SetActive(false);
        warningSign.SetActive(false);
        if (isSelected) {
            Deselect();
        }
    }

    /// <summary>
    /// Finalizes with whatever is already in points, and only when the last report showed at least
    /// one point.
    /// </summary>
    public void CalledEndCollectAndSavePoints() {
        if (deviceStatus.uCntPoints > 0) {
            PreparePoints();
            CollectedPointsManageCompletedTest();
        }
    }

    /// <summary>
    /// Finds or creates CurTest for uid, then starts reading the test's stored metadata. An
    /// existing record without a sample gets an empty one with CHANNELS columns and zero rows, so
    /// later code can rely on sample being present. A new record is announced through
    /// TestStartedSaveResults.
    /// </summary>
    private void LookForSavedData() {
        if (isOptionsGadget) {
            return;
        }
        if (isRegisteredSave) {
            return;
        }

        // -1 makes any positive point count in UpdateElement count as new.
        previousNumPoints = -1;
        isRegisteredSave = true;
        warningSign.SetActive(false);
        CurTest = null;

        if (MainDataStorage.self.progress.gadgetDict.ContainsKey(uid)) {
            CurTest = MainDataStorage.self.progress.gadgetDict[uid];
            if (CurTest.sample == null) {
                TelvoMex.Sample sample = new TelvoMex.Sample();
                sample.ThresholdTimes = new DateTimeOffset?[TelvoMex.Sample.CHANNELS];
                sample.DateTimeStart = DateTime.UtcNow;
                sample.Id = uid;
                sample.Points = new TelvoMex.Point[0, TelvoMex.Sample.CHANNELS];
                sample.User = MainDataStorage.self.progress.currentUser.username;
                CurTest.sample = sample;
            }
        }
        else {
            Debug.Log("::: LookForSavedData... Adding new test!");
            CurTest = new MainDataStorage.CompletedTests();
            CurTest.id = uid;
            CurTest.cartridgeID = Localization.Get("Not set");
            CurTest.cntPoints = 0;
            CoreDesktop.self.TestStartedSaveResults(this);
        }


        // Bluetooth reads are started asynchronously with a reset send counter. In wired mode the
        // cartridge info is read synchronously from the device's sample NVM.
        if (CoreDesktop.self.isBluetooth) {
            readSendCounter = 0;
            CoreDesktop.self.ReadFromDeviceBT(0, false);
        }
        else {
            sinfo = null;
            if (CoreDesktop.self.lpad.GetNvmInfo(new TelvoMex.SAddress() { sSerial = master_uid, nAddress = nAddress }, TelvoMex.NvmType.Sample, out sinfo) == TelvoMex.Error.Success) {
                if (sinfo != null) {
                    if (sinfo.ID != null) {

                        // The ID comes as a fixed-size field, so padding NUL characters are
                        // stripped before it is stored as a cartridge ID.
                        sinfo.ID = sinfo.ID.Replace("\0", string.Empty);

                        bool isOk = false;

                        // Cartridge info is only trusted for a finished run, one still in
                        // progress, or an error caused by the user interrupting it.
                        if (deviceStatus.status == TelvoMex.DeviceStatus.Finished) {
                            isOk = true;
                        }
                        else if (deviceStatus.status == TelvoMex.DeviceStatus.Error) {
                            if (deviceStatus.Flags.HasFlag(TelvoMex.Flag.UserInterrupted)) {
                                isOk = true;
                            }
                        }
                        else if (deviceStatus.status == TelvoMex.DeviceStatus.InProgress) {
                            isOk = true;
                        }

                        if (isOk) {
                            // A non-positive timestamp is treated as no stored sample, and sinfo
                            // is cleared so other code sees no info.
                            if ((int)sinfo.TimeUTC > 0) {
                                curTest.cartridgeID = sinfo.ID;
                                curTest.timeDateUnix = (int)sinfo.TimeUTC;
                            }
                            else {
                                sinfo = null;
                            }
                        }
                    }
                }
            }
            else {
                sinfo = null;
            }
        }
    }

    /// <summary>
    /// Processes one status report. Indicators are hidden first so that only the current status
    /// decides what is shown. The status is stored before LookForSavedData, which reads it.
    /// </summary>
    public void UpdateElement(TelvoMex.SDeviceStatus _deviceStatus) {
        workingCircle.SetActive(false);
        warningSign.SetActive(false);
        if (cartridgeSign != null) {
            cartridgeSign.SetActive(false);
        }
        deviceStatus = _deviceStatus;
        LookForSavedData();
        if (CurTest == null && !isOptionsGadget) {
            Debug.Log("::::  CRITICAL error! curtest = null");
        }
        if (!isOptionsGadget) {
            CurTest.deviceStatus = _deviceStatus;
        }

        isOnline = true;

        bg.color = new Color(0.41568628f, 0.43529412f, 0.5764706f);

        if (CoreDesktop.self.isBluetooth) {
            CoreDesktop.self.GetComponent<MainMenuDesktop>().SetBattery(deviceStatus.uPercentBatteryCharge);
        }
        else {
            if (!isOptionsGadget) {
                // The cartridge sign and insertion event are wired-mode only; Bluetooth reports
                // update the battery level instead.
                if (deviceStatus.assayStatus == TelvoMex.AssayStatus.NotInstalled) {
                    if (cartridgeSign != null) {
                        cartridgeSign.SetActive(true);
                    }

                }
                if (deviceStatus.assayStatus == TelvoMex.AssayStatus.Injected) {
                    // Example: NotInstalled, then Injected, then Injected fires CartridgeInserted
                    // once, on the second report.
                    if (prevAssayStatus != deviceStatus.assayStatus) {
                        Debug.Log("::: CARTRIDGE INSERTED!");
                        CoreDesktop.self.CartridgeInserted(this);
                    }
                }
                prevAssayStatus = deviceStatus.assayStatus;
            }
        }


        if (!isOptionsGadget) {
            // Collection happens either when the count rises, or once more when a run moves from
            // InProgress to Available, Ready or Finished without new points, to pick up the final
            // set. CollectPoints resets oldStatus, so that second case fires only once per run.
            if (deviceStatus.uCntPoints > 2) { // we have samples

                if (!isFinished) {

                    if (deviceStatus.uCntPoints > previousNumPoints) { // only if num of points changed
                        previousNumPoints = deviceStatus.uCntPoints;
                        CollectPoints();
                    }
                    else {
                        if (oldStatus == TelvoMex.DeviceStatus.InProgress) {

                            if (deviceStatus.status == TelvoMex.DeviceStatus.Available ||
                                deviceStatus.status == TelvoMex.DeviceStatus.Ready ||
                                deviceStatus.status == TelvoMex.DeviceStatus.Finished) {

                                CollectPoints();
                            }
                        }

                    }

                }

            }
            else { // no samples while error state
                // An error with at most two points still closes a known test, marked as an error
                // through _isError.
                if (deviceStatus.status == TelvoMex.DeviceStatus.Error) {
                    if (!isFinished) {
                        if (CurTest.knownTest) {
                            _isError = true;
                            CollectedPointsManageCompletedTest();
                        }
                    }
                }
            }
        }


        switch (deviceStatus.status) { // switch 1
            case TelvoMex.DeviceStatus.Initialization:
                break;
            case TelvoMex.DeviceStatus.Warning:
                txt.text = Localization.Get("Warning");
                bg.color = new Color(0.9098039f, 0.28235295f, 0.33333334f);
                break;
            case TelvoMex.DeviceStatus.Maintenance:

                break;
            case TelvoMex.DeviceStatus.Available:
                txt.text = Localization.Get("Available");
                bg.color = new Color(0.3529412f, 0.47058824f, 1f);
                break;
            case TelvoMex.DeviceStatus.Ready:
                bg.color = new Color(0.3529412f, 0.47058824f, 1f);

                if (CoreDesktop.self.isBluetooth) {
                    txt.text = Localization.Get("Available");
                }
                else {
                    txt.text = Localization.Get("Ready");
                    if (CurTest == null) {
                        txt.text = Localization.Get("Available");
                    }
                    else if (CurTest.cartridgeID == null) {
                        txt.text = Localization.Get("Available");
                    }
                    else if (CurTest.cartridgeID == "") {
                        txt.text = Localization.Get("Available");
                    }
                }
                break;
            case TelvoMex.DeviceStatus.InProgress:
                if (!isOptionsGadget) {
                    workingCircle.SetActive(true);
                    // The device reports progress in tenths of a percent, e.g. 457 is shown as
                    // "45.7%".
                    percent.text = ((float)deviceStatus.uPercentComplete / 10).ToString() + "%";
                }
                // Remembered so the next report can detect the end of the run.
                oldStatus = deviceStatus.status;
                if (!CoreDesktop.self.isBluetooth) {
                    CheckForWarning();
                }
                txt.text = Localization.Get("In progress");
                bg.color = new Color(0.7411765f, 0.8392157f, 0f);
                break;
            case TelvoMex.DeviceStatus.Finished:
                txt.text = Localization.Get("Completed");
                if (!CoreDesktop.self.isBluetooth) {
                    CheckForWarning();
                }
                break;
            case TelvoMex.DeviceStatus.Error:
                if (!CoreDesktop.self.isBluetooth) {
                    CheckForWarning();
                }
                // The [b] tags make the label text bold.
                txt.text = "[b]" + Localization.Get("Error") + "[/b]";
                bg.color = new Color(0.9098039f, 0.28235295f, 0.33333334f);
                break;
            case TelvoMex.DeviceStatus.FirmwareUpdate:
                break;
            default:
                txt.text = Localization.Get("short warming up");
                break;
        }


    }

    /// <summary>
    /// Shows the warning sign when any of the four channels is Positive and its configured analysis
    /// type (type1..type4 for channels 0..3) is neither CV nor IPC. For example, a Positive channel
    /// 2 whose type3 is CV raises no warning. It needs a sample with points and at least four
    /// States entries.
    /// </summary>
    private void CheckForWarning() {
        if (CurTest != null) {
            if (CurTest.sample != null) {
                if (CurTest.sample.Points != null) {
                    if (CurTest.sample.Points.Length > 0) {

                        bool isWarning = false;
                        if (CurTest.sample.States[0] == TelvoMex.SampleState.Positive) {
                            if ((MainDataStorage.self.basicParamsData.type1 != MainDataStorage.CompletedTests.AnalizType.CV) && (MainDataStorage.self.basicParamsData.type1 != MainDataStorage.CompletedTests.AnalizType.IPC)) {
                                isWarning = true;
                            }
                        }
                        if (CurTest.sample.States[1] == TelvoMex.SampleState.Positive) {
                            if ((MainDataStorage.self.basicParamsData.type2 != MainDataStorage.CompletedTests.AnalizType.CV) && (MainDataStorage.self.basicParamsData.type2 != MainDataStorage.CompletedTests.AnalizType.IPC)) {
                                isWarning = true;
                            }
                        }
                        if (CurTest.sample.States[2] == TelvoMex.SampleState.Positive) {
                            if ((MainDataStorage.self.basicParamsData.type3 != MainDataStorage.CompletedTests.AnalizType.CV) && (MainDataStorage.self.basicParamsData.type3 != MainDataStorage.CompletedTests.AnalizType.IPC)) {
                                isWarning = true;
                            }
                        }
                        if (CurTest.sample.States[3] == TelvoMex.SampleState.Positive) {
                            if ((MainDataStorage.self.basicParamsData.type4 != MainDataStorage.CompletedTests.AnalizType.CV) && (MainDataStorage.self.basicParamsData.type4 != MainDataStorage.CompletedTests.AnalizType.IPC)) {
                                isWarning = true;
                            }
                        }

                        if (isWarning) {
                            SetWarning();
                        }

                    }
                }
            }
        }
    }

    private void SetWarning() {
        warningSign.SetActive(true);
    }

    public void StartDragging() {
        if (isAssigned) {
            Debug.Log("StartDragging element");
        }
    }

    public void EndDragging() {
        if (isAssigned) {
            Debug.Log("endDragging element");
            // SetNewPosition is called by name through a 0.05 s Invoke, so renaming it breaks the
            // drop handling.
            Invoke("SetNewPosition", 0.05f);
        }
    }

    public void SetNewPosition() {
        if (isOptionsGadget) {
            OptionsManualDistrib.self.PositionChangedInCluster(this);
        }
    }

    /// <summary>
    /// Resets oldStatus first so the end-of-run check in UpdateElement cannot trigger again. In
    /// Bluetooth mode it only starts a transfer: it asks how many packets to expect and clears the
    /// buffers, and PointsReceivedBT finishes the work. In wired mode the points are fetched,
    /// prepared and, when the run is over, finalized right away.
    /// </summary>
    public void CollectPoints() {
        if (isOptionsGadget) {
            return;
        }
            oldStatus = TelvoMex.DeviceStatus.Initialization;
            if (self == null) {
                self = this;
            }
            if (CoreDesktop.self.isBluetooth) {
                // A count of zero or less starts no transfer, so later packets are rejected.
                numPacketsToCollect = CoreDesktop.self.GetPointsBT(self);
            if (numPacketsToCollect > 0) {
                Debug.Log("::Trying to get " + numPacketsToCollect + " packets");
                numPacketsCollected = 0;
                isTransactingPoints = true;
                pointsPackets = new List<ushort[,]>();
                pointsPacketsLength = new List<int>();

            }
            }
            else {
                CoreDesktop.self.GetPointsMain(self, out points, out cntPoints);
                Debug.Log("Preparing points!");
                PreparePoints();

                if (deviceStatus.status == TelvoMex.DeviceStatus.Error || deviceStatus.status == TelvoMex.DeviceStatus.Finished) {
                    CollectedPointsManageCompletedTest();
                }
                else {
                    // Available or Ready finalizes only for devices whose entry in dictOfType is
                    // 1.
                    if (deviceStatus.status == TelvoMex.DeviceStatus.Available || deviceStatus.status == TelvoMex.DeviceStatus.Ready) {
                        if (CoreDesktop.self.dictOfType.ContainsKey(uid)) {
                            if (CoreDesktop.self.dictOfType[uid] == 1) {
                                CollectedPointsManageCompletedTest();
                            }
                        }
                    }
                }


            }
    }



    /// <summary>
    /// Buffers one packet. When the expected count is reached, it joins all packets into points and
    /// finalizes for any idle, finished or errored status. Packet k is written starting at row k *
    /// 20. Example: packets of 20 and 5 rows give a 25-row array, and the second packet lands in
    /// rows 20 to 24.
    /// </summary>
    internal void PointsReceivedBT(ushort[,] _points, int _cntPoints) {
        if (isTransactingPoints) {
            pointsPackets.Add(_points);
            // Each row holds four channel values, so the row count is Length / 4.
            pointsPacketsLength.Add(_points.Length / 4);
            numPacketsCollected++;
            Debug.Log("::Got packets " + numPacketsCollected + " of " + numPacketsToCollect);
            if (numPacketsCollected == numPacketsToCollect) {
                Debug.Log("::Completed collecting points. Starting parsing data");
                isTransactingPoints = false;


                int totalPoints = 0;
                foreach (int i in pointsPacketsLength) {
                    totalPoints += i;
                }

                points = new ushort[totalPoints, 4];
                int curPos = 0;
                while (pointsPackets.Count > 0) {

                    ushort[,] pts = pointsPackets[0];
                    int length = pointsPacketsLength[0];

                    pointsPackets.RemoveAt(0);
                    pointsPacketsLength.RemoveAt(0);

                    for (int i = 0; i < length; i++) {
                        points[i + curPos * 20, 0] = pts[i, 0];
                        points[i + curPos * 20, 1] = pts[i, 1];
                        points[i + curPos * 20, 2] = pts[i, 2];
                        points[i + curPos * 20, 3] = pts[i, 3];
                    }

                    curPos++;
                }
                // PreparePoints recomputes cntPoints from the length of points.
                cntPoints = 0;
                PreparePoints();
                if (deviceStatus.status == TelvoMex.DeviceStatus.Available || deviceStatus.status == TelvoMex.DeviceStatus.Ready || deviceStatus.status == TelvoMex.DeviceStatus.Error || deviceStatus.status == TelvoMex.DeviceStatus.Finished) {
                    CollectedPointsManageCompletedTest();
                }
            }
        }
        else {
            Debug.Log("Received Points But didn't expect that");
        }
    }

    /// <summary>
    /// Turns the raw rows in points into CurTest.sample.Points and smooths them. When points is
    /// null, an existing non-empty sample is kept and a missing or empty one becomes a zero-row
    /// grid. A new empty reading never replaces points already stored.
    /// </summary>
    private void PreparePoints() {
        if (CurTest == null) {
            Debug.Log("::ERROR IN PREPARE POINTS!");
            return;
        }
        if (points == null) {
            if (CurTest.sample.Points != null) {
                if (CurTest.sample.Points.Length == 0) {
                    cntPoints = 0;
                    CurTest.sample.Points = new TelvoMex.Point[cntPoints, TelvoMex.Sample.CHANNELS];
                }
                else {
                    return;
                }
            }
            else {
                cntPoints = 0;
                CurTest.sample.Points = new TelvoMex.Point[cntPoints, TelvoMex.Sample.CHANNELS];
            }
            return;
        }
        cntPoints = points.Length / 4;
        if (CurTest.sample == null) {
            Debug.Log("::Error in prepare points - CurTest.sample==null");
            return;
        }
        if (CurTest.sample.Points != null) {
            if ((CurTest.sample.Points.Length > 0) && (cntPoints == 0)) {
                return;
            }
        }
        CurTest.cntPoints = cntPoints;
        CurTest.sample.Points = new TelvoMex.Point[cntPoints, TelvoMex.Sample.CHANNELS];
        Debug.Log("dbg:: *** PREPARING POINTS ***");
        // Each Point gets X = row index and RawY = the raw reading; Y stays 0 until smoothing
        // fills it.
        for (int i = 0; i < cntPoints; i++) {
            CurTest.sample.Points[i, 0] = new TelvoMex.Point() { X = i, Y = 0, RawY = points[i, 0] };
            CurTest.sample.Points[i, 1] = new TelvoMex.Point() { X = i, Y = 0, RawY = points[i, 1] };
            CurTest.sample.Points[i, 2] = new TelvoMex.Point() { X = i, Y = 0, RawY = points[i, 2] };
            CurTest.sample.Points[i, 3] = new TelvoMex.Point() { X = i, Y = 0, RawY = points[i, 3] };
        }
        if (CurTest.sample.Points.Length > 0) {
            CurTest.sample.Threshold = MainDataStorage.self.basicParamsData.treshhold;
            Debug.Log("::Smoothing points");
            // The shared collection is cleared and given only this sample. The smoothed sample is
            // then read back from Instances[0] and removed, so the collection does not keep it.
            CoreDesktop.self.samples.Clear();
            CoreDesktop.self.samples.Add(CurTest.sample);
            CoreDesktop.self.samples.Smooth(OptionsDesktop.curAlgor);
            CurTest.sample = CoreDesktop.self.samples.Instances[0];
            CoreDesktop.self.samples.Instances.Remove(CurTest.sample);
            Debug.Log("curTest.sample.Threshold = " + CurTest.sample.Threshold);
            Debug.Log("curTest.sample.States[0] = " + CurTest.sample.States[0]);
            Debug.Log("curTest.sample.States[1] = " + CurTest.sample.States[1]);
            Debug.Log("curTest.sample.States[2] = " + CurTest.sample.States[2]);
            Debug.Log("curTest.sample.States[3] = " + CurTest.sample.States[3]);
            Debug.Log("curTest.sample.Points/4 = " + CurTest.sample.Points.Length / TelvoMex.Sample.CHANNELS);
        }
    }

    /// <summary>
    /// Finalizes the current test: sets isFinished, takes and clears the pending error flag, and
    /// recounts rows from the sample. A user_aborted status is kept; otherwise the status becomes
    /// error or completed. Bluetooth results are stored in progress and wired results are written
    /// to file through DetailsDesktop.
    /// </summary>
    private void CollectedPointsManageCompletedTest() {
        Debug.Log("::end Completed test or got error. Managing to save data");
        isFinished = true;
        bool errFlag = _isError;
        _isError = false;
        if (CurTest == null) {
            Debug.Log("::: CRITICAL ERROR! curtest==null");
            return;
        }

        CurTest.cntPoints = 0;
        if (CurTest.sample != null) {
            if (CurTest.sample.Points != null) {
                if (CurTest.sample.Points.Length > 0) {
                    // Points is a rows-by-CHANNELS grid, so Length / CHANNELS gives the row count.
                    CurTest.cntPoints = CurTest.sample.Points.Length / TelvoMex.Sample.CHANNELS;
                }
            }
        }
        if (CoreDesktop.self.isBluetooth) {
            bool isError = false;
            if (errFlag) {
                isError = true;
            }
            CoreDesktop.self.GetComponent<SelectedDeviceDesktop>().SetData(self, isError);
            CoreDesktop.self.GetComponent<SelectedDeviceDesktop>().UpdateWorkingData();
        }

        if (CurTest.status != MainDataStorage.CompletedTests.TestStatus.user_aborted) {
            if (errFlag) {
                CurTest.status = MainDataStorage.CompletedTests.TestStatus.error;
            }
            else {
                CurTest.status = MainDataStorage.CompletedTests.TestStatus.completed;
            }
        }
        CurTest.res1 = 0;
        CurTest.res2 = 0;
        CurTest.res3 = 0;
        CurTest.res4 = 0;

        if (CoreDesktop.self.isBluetooth) {
            // A test counts as already saved when an entry with the same deviceID and timeDateUnix
            // exists, which prevents storing the same run twice.
            bool isExistsInProgress = false;
            foreach (MainDataStorage.CompletedTests test in MainDataStorage.self.progress.completedTests) {
                if (test.deviceID == CurTest.deviceID) {
                    if (test.timeDateUnix == CurTest.timeDateUnix) {
                        isExistsInProgress = true;
                    }
                }
            }

            Debug.Log("::end Decide to save or not");
            CurTest.deviceStatus = deviceStatus;
            if (CurTest.cntPoints > 0) {
                if (!isExistsInProgress) {
                    Debug.Log(":: saving = found no dubs!");
                    // The saved entry is a new CompletedTests filled field by field from CurTest.
                    // It is added, persisted, and then opened in DetailsDesktop to produce a PDF.
                    MainDataStorage.CompletedTests test = new MainDataStorage.CompletedTests();
                    test.ampTime = curTest.ampTime;
                    test.cartridgeID = curTest.cartridgeID;
                    test.cntPoints = curTest.cntPoints;
                    test.sample = curTest.sample;
                    test.timeDateUnix = curTest.timeDateUnix;
                    test.startDate = curTest.startDate;
                    test.startTime = curTest.startTime;
                    test.treshhold = curTest.treshhold;
                    test.status = curTest.status;
                    test.deviceID = curTest.deviceID;
                    test.deviceStatus = curTest.deviceStatus;
                    test.errorCode = curTest.errorCode;
                    test.id = curTest.id;
                    test.knownTest = CurTest.knownTest;
                    test.profileName = CurTest.profileName;
                    test.type1 = CurTest.type1;
                    test.type2 = CurTest.type2;
                    test.type3 = CurTest.type3;
                    test.type4 = CurTest.type4;

                    MainDataStorage.self.progress.completedTests.Add(test);
                    MainDataStorage.self.SaveGameProgress();
                    CoreDesktop.self.GetComponent<DetailsDesktop>().Init(test, true);
                    CoreDesktop.self.GetComponent<DetailsDesktop>().ClickedPDF();
                }
                else {
                    Debug.Log(":: found points but found dubs, do not save!");
                }
            }
            else {
                if (!isExistsInProgress) {
                    // Without points, only known tests are stored, and no PDF is produced.
                    if (CurTest.knownTest) { //saving empty tests
                        Debug.Log(":: Test is known but has no points and no dubs!. Saving");
                        MainDataStorage.CompletedTests test = new MainDataStorage.CompletedTests();
                        test.ampTime = curTest.ampTime;
                        test.cartridgeID = curTest.cartridgeID;
                        test.cntPoints = curTest.cntPoints;
                        test.sample = curTest.sample;
                        test.timeDateUnix = curTest.timeDateUnix;
                        test.startDate = curTest.startDate;
                        test.startTime = curTest.startTime;
                        test.treshhold = curTest.treshhold;
                        test.status = curTest.status;
                        test.deviceID = curTest.deviceID;
                        test.deviceStatus = curTest.deviceStatus;
                        test.errorCode = curTest.errorCode;
                        test.id = curTest.id;
                        test.knownTest = CurTest.knownTest;
                        test.profileName = CurTest.profileName;
                        test.type1 = CurTest.type1;
                        test.type2 = CurTest.type2;
                        test.type3 = CurTest.type3;
                        test.type4 = CurTest.type4;

                        MainDataStorage.self.progress.completedTests.Add(test);
                        MainDataStorage.self.SaveGameProgress();
                    }
                    else {
                        Debug.Log(":: Test is known but dubs found. Not saving");
                    }
                }
            }
        }
        else {
            // Any exception during the file export is caught and logged, so finalization still
            // returns normally.
            try {
                CoreDesktop.self.GetComponent<DetailsDesktop>().Init(CurTest, false); //prepare to save to file
                CoreDesktop.self.GetComponent<DetailsDesktop>().ClickedSaveResults(null);
                Debug.Log("Save to file completed");
            }
            catch {
                Debug.Log("Error! Unable to save results to file! Sorry.");
            }
        }
    }

    /// <summary>
    /// Ends the transfer, so further packets are rejected by PointsReceivedBT.
    /// </summary>
    internal void PointsCancelledBT() {
        isTransactingPoints = false;
    }
}

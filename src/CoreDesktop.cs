/*
 * Starts the program and acts as the hub between the device library and the screens. Start reads
 * the stored settings and chooses a transport for the library: the Bluetooth component, the Java
 * one or the HID one. It then initialises the screen components and polls the devices once a
 * second. USB polling is synchronous: it enumerates every cluster, reads each device's info once
 * and its status on every pass, and hands the status to the grid or the manual distribution tab.
 * Bluetooth polling is asynchronous: requests wait in a queue, CheckQueue sends the head when the
 * link is free, and the Result…BT callbacks handle the answers, most of them by queueing a fresh
 * Status request. Both paths fill the same per-uid dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelvoMex;

/// <summary>
/// The start of the program and the hub the screens call: it loads the settings, gives the device
/// library its transport, polls the devices (USB clusters once a second, Bluetooth through a queue
/// of requests sent one at a time) and hands every answer on to the screens.
/// </summary>
public class CoreDesktop : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so other components can reach it from their Start; a second instance
    /// would overwrite it.
    /// </summary>
    public static CoreDesktop self;

    /// <summary>
    /// Set when the connection animation has played, so a found Bluetooth device may be offered.
    /// </summary>
    public static bool canConnect;

    /// <summary>
    /// Selects both the transport and the polling path, and is checked before isMobile, so it wins
    /// when both are set.
    /// </summary>
    public bool isBluetooth;
    public bool isMobile;
    public bool isSingleMobile;
    public bool isDebug;

    public GameObject finger;
    public Animator animConnection;
    public Camera interface_camera;

    [Space]
    public GameObject newTestScreen;
    public GameObject optionsScreen;
    public GameObject connectionScreen;

    internal TelvoMexMobile lpad;
    internal TransacterBluetooth transBlue;
    internal SampleCollection samples;

    /// <summary>
    /// The last state given to SetConnected, which compares it with the new state to decide whether
    /// to redraw the menu.
    /// </summary>
    internal bool isConnected;
    internal int cntDevices;

    /// <summary>
    /// Device uid to firmware version, device type (1 for the cubes, hardware 1002) and
    /// manufacturer serial, each filled once from the device info.
    /// </summary>
    internal Dictionary<string, int> dictOfFirmware = new Dictionary<string, int>();
    internal Dictionary<string, int> dictOfType = new Dictionary<string, int>();
    private Dictionary<string, string> dictOfManuf = new Dictionary<string, string>();

    /// <summary>
    /// A result code compared as an int with library results and with start/stop details; when it
    /// appears, the cluster is enumerated again.
    /// </summary>
    private const int CLUSTER_CHANGED = 11;
    private const int CUBES_HARDWARE = 1002;
    /// <summary>
    /// Rows per Bluetooth points request; see GetPointsBT.
    /// </summary>
    private const int POINTS_PER_PACKET = 20;
    /// <summary>
    /// A failed Bluetooth sample-record read is sent again until readSendCounter reaches this
    /// count.
    /// </summary>
    private const int READ_ATTEMPTS = 3;

    /// <summary>
    /// Cleared on every link change, so the tap hint can appear once per connection.
    /// </summary>
    private bool isFingerShown;

    public static class BasicTools
    {
        /// <summary>
        /// Seconds as h:mm:ss, for example 3725 gives 1:02:05.
        /// </summary>
        public static string SecondsToTimecode(int seconds)
        {
            // Tracing 3725: 3725 / 3600 = 1; 3725 / 60 = 62 and 62 % 60 = 2, giving "02"; 3725 %
            // 60 = 5, giving "05". Hours are neither padded nor wrapped, so 90000 gives 25:00:00.
            return (seconds / 3600) + ":" + (seconds / 60 % 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }
    }

    #region Start

    void Awake()
    {
        self = this;
    }

    void Start()
    {
        // These settings are applied before the screen components' Init calls further down.
        Localization.language = MainDataStorage.self.basicParamsData.param_selectedLang;
        OptionsDesktop.curAlgor = MainDataStorage.self.basicParamsData.curSmoothAlg;
        if (!isBluetooth)
        {
            // Antialiasing is applied only off Bluetooth: the stored flag chooses between the
            // storage's ANTIALIASING value and 0, which turns it off.
            QualitySettings.antiAliasing = MainDataStorage.self.basicParamsData.antiAliasing ? MainDataStorage.self.ANTIALIASING : 0;
        }

        samples = new SampleCollection();

        lpad = GetComponent<TelvoMexMobile>();
        transBlue = GetComponent<TransacterBluetooth>();
        // The transport has to be set before any library call, including the Bluetooth FirstInit
        // and the first poll below.
        if (isBluetooth)
        {
            lpad.Transacter = transBlue;
        }
        else if (isMobile)
        {
            lpad.Transacter = new TransacterJava();
        }
        else
        {
            lpad.Transacter = new TransacterHidapi();
        }

        // Every screen component is initialised first. Hiding the device panel and the other
        // screens afterwards leaves only the menu and the working screens visible.
        GetComponent<ClusterDesktop>().Init();
        GetComponent<SelectedDeviceDesktop>().Init();
        GetComponent<MultiChartsDesktop>().Init();
        GetComponent<MainMenuDesktop>().Init();
        GetComponent<SelectedDeviceDesktop>().Hide();
        HideAllButMenuAndWorkingScreens();

        if (isBluetooth)
        {
            transBlue.FirstInit();
        }

        // The first poll runs after one second and repeats every second. Other code may also call
        // UpdateDevice directly.
        InvokeRepeating("UpdateDevice", 1f, 1f);
    }

    #endregion

    #region Polling

    /// <summary>
    /// Polls the devices now; also called once a second.
    /// </summary>
    public void UpdateDevice()
    {
        if (isBluetooth)
        {
            PollBluetooth();
        }
        else
        {
            PollUsb();
        }
    }

    private void PollUsb()
    {
        // While the manual distribution tab is open, statuses go to it instead of the grid. It
        // gets the same flag-before and collect-after bracket that the grid gets.
        bool isManual = GetComponent<OptionsDesktop>().manualDistributionTab.activeInHierarchy;
        // Every tile is flagged before the poll and DataCollectedManagingDevices runs after it, so
        // only devices that answer in this pass are updated between the two calls.
        GetComponent<ClusterDesktop>().FlagAllDisconnected();
        if (isManual)
        {
            GetComponent<OptionsManualDistrib>().FlagAllDisconnected();
        }

        string[] serials;
        // Empty or null serial entries are skipped, and each remaining serial is one master.
        lpad.GetClusters(out serials);
        int found = 0;
        foreach (string serial in serials)
        {
            if (!string.IsNullOrEmpty(serial))
            {
                found += PollMaster(serial, isManual, true);
            }
        }

        GetComponent<ClusterDesktop>().DataCollectedManagingDevices();
        if (isManual)
        {
            GetComponent<OptionsManualDistrib>().DataCollectedManagingDevices();
        }
        // The state counts as connected when at least one device answered in this pass.
        SetConnected(found > 0, found);
    }

    /// <summary>
    /// Enumerates one master and hands each device's status on; returns the number of devices that
    /// answered. A changed cluster is enumerated again, once.
    /// </summary>
    private int PollMaster(string serial, bool isManual, bool mayRepeat)
    {
        SDevice[] records;
        int cnt;
        // The enumeration goes to address 0 of the master. Each device is then addressed by the
        // nAddress its record reports.
        Result r = lpad.Enumerate(new SAddress() { sSerial = serial, nAddress = 0 }, out records, out cnt);
        // On a cluster change the whole master is polled again with mayRepeat false, and only the
        // repeat's count is returned. Devices updated before the change may therefore be updated
        // twice. A second change falls through to the ordinary failure handling.
        if ((int)r == CLUSTER_CHANGED && mayRepeat)
        {
            return PollMaster(serial, isManual, false);
        }
        if (r != Result.Success)
        {
            return 0;
        }

        int found = 0;
        foreach (SDevice device in records)
        {
            SAddress adr = new SAddress() { sSerial = serial, nAddress = device.nAddress };
            // The decimal serial is the key for the dictionaries, the tiles and the saved tests.
            string uid = device.nSerial.ToString();
            // The presence of a firmware entry marks the info as read, so each uid's info is read
            // once. A failed read leaves no key, and the next poll tries again.
            if (!dictOfFirmware.ContainsKey(uid))
            {
                SDeviceInfo di;
                r = lpad.GetDeviceInfo(adr, out di);
                if ((int)r == CLUSTER_CHANGED && mayRepeat)
                {
                    return PollMaster(serial, isManual, false);
                }
                if (r == Result.Success)
                {
                    StoreDeviceInfo(uid, di);
                }
            }

            SDeviceStatus ds;
            r = lpad.GetDeviceStatus(adr, out ds);
            if ((int)r == CLUSTER_CHANGED && mayRepeat)
            {
                return PollMaster(serial, isManual, false);
            }
            // A device whose status read fails is neither counted nor updated in this pass.
            if (r != Result.Success)
            {
                continue;
            }
            found++;
            if (isManual)
            {
                GetComponent<OptionsManualDistrib>().UpdateElement(uid, serial, device.nAddress, ds);
            }
            else
            {
                GetComponent<ClusterDesktop>().UpdateElement(uid, serial, device.nAddress, ds);
            }
        }
        return found;
    }

    private void StoreDeviceInfo(string uid, SDeviceInfo di)
    {
        dictOfFirmware[uid] = di.nFirmwareVersion;
        // Example: hardware 1002 stores 1; any other hardware version stores 0.
        dictOfType[uid] = di.nHardwareVersion == CUBES_HARDWARE ? 1 : 0;
        MainDataStorage.self.uidToFirmwareGeneration[uid] = di.nHardwareVersion.ToString();
        // A null serial becomes empty and NUL characters are removed. An empty result makes
        // GetManuf fall back to the uid.
        dictOfManuf[uid] = (di.szMfgSerial ?? "").Replace("\0", string.Empty);
    }

    /// <summary>
    /// The menu is redrawn only when the state changes, so the Bluetooth scan texts stay put.
    /// </summary>
    private void SetConnected(bool connected, int count)
    {
        // Example: going from 2 devices to 3 while connected changes nothing shown, so the menu is
        // not redrawn; going from 0 devices to 1 flips the count test and redraws it. The new
        // count is stored either way.
        bool isChanged = connected != isConnected || (count > 0) != (cntDevices > 0);
        isConnected = connected;
        cntDevices = count;
        if (isChanged)
        {
            GetComponent<MainMenuDesktop>().DisplayConnectionStatus();
        }
    }

    internal string GetManuf(string uid)
    {
        string manuf;
        // Returns the uid itself when it is null, has no entry or has an empty serial.
        if (uid != null && dictOfManuf.TryGetValue(uid, out manuf) && manuf != "")
        {
            return manuf;
        }
        return uid;
    }

    #endregion

    #region Bluetooth queue

    /// <summary>
    /// Each kind maps to exactly one Bluetooth library call in CheckQueue.
    /// </summary>
    private enum Request { Enumerate, Info, Status, Points, Start, Stop, WriteNvm, ReadNvm, Confirm, ResetErrors, SetReady, Display }

    /// <summary>
    /// Only some fields matter for each kind. el serves Points and ReadNvm, from and count serve
    /// Points, count holds the seconds for Start, confirm serves Confirm, nvm serves WriteNvm and
    /// keepAny serves ReadNvm. isStale marks a Points request already sent whose answer must be
    /// ignored.
    /// </summary>
    private class BtRequest
    {
        public Request kind;
        public GadgetElement el;
        public int from, count;
        public ConfirmType confirm;
        public SNvmInfo nvm;
        public bool keepAny;
        public bool isStale;
    }

    /// <summary>
    /// The queue is first in, first out. current holds the request sent last and is not cleared
    /// when its answer arrives; the next send replaces it. Answer callbacks match against it.
    /// </summary>
    private List<BtRequest> queue = new List<BtRequest>();
    private BtRequest current;
    private bool isLinked;
    /// <summary>
    /// Every Bluetooth request goes to btMaster. btUid and btAddress come from the first record of
    /// the last enumeration, and btUid stays null until one succeeds.
    /// </summary>
    private string btMaster = "";
    private string btUid;
    private byte btAddress;

    private void PollBluetooth()
    {
        string[] serials;
        lpad.GetClusters(out serials);
        // The link counts as up only when the first cluster serial is non-empty.
        bool linked = serials.Length > 0 && !string.IsNullOrEmpty(serials[0]);
        if (linked != isLinked)
        {
            isLinked = linked;
            // A link change in either direction drops the queued requests, the request in flight
            // and the device identity. The dictionaries are kept, so a device seen before is not
            // asked for its info again.
            queue.Clear();
            current = null;
            btUid = null;
            isFingerShown = false;
            if (finger != null)
            {
                finger.SetActive(false);
            }
            if (linked)
            {
                // The master is the address of the device chosen in the found-device list when
                // there is one, and otherwise the first serial.
                btMaster = FoundDeviceListScript.selectedDevice != null ? FoundDeviceListScript.selectedDevice.Address : serials[0];
                lpad.SubscribeChar();
            }
        }
        // The count is 1 only after enumeration has identified the device.
        SetConnected(linked, btUid != null ? 1 : 0);
        if (!linked)
        {
            return;
        }

        // Each poll asks for Enumerate until the device is known, and after that for Status, plus
        // Info while the info is missing. Enqueue keeps one request per kind, so a slow link does
        // not pile up copies.
        if (btUid == null)
        {
            Enqueue(Request.Enumerate);
        }
        else
        {
            if (!dictOfFirmware.ContainsKey(btUid))
            {
                Enqueue(Request.Info);
            }
            Enqueue(Request.Status);
        }
        CheckQueue();
    }

    /// <summary>
    /// Queues a request unless one of the same kind is already waiting.
    /// </summary>
    private void Enqueue(Request kind, ConfirmType confirm = ConfirmType.GetReason)
    {
        // The duplicate check compares kind and confirm together, so GetReason, Proceed and Refuse
        // confirms can wait side by side. For other kinds confirm is left at its default, so kind
        // alone decides. Requests added straight to the queue skip this check.
        if (!queue.Exists(q => q.kind == kind && q.confirm == confirm))
        {
            queue.Add(new BtRequest() { kind = kind, confirm = confirm });
        }
    }

    /// <summary>
    /// Sends the next request when the link is free. The library calls it after every answer.
    /// </summary>
    public void CheckQueue()
    {
        // A request stays queued while the library is busy. current is set before the send so that
        // the answer callbacks can read it.
        if (lpad == null || !lpad.isFree || queue.Count == 0)
        {
            return;
        }
        current = queue[0];
        queue.RemoveAt(0);
        // btAddress comes from enumeration and is 0 before the first success.
        SAddress adr = new SAddress() { sSerial = btMaster, nAddress = btAddress };
        switch (current.kind)
        {
            case Request.Enumerate:
                lpad.GetEnumerateBT(new SAddress() { sSerial = btMaster, nAddress = 0 });
                break;
            case Request.Info:
                lpad.GetDeviceInfoBT(adr);
                break;
            case Request.Status:
                lpad.GetDeviceStatusBT(adr);
                break;
            case Request.Points:
                // Reads count rows starting at row from.
                lpad.GetPointsBT(adr, current.from, 0, current.count);
                break;
            case Request.Start:
                // For Start, count carries the test length in seconds.
                lpad.InitTestBT(adr, current.count);
                break;
            case Request.Stop:
                lpad.StopBT(adr);
                break;
            case Request.WriteNvm:
                lpad.WriteDeviceDataBT(adr, current.nvm);
                break;
            case Request.ReadNvm:
                lpad.ReadDeviceDataBT(adr);
                break;
            case Request.Confirm:
                lpad.ConfirmBT(adr, current.confirm);
                break;
            case Request.ResetErrors:
                lpad.ResetErrorsBT(adr);
                break;
            case Request.SetReady:
                lpad.SetAssayStatusBT(adr, AssayStatus.Ready);
                break;
            case Request.Display:
                lpad.SetDisplayedDataBT(adr, DisplayType.PingTimeSec, 2, 0, 0, 0);
                break;
        }
    }

    public void ResultEnumerateBT(Result r, int cnt, SDevice[] records)
    {
        // Answers arriving after the link is lost are ignored. Only the first record is used,
        // because one device is handled per link.
        if (r != Result.Success || cnt == 0 || !isLinked)
        {
            return;
        }
        btAddress = records[0].nAddress;
        btUid = records[0].nSerial.ToString();
        if (!dictOfFirmware.ContainsKey(btUid))
        {
            Enqueue(Request.Info);
        }
        Enqueue(Request.Status);
    }

    public void ResultDeviceInfoBT(Result r, SDeviceInfo di)
    {
        // Info is stored only once a device uid is known.
        if (r == Result.Success && btUid != null)
        {
            StoreDeviceInfo(btUid, di);
        }
    }

    public void ResultDeviceStatusBT(Result r, SDeviceStatus ds, byte addr)
    {
        if (r != Result.Success || btUid == null)
        {
            return;
        }
        ClusterDesktop cluster = GetComponent<ClusterDesktop>();
        // The grid gets the same flag, update and collect bracket as in USB polling, here with the
        // single device.
        cluster.FlagAllDisconnected();
        cluster.UpdateElement(btUid, btMaster, addr, ds);
        cluster.DataCollectedManagingDevices();
        SetConnected(true, 1);
        // The hint to tap the device shows once a connection, until the tile is clicked.
        if (!isFingerShown && finger != null)
        {
            // The flag is set even when the hint stays hidden, so a later loss of selection does
            // not bring the hint back during this connection.
            isFingerShown = true;
            finger.SetActive(cluster.GetCurrentSingleSelected() == null);
        }
    }

    public void ResultPointsBT(Result r, ushort[,] points, int cnt)
    {
        // The answer is matched to current. A request of another kind, or a collection that
        // GetPointsBT has since replaced, is ignored.
        if (current == null || current.kind != Request.Points || current.isStale)
        {
            return;
        }
        if (r == Result.Success)
        {
            current.el.PointsReceivedBT(points, cnt);
        }
        else
        {
            // The tile is copied to a local for the lambda. On failure the tile's remaining
            // packets are dropped and the tile is told that the collection was cancelled.
            GadgetElement el = current.el;
            queue.RemoveAll(q => q.kind == Request.Points && q.el == el);
            el.PointsCancelledBT();
        }
    }

    public void ResultDeviceStartOrStopBT(Result r, int details)
    {
        // A cluster change only re-enumerates. Otherwise a failure shows the error panel, and
        // Status is requested after either outcome.
        if (details == CLUSTER_CHANGED)
        {
            Enqueue(Request.Enumerate);
            return;
        }
        if (r != Result.Success)
        {
            GetComponent<MainMenuDesktop>().ShowInfoPanel(Localization.Get("Error", true));
        }
        Enqueue(Request.Status);
    }

    public void ResultResetErrorsBT(Result r)
    {
        if (r == Result.Success)
        {
            GetComponent<SelectedDeviceDesktop>().isDisplayError = false;
        }
        Enqueue(Request.Status);
    }

    public void ResultConfirmBT(Result r, short reason, ConfirmType ct)
    {
        // A GetReason answer goes to the device panel as "W" plus the reason in uppercase
        // hexadecimal, so reason 26 gives "W1A". Proceed and Refuse answers just refresh the
        // status.
        if (ct == ConfirmType.GetReason)
        {
            if (r == Result.Success)
            {
                GetComponent<SelectedDeviceDesktop>().GotReasonBT("W" + reason.ToString("X"));
            }
            return;
        }
        Enqueue(Request.Status);
    }

    public void ResultWriteToDevice(Result r)
    {
        if (r != Result.Success)
        {
            DebugPublish(":: ERROR writing the sample record to the device: " + r, true);
        }
    }

    public void ResultReadFromDeviceBT(Result r, SNvmInfo nvmInfo)
    {
        // Only an answer matching a ReadNvm request in flight is used. The tile and keepAny are
        // read from that request.
        if (current == null || current.kind != Request.ReadNvm)
        {
            return;
        }
        GadgetElement el = current.el;
        if (r != Result.Success)
        {
            // The count starts at the attempt passed to ReadFromDeviceBT. Starting from 0, the
            // first failure raises it to 1 and the second to 2, each queueing a new read. The
            // third failure raises it to 3 and stops. The new read waits for the next CheckQueue.
            el.readSendCounter++;
            if (el.readSendCounter < READ_ATTEMPTS)
            {
                ReadFromDeviceBT(el.readSendCounter, current.keepAny);
            }
            return;
        }
        TakeSampleRecord(el, nvmInfo, current.keepAny);
    }

    public void ResultSetAssayStatusBT(Result r)
    {
        if (r != Result.Success)
        {
            DebugPublish(":: ERROR setting the cartridge ready: " + r, true);
        }
        Enqueue(Request.Status);
    }

    /// <summary>
    /// The cartridge id and start time in device memory belong to the tile's test when a test is
    /// running, finished or was stopped by the user (or always with keepAny).
    /// </summary>
    private void TakeSampleRecord(GadgetElement el, SNvmInfo info, bool keepAny)
    {
        // Nothing is taken without a record ID or a test on the tile.
        if (info == null || info.ID == null || el.CurTest == null)
        {
            return;
        }
        info.ID = info.ID.Replace("\0", string.Empty);
        DeviceStatus st = el.deviceStatus.status;
        bool isOk = keepAny || st == DeviceStatus.Finished || st == DeviceStatus.InProgress ||
            (st == DeviceStatus.Error && el.deviceStatus.Flags.HasFlag(Flag.UserInterrupted));
        // A record with a time of 0 or less is ignored even when the status allows it.
        if (isOk && info.TimeUTC > 0)
        {
            el.sinfo = info;
            el.CurTest.cartridgeID = info.ID;
            el.CurTest.timeDateUnix = (int)info.TimeUTC;
        }
    }

    /// <summary>
    /// Asks the Bluetooth device for its sample record; attempt counts the tries so far.
    /// </summary>
    internal void ReadFromDeviceBT(int attempt, bool keepAny)
    {
        // The read is tied to the tile GetZeroPlask returns, whatever tile earlier attempts used.
        // It is queued without CheckQueue, so it goes out with the next check.
        GadgetElement el = GetComponent<ClusterDesktop>().GetZeroPlask();
        el.readSendCounter = attempt;
        queue.Add(new BtRequest() { kind = Request.ReadNvm, el = el, keepAny = keepAny });
    }

    /// <summary>
    /// Queues the tile's points in packets of 20 rows and returns the number of packets. A
    /// collection still running for the tile is dropped first.
    /// </summary>
    internal int GetPointsBT(GadgetElement el)
    {
        // Queued packets for the tile are dropped. A packet already in flight is marked stale so
        // that its answer is ignored.
        queue.RemoveAll(q => q.kind == Request.Points && q.el == el);
        if (current != null && current.kind == Request.Points && current.el == el)
        {
            current.isStale = true;
        }
        int total = el.deviceStatus.uCntPoints;
        // Rounds up: 45 points give (45 + 19) / 20 = 3 packets, from 0 with 20 rows, from 20 with
        // 20 and from 40 with 5. 0 points give no packets.
        int packets = (total + POINTS_PER_PACKET - 1) / POINTS_PER_PACKET;
        for (int i = 0; i < packets; i++)
        {
            int from = i * POINTS_PER_PACKET;
            // The packets are only queued; they are sent as CheckQueue runs on later answers and
            // polls.
            queue.Add(new BtRequest() { kind = Request.Points, el = el, from = from, count = Math.Min(POINTS_PER_PACKET, total - from) });
        }
        return packets;
    }

    internal void GetWarningBT()
    {
        Enqueue(Request.Confirm, ConfirmType.GetReason);
        CheckQueue();
    }

    /// <summary>
    /// Answers a warning: 0 proceeds, anything else refuses.
    /// </summary>
    internal void ConfirmBT(int answer)
    {
        Enqueue(Request.Confirm, answer == 0 ? ConfirmType.Proceed : ConfirmType.Refuse);
        CheckQueue();
    }

    #endregion

    #region Device actions

    private static SAddress AddressOf(GadgetElement el)
    {
        return new SAddress() { sSerial = el.master_uid, nAddress = el.nAddress };
    }

    /// <summary>
    /// Writes the test's cartridge id and start time to device memory and starts the test.
    /// </summary>
    public void StartTest(GadgetElement el, int seconds)
    {
        // The start time is set before the record is built, so device memory and the saved test
        // hold the same value.
        el.CurTest.timeDateUnix = GetCurrentUnixTime();
        el.CurTest.status = MainDataStorage.CompletedTests.TestStatus.started;
        el.isReadyToStart = false;
        el.isFinished = false;
        el.previousNumPoints = -1;
        SNvmInfo info = new SNvmInfo() { ID = el.CurTest.cartridgeID, TimeUTC = el.CurTest.timeDateUnix };
        // The test is saved before the device is told to start.
        TestStartedSaveResults(el);
        if (isBluetooth)
        {
            // Both requests bypass the duplicate check and are queued in this order, so the record
            // is written before the start. They go to the linked device's address, not to the
            // tile's.
            queue.Add(new BtRequest() { kind = Request.WriteNvm, nvm = info });
            queue.Add(new BtRequest() { kind = Request.Start, count = seconds });
            CheckQueue();
            return;
        }
        // A failed write is only logged, and the test is still started.
        if (lpad.WriteNvm(AddressOf(el), NvmType.Sample, info) != Result.Success)
        {
            DebugPublish(":: ERROR writing the sample record to " + el.uid, true);
        }
        S_Result r = lpad.InitTest(AddressOf(el), seconds);
        if (r != S_Result.Success)
        {
            DebugPublish(":: ERROR starting the test on " + el.uid + ": " + r, true);
        }
    }

    public void StopTestDirect(GadgetElement el)
    {
        // The test is marked aborted before the stop is sent, whatever the device answers.
        el.CurTest.status = MainDataStorage.CompletedTests.TestStatus.user_aborted;
        if (isBluetooth)
        {
            queue.Add(new BtRequest() { kind = Request.Stop });
            CheckQueue();
        }
        else if (lpad.Stop(AddressOf(el)) != S_Result.Success)
        {
            DebugPublish(":: ERROR stopping the test on " + el.uid, true);
        }
    }

    /// <summary>
    /// Sets the inserted cartridge ready, so the device waits for the start.
    /// </summary>
    public void SetReady(GadgetElement el)
    {
        if (isBluetooth)
        {
            Enqueue(Request.SetReady);
            CheckQueue();
        }
        else if (lpad.SetAssayStatus(AddressOf(el), AssayStatus.Ready) != SAS_Result.Success)
        {
            DebugPublish(":: ERROR setting the cartridge ready on " + el.uid, true);
        }
    }

    public void ResetErrors(GadgetElement el)
    {
        // A null tile is ignored. AutoResetErrors can pass one when no tile is selected and
        // GetZeroPlask gives null.
        if (el == null)
        {
            return;
        }
        if (isBluetooth)
        {
            Enqueue(Request.ResetErrors);
            CheckQueue();
        }
        else if (lpad.ResetErrors(AddressOf(el)) != E_Result.Success)
        {
            DebugPublish(":: ERROR resetting errors on " + el.uid, true);
        }
    }

    internal void AutoResetErrors()
    {
        GadgetElement el = GetComponent<ClusterDesktop>().GetCurrentSingleSelected();
        ResetErrors(el != null ? el : GetComponent<ClusterDesktop>().GetZeroPlask());
    }

    /// <summary>
    /// Reads every point the device holds, in one request.
    /// </summary>
    internal void GetPointsMain(GadgetElement el, out ushort[,] points, out int cntPoints)
    {
        // Reads all uCntPoints rows from row 0 in one call, unlike the Bluetooth packets. A
        // failure is only logged, and the out values are whatever the library returned.
        GP_Result r = lpad.GetPoints(AddressOf(el), 0, 0, el.deviceStatus.uCntPoints, out points, out cntPoints);
        if (r != GP_Result.Success)
        {
            DebugPublish(":: ERROR reading points of " + el.uid + ": " + r, true);
        }
    }

    /// <summary>
    /// Makes the device show itself for a short while.
    /// </summary>
    internal void EnlightDevice(GadgetElement el)
    {
        if (isBluetooth)
        {
            // The Bluetooth request is queued without CheckQueue, so it goes out with the next
            // check. USB sends it at once.
            Enqueue(Request.Display);
        }
        else
        {
            lpad.SetDisplayedData(AddressOf(el), DisplayType.PingTimeSec, 2, 0, 0, 0);
        }
    }

    /// <summary>
    /// A cartridge put into the selected device opens the new test wizard for it.
    /// </summary>
    internal void CartridgeInserted(GadgetElement el)
    {
        // The wizard opens only when this tile is the single selected one.
        if (GetComponent<ClusterDesktop>().GetCurrentSingleSelected() == el)
        {
            ShowNewTest();
        }
    }

    /// <summary>
    /// Keeps the tile's test as the one of its device, with a sample for its points, and saves it.
    /// </summary>
    internal void TestStartedSaveResults(GadgetElement el)
    {
        // The sample is created once per test, so later calls keep its first start time, barcode
        // and user.
        if (el.CurTest.sample == null)
        {
            el.CurTest.sample = new Sample();
            el.CurTest.sample.Id = el.uid;
            el.CurTest.sample.Barcode = el.CurTest.cartridgeID;
            el.CurTest.sample.User = MainDataStorage.self.progress.currentUser.username;
            el.CurTest.sample.DateTimeStart = DateTime.UtcNow;
        }
        MainDataStorage.BasicParamsData settings = MainDataStorage.self.basicParamsData;
        // The four channel types are copied from the current settings on every call.
        el.CurTest.type1 = settings.type1;
        el.CurTest.type2 = settings.type2;
        el.CurTest.type3 = settings.type3;
        el.CurTest.type4 = settings.type4;
        // Stored by device uid, replacing any earlier test of that device, and saved at once.
        MainDataStorage.self.progress.gadgetDict[el.uid] = el.CurTest;
        MainDataStorage.self.SaveGameProgress();
    }

    #endregion

    #region Screens

    public void ShowNewTest()
    {
        // Each Show method closes the other screens first.
        HideAllButMenuAndWorkingScreens();
        newTestScreen.SetActive(true);
        GetComponent<NewtestDesktop>().Init();
    }

    public void ShowOptions()
    {
        HideAllButMenuAndWorkingScreens();
        optionsScreen.SetActive(true);
        GetComponent<OptionsDesktop>().Init();
    }

    public void ShowConnectionTab()
    {
        HideAllButMenuAndWorkingScreens();
        connectionScreen.SetActive(true);
        GetComponent<DeviceConnectionDesktop>().Init();
    }

    public void BackFromConnectionTab()
    {
        HideAllButMenuAndWorkingScreens();
        DisableAllGestures();
    }

    internal void ShowDetails(MainDataStorage.CompletedTests test)
    {
        HideAllButMenuAndWorkingScreens();
        if (isBluetooth)
        {
            GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();
        }
        GetComponent<DetailsDesktop>().Init(test, true);
    }

    /// <summary>
    /// Closes the wizard, options, connection tab and details, leaving the menu, the grid and the
    /// device panel.
    /// </summary>
    public void HideAllButMenuAndWorkingScreens()
    {
        newTestScreen.SetActive(false);
        optionsScreen.SetActive(false);
        connectionScreen.SetActive(false);
        // This runs on every close, including from ShowConnectionTab before
        // DeviceConnectionDesktop.Init.
        GetComponent<DeviceConnectionDesktop>().StopCheckingConnection();
        DetailsDesktop details = GetComponent<DetailsDesktop>();
        // BackFromDetails runs only when the details panel was actually open.
        if (details.mainPanel.activeInHierarchy)
        {
            details.mainPanel.SetActive(false);
            GetComponent<SelectedDeviceDesktop>().BackFromDetails();
        }
    }

    public void DisableAllGestures()
    {
        GetComponent<MainMenuDesktop>().DisableGestures();
        GetComponent<NewtestDesktop>().DisableGestures();
        GetComponent<OptionsDesktop>().DisableGestures();
        GetComponent<SelectedDeviceDesktop>().DisableGestures();
    }

    #endregion

    internal int GetCurrentUnixTime()
    {
        return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    internal void DebugPublish(string text, bool isError)
    {
        if (isError)
        {
            Debug.LogError(text);
        }
        else
        {
            Debug.Log(text);
        }
        // With isDebug set, every message, not only errors, is also shown in the menu.
        if (isDebug)
        {
            GetComponent<MainMenuDesktop>().DisplayDebugInfo(text);
        }
    }
}

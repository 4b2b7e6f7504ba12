/*
 * Runs the Bluetooth LE side of the device link as a MonoBehaviour that also implements
 * ITransacter, though its ITransacter members move no data. FirstInit either seeds one placeholder
 * device in debug mode or polls runtime permissions every 3 s until the BLE plugin can be
 * initialised. Initialisation schedules Scan, which fills the shared
 * FoundDeviceListScript.DeviceAddressList with peripherals that advertise ServiceGuid and whose
 * names pass a filter. The connect button appears only once CheckIfAnimCompleted sees
 * CoreDesktop.canConnect, which ResetAnim raises 3 s after restarting the connection animation.
 * ClickedConnect defers CompleteConnection and arms a 7 s CheckIfConnected timeout; a failed
 * connect, a dropped link or a completed disconnect clears the selected gadget and UI and
 * schedules a new DelayedScan.
 */
using System;
using UnityEngine;

namespace TelvoMex
{
    public class TransacterBluetooth : MonoBehaviour, ITransacter
    {
        /// <summary>
        /// Service UUID that Scan filters on, also passed as the service for both subscribing and
        /// writing.
        /// </summary>
        private const string ServiceGuid = "9ad00001-ff26-11eb-9a03-0242ac130003";
        /// <summary>
        /// Characteristic that ClickedSendData writes to.
        /// </summary>
        private const string WriteGuid = "9ad00002-ff26-11eb-9a03-0242ac130003";
        /// <summary>
        /// Characteristic that ClickedSubscribe listens on for incoming data.
        /// </summary>
        private const string SendGuid = "9ad00003-ff26-11eb-9a03-0242ac130003";

        public UILabel output;
        public UILabel receivedLabel;
        public GameObject btnConnect;
        public GameObject btnSubscribe;
        public GameObject btnSend;
        public GameObject btnDisconnect;
        public GameObject btnReceive;
        public GameObject btnUnsub;
        public UILabel deviceNameLabel;
        /// <summary>
        /// Set true only by the connect callback in CompleteConnection; while true, Scan and
        /// ClickedConnect return early and List reports "connected".
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// Index into DeviceAddressList of the device shown in deviceNameLabel and used by
        /// CompleteConnection and ClickedSubscribe; each Scan resets it to 0.
        /// </summary>
        int curIndex = 0;
        /// <summary>
        /// Static, so it is shared by every instance; it lets Initialize and its success callback
        /// start the scan only once, and FirstInit clears it.
        /// </summary>
        static bool isInited = false;
        bool isScanning = false;
        /// <summary>
        /// True from ClickedConnect until the link comes up, fails, drops or times out in
        /// CheckIfConnected; it blocks Scan and repeated connect clicks.
        /// </summary>
        bool isConnecting = false;
        public GameObject zeroScreen;
        bool isInvoking = false;
        public GameObject dots;
        /// <summary>
        /// Makes sure each scan starts only one CheckIfAnimCompleted repeater, however many
        /// matching advertisements arrive.
        /// </summary>
        bool isCheckingConnect = false;

        internal void FirstInit()
        {
            if (!CoreDesktop.self.isDebug)
                CheckBluetoothEnabled();
            Debug.Log("::::::FIRST INIT!");
            // Clearing the static flag lets Initialize run again when FirstInit is called a second
            // time.
            isInited = false;
            zeroScreen.SetActive(true);
            if (CoreDesktop.self.isDebug)
            {
                // Debug path: no BLE is set up; one placeholder entry is added and canConnect is
                // forced true, so the CheckIfAnimCompleted call below shows the connect button at
                // once.
                FoundDeviceListScript.DeviceAddressList = new System.Collections.Generic.List<DeviceObject>();
                FoundDeviceListScript.DeviceAddressList.Add(new DeviceObject("", "Debug device"));
                CoreDesktop.canConnect = true;
                CheckIfAnimCompleted();
            } else
            {
                // Repeats every 3 s until GotPremissions cancels itself once all permissions are
                // present.
                InvokeRepeating("GotPremissions", 0f, 3f);
            }
        }

        /// <summary>
        /// Asks for at most one missing permission per tick, scan before connect, and rechecks on
        /// the next tick. Example: at 0 s scan is missing and gets requested; at 3 s connect is
        /// missing and gets requested; at 6 s both are granted, so the repeat is cancelled and
        /// Initialize runs.
        /// </summary>
        void GotPremissions()
        {
            string readPermission = "android.permission.BLUETOOTH_SCAN";
            string writePermission = "android.permission.BLUETOOTH_CONNECT";
            var javaClass = new AndroidJavaClass("com.CylafenMedicine.Telvomex.CylafenPlugin");

            // When the plugin reports that no runtime permissions are needed, the else branch
            // skips the checks and initialises at once.
            if (javaClass.CallStatic<bool>("NeedToAskPermissions"))
            {
                if (AndroidRuntimePermissions.CheckPermission(readPermission) != AndroidRuntimePermissions.Permission.Granted)
                {
                    Debug.Log("Requesting scan permission");
                    javaClass.CallStatic("RequestScanPermission");
                } else
                if (AndroidRuntimePermissions.CheckPermission(writePermission) != AndroidRuntimePermissions.Permission.Granted)
                {
                    Debug.Log("Requesting connect permission");
                    javaClass.CallStatic("RequestConnectPermission");
                } else
                {
                    Debug.Log("GOT ALL PERMISSIONS!");

                    CancelInvoke("GotPremissions");
                    Initialize();
                }
            } else
            {
                Debug.Log("No need to ask permissions!");
                CancelInvoke("GotPremissions");
                Initialize();
            }
        }

        private void CheckBluetoothEnabled()
        {
            CoreDesktop.self.GetComponent<CoordinatesLocator>().StartGettingCoords();
        }

        private void Initialize()
        {
            if (isInited)
                return;
            // The success callback checks isInited itself, so repeated callbacks start the scan
            // only once.
            BluetoothLEHardwareInterface.Initialize(true, false, () =>
            {
                if (!isInited)
                {
                    isInited = true;
                    isScanning = false;
                    Debug.Log("::::COMPLETED INIT! STARTING SCAN");
                    // Cancelling first leaves at most one DelayedScan pending; the same
                    // cancel-then-invoke pattern is used wherever a rescan is scheduled.
                    CancelInvoke("DelayedScan");
                    Invoke("DelayedScan", 0.3f);
                }

            }, (error) =>
            {

                BluetoothLEHardwareInterface.Log("BLE Error: " + error);
                Debug.Log("Cant init! BLE Error: " + error);
                isScanning = false;
                // On failure, initialisation is retried after 2 s and keeps retrying until it
                // succeeds.
                Invoke("Initialize", 2f);
            });
        }

        private void DelayedScan()
        {
            Scan();
        }
        /// <summary>
        /// Only calls CheckBluetoothEnabled; Scan repeats it every second until CompleteConnection
        /// cancels it.
        /// </summary>
        public void ResetScan()
        {
            CheckBluetoothEnabled();
        }

        void Scan()
        {
            // A scan never starts while one is running, a link is up or a connect is pending.
            if (isScanning)
                return;
            if (isConnected)
                return;
            if (isConnecting)
                return;
            isInvoking = false;
            Debug.Log("::::STARTING SCAN!");
            isScanning = true;
            // Each scan replaces the shared list, so devices from earlier scans are dropped and
            // curIndex goes back to 0.
            FoundDeviceListScript.DeviceAddressList = new System.Collections.Generic.List<DeviceObject>();
            GetComponent<MainMenuDesktop>().scanningLabel.text = Localization.Get("Scanning");
            curIndex = 0;
            InvokeRepeating("ResetScan", 1f, 1f);
            isCheckingConnect = false;
            BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(new string[] { ServiceGuid }, (address, name) =>
            {
                // Only names containing this substring are kept. Entries are matched by name, so a
                // known name gets its address refreshed rather than a second entry.
                if (name.Contains("Telvomex"))
                {
                    bool alreadyInList = false;
                    foreach (var item in FoundDeviceListScript.DeviceAddressList)
                    {
                        if (item.Name == name)
                        {
                            alreadyInList = true;
                            item.Name = name;
                            item.Address = address;
                            break;
                        }
                    }
                    if (!alreadyInList)
                    {
                        FoundDeviceListScript.DeviceAddressList.Add(new DeviceObject(address, name));
                    }
                    // The first match of a scan starts polling every 0.1 s for the animation flag
                    // before the connect button is shown.
                    if (!isCheckingConnect)
                    {
                        isCheckingConnect = true;
                        InvokeRepeating("CheckIfAnimCompleted", 0.1f, 0.1f);
                    }
                }
            }, null, false, true, 255);
        }

        /// <summary>
        /// Consumes CoreDesktop.canConnect by setting it false and cancels its own repeat, so the
        /// button and labels are set up once per flag raise.
        /// </summary>
        void CheckIfAnimCompleted()
        {
            if (CoreDesktop.canConnect)
            {
                CoreDesktop.canConnect = false;
                CancelInvoke("CheckIfAnimCompleted");
                Debug.Log("::TELVOMEX FOUND!");
                btnConnect.SetActive(true);
                GetComponent<MainMenuDesktop>().headerHintBottom.text = Localization.Get("intro 2 found");
                GetComponent<MainMenuDesktop>().scanningLabel.text = Localization.Get("Scan");
                GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("Connect_bt");
                if (deviceNameLabel != null)
                {
                    deviceNameLabel.text = FoundDeviceListScript.DeviceAddressList[curIndex].Name;
                    deviceNameLabel.gameObject.SetActive(true);
                    InvokeRepeating("UpdateDots", 1f, 1f);
                    UpdateDots();
                }
            }
        }

        /// <summary>
        /// The dots show only when more than one device is listed, since only then does
        /// ClickedChangeSelectedDevice have something to cycle through.
        /// </summary>
        public void UpdateDots()
        {
            if (FoundDeviceListScript.DeviceAddressList.Count > 1)
            {
                if (dots != null)
                    dots.SetActive(true);
            } else if (dots != null)
            {
                dots.SetActive(false);
            }
        }

        /// <summary>
        /// Cycles through the list with wrap-around. Example: with 3 devices and curIndex 2, the
        /// increment gives 3, which is reset to 0.
        /// </summary>
        public void ClickedChangeSelectedDevice()
        {
            curIndex++;
            Debug.Log("::Clicked ClickedChangeSelectedDevice. curIndex:" + curIndex.ToString());
            if (curIndex >= FoundDeviceListScript.DeviceAddressList.Count)
                curIndex = 0;
            if (deviceNameLabel != null)
                deviceNameLabel.text = FoundDeviceListScript.DeviceAddressList[curIndex].Name;
            if (FoundDeviceListScript.DeviceAddressList.Count > 1)
            {
                if (dots != null)
                    dots.SetActive(true);
            }
            else if (dots != null)
            {
                dots.SetActive(false);
            }
        }

        public void OnScanClick()
        {
            Debug.Log("Calling OnScanClick!");
            // Clicks made while a scan runs are ignored; otherwise the scan starts after 0.15 s,
            // and a pending start is replaced rather than doubled.
            if (!isScanning) {
                CancelInvoke("DelayedScan");
                Invoke("DelayedScan", 0.15f);
            }
        }

        public void ClickedSubscribe()
        {
            // Uses the device at curIndex and leaves the subscription open; ClickedUnsubscribe
            // does nothing.
            DeviceObject device = FoundDeviceListScript.DeviceAddressList[curIndex];
            BluetoothLEHardwareInterface.SubscribeCharacteristic(device.Address, ServiceGuid, SendGuid, (characteristic) =>
            {
                receivedLabel.text = ":: subscribed! :: ";
            }, (characteristic, bytes) =>
            {
                Debug.Log("device " + device.Address + " data received!");
                receivedLabel.text = Time.timeSinceLevelLoad.ToString() + ":: Received::  ";
                // Shows the first 11 payload bytes. A shorter payload throws partway through and
                // the exception is swallowed, so the label keeps what was added before it.
                // Example: 4 bytes a,b,c,d give "…:: Received::  a,b,c,d,".
                try
                {
                    receivedLabel.text += bytes[0].ToString() + ",";
                    receivedLabel.text += bytes[1].ToString() + ",";
                    receivedLabel.text += bytes[2].ToString() + ",";
                    receivedLabel.text += bytes[3].ToString() + ",";
                    receivedLabel.text += bytes[4].ToString() + ",";
                    receivedLabel.text += bytes[5].ToString() + ",";
                    receivedLabel.text += bytes[6].ToString() + ",";
                    receivedLabel.text += bytes[7].ToString() + ",";
                    receivedLabel.text += bytes[8].ToString() + ",";
                    receivedLabel.text += bytes[9].ToString() + ",";
                    receivedLabel.text += bytes[10].ToString();
                }
                catch
                {

                }
            });
        }

        public void ClickedRead()
        {
            ClickedSubscribe();
        }

        public void ClickedUnsubscribe()
        {
        }

        public void ClickedSendData()
        {
            // Writes to the first listed device, whatever curIndex is.
            DeviceObject device = FoundDeviceListScript.DeviceAddressList[0]; //device address
            // A 65-byte buffer with only the first 8 bytes set; the remaining 57 stay zero.
            byte[] bytes = new byte[65];
            bytes[0] = 0; bytes[1] = 0; bytes[2] = 1; bytes[3] = 0;
            bytes[4] = 1; bytes[5] = 1; bytes[6] = 0; bytes[7] = 3;
            BluetoothLEHardwareInterface.WriteCharacteristic(device.Address, ServiceGuid, WriteGuid, bytes, 65, true, (characteristic) =>
            {
                output.text = Time.timeSinceLevelLoad.ToString() + " ::data sent::";
                Debug.Log("device " + device.Address + " data sent!");
            });
        }

        public void ClickedDisconnect()
        {
            // The UI and gadget state are reset straight away, before the BLE disconnect finishes.
            if (GetComponent<MainMenuDesktop>().connecting != null)
            {
                GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("Connect_bt");
            }
            if (CoreDesktop.self.isBluetooth)
                GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();
            // Clears the identifiers of the selected gadget so that it no longer refers to the
            // device.
            GadgetElement selectedGadget = GetComponent<ClusterDesktop>().GetCurrentSingleSelected();
            if (selectedGadget != null)
            {
                selectedGadget.uid = "";
                selectedGadget.master_uid = "";
                selectedGadget.nAddress = 0;
            }
            GetComponent<ClusterDesktop>().ClearCurrentGadgets();

            Debug.Log("Clicked Disconnect");
            btnConnect.SetActive(false);
            isConnected = false;
            zeroScreen.SetActive(true);
            GetComponent<MainMenuDesktop>().scanningLabel.text = Localization.Get("Scan");
            GetComponent<MainMenuDesktop>().headerHintBottom.text = Localization.Get("intro 2 searching");
            ResetAnim();
            // The rescan is scheduled only from the disconnect callback, so when no device is
            // selected no DelayedScan is queued here.
            if (FoundDeviceListScript.selectedDevice != null)
            {
                BluetoothLEHardwareInterface.DisconnectPeripheral(FoundDeviceListScript.selectedDevice.Address, (disconnectAddress) => {

                    Debug.Log("Disconnected");
                    isScanning = false;
                    CancelInvoke("DelayedScan");
                    Invoke("DelayedScan", 0.3f);
                });
            }
            // Cleared at once; the callback above does not read this field, so this does not
            // affect it.
            FoundDeviceListScript.selectedDevice = null;
        }

        public void ClickedConnect()
        {
            Debug.Log("Clicked Connect");
            // The scan is stopped before the guards below, so even a click that is then ignored
            // ends scanning.
            BluetoothLEHardwareInterface.StopScan();

            if (isConnected)
                return;
            if (isConnecting)
                return;
            CancelInvoke("UpdateDots");
            isConnecting = true;
            // CompleteConnection runs after 0.15 s; if the link is still not up 7 s after the
            // click, CheckIfConnected treats the attempt as failed.
            Invoke("CompleteConnection", 0.15f);
            Invoke("CheckIfConnected", 7f);
        }

        /// <summary>
        /// Does the same teardown as the disconnect callback in CompleteConnection, then clears
        /// isConnecting and schedules a rescan. It does nothing once the connect has succeeded or
        /// been abandoned.
        /// </summary>
        void CheckIfConnected()
        {
            if (isConnecting && !isConnected)
            {
                isConnected = false;
                Debug.Log("Disconnected!");
                GadgetElement selectedGadget = GetComponent<ClusterDesktop>().GetCurrentSingleSelected();
                if (selectedGadget != null)
                {
                    selectedGadget.uid = "";
                    selectedGadget.master_uid = "";
                    selectedGadget.nAddress = 0;
                }
                GetComponent<ClusterDesktop>().ClearCurrentGadgets();
                btnConnect.SetActive(false);
                GetComponent<MainMenuDesktop>().scanningLabel.text = Localization.Get("Scan");
                GetComponent<MainMenuDesktop>().headerHintBottom.text = Localization.Get("intro 2 searching");
                ResetAnim();
                if (GetComponent<MainMenuDesktop>().connecting != null)
                {
                    GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("Connect_bt");
                }
                FoundDeviceListScript.selectedDevice = null;
                isConnecting = false;
                isScanning = false;
                zeroScreen.SetActive(true);
                CancelInvoke("DelayedScan");
                Invoke("DelayedScan", 0.3f);
            }
            
        }

        /// <summary>
        /// Restarts the connection animation and raises canConnect 3 s later; CheckIfAnimCompleted
        /// polls for that flag before it shows the connect button again.
        /// </summary>
        void ResetAnim()
        {
            CoreDesktop.self.animConnection.SetTrigger("Restart");
            Invoke("CallCanConnect", 3f);
        }

        void CallCanConnect()
        {
            CoreDesktop.canConnect = true;
        }

        void CompleteConnection()
        {
            // Stops the once-per-second ResetScan calls that Scan started.
            CancelInvoke("ResetScan");
            if (GetComponent<MainMenuDesktop>().connecting != null)
            {
                GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("trying to connect");
            }
            // Because isScanning is cleared here, the OnScanClick calls in the no-device branches
            // below always schedule a new scan.
            isScanning = false;
            if (FoundDeviceListScript.DeviceAddressList != null)
            {
                if (FoundDeviceListScript.DeviceAddressList.Count > 0)
                {
                    DeviceObject device = FoundDeviceListScript.DeviceAddressList[curIndex]; //device address
                    // Recorded before connecting so that ClickedDisconnect knows which address to
                    // drop.
                    FoundDeviceListScript.selectedDevice = device;
                    // Only the characteristic callback and the disconnect callback are supplied.
                    // The former marks the link as connected and hides zeroScreen, and the latter
                    // resets everything and schedules a rescan.
                    BluetoothLEHardwareInterface.ConnectToPeripheral(device.Address,null,null,
                  (address, service, characteristic) =>
                  {
                      isScanning = false;
                      isConnected = true;
                      isConnecting = false;
                      GetComponent<MainMenuDesktop>().scanningLabel.text = Localization.Get("Scan");
                      Debug.Log("Connected!");
                      zeroScreen.SetActive(false);
                  },
                  (disconnectedAddress) =>
                  {
                      isConnected = false;
                      Debug.Log("Disconnected!");
                      GadgetElement selectedGadget = GetComponent<ClusterDesktop>().GetCurrentSingleSelected();
                      if (selectedGadget != null)
                      {
                          selectedGadget.uid = "";
                          selectedGadget.master_uid = "";
                          selectedGadget.nAddress = 0;
                      }
                      GetComponent<ClusterDesktop>().ClearCurrentGadgets();
                      btnConnect.SetActive(false);
                      GetComponent<MainMenuDesktop>().scanningLabel.text = Localization.Get("Scan");
                      GetComponent<MainMenuDesktop>().headerHintBottom.text = Localization.Get("intro 2 searching");
                      ResetAnim();
                      if (GetComponent<MainMenuDesktop>().connecting != null)
                      {
                          GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("Connect_bt");
                      }
                      FoundDeviceListScript.selectedDevice = null;
                      isConnecting = false;
                      isScanning = false;
                      zeroScreen.SetActive(true);
                      if (CoreDesktop.self.isBluetooth)
                          GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();

                      CancelInvoke("DelayedScan");
                      Invoke("DelayedScan", 0.3f);
                  }
                  );
                    return;
                } else
                {
                    // An empty list (or, in the next branch, no list at all) hides the connect
                    // button, restarts scanning and releases the isConnecting guard.
                    btnConnect.SetActive(false);
                    OnScanClick();
                    isConnecting = false;
                    Debug.Log("No telvomex found! Scan more!");
                    if (GetComponent<MainMenuDesktop>().connecting != null)
                    {
                        GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("Connect_bt");
                    }
                }
            } else
            {
                btnConnect.SetActive(false);
                OnScanClick();
                isConnecting = false;
                Debug.Log("No telvomex found! Scan more!");
                if (GetComponent<MainMenuDesktop>().connecting != null)
                {
                    GetComponent<MainMenuDesktop>().connecting.text = Localization.Get("Connect_bt");
                }
            }
        }

        void StopScan()
        {
            BluetoothLEHardwareInterface.StopScan();
        }

        /// <summary>
        /// Stops the scan only once a link is up.
        /// </summary>
        void CheckCompleteScan()
        {
            if (isConnected)
            {
                StopScan();
                Debug.Log("::::CheckCompleteScan");
            }
        }
        /// <summary>
        /// Hides the connect button and returns 0 as success.
        /// </summary>
        public int Init()
        {
            btnConnect.SetActive(false);
            return 0;
        }

        public void Exit()
        {
        }

        /// <summary>
        /// Always returns a one-element array: "connected" while a link is up, otherwise an empty
        /// string. The result is always 0.
        /// </summary>
        public int List(ushort vid, ushort pid, out string[] serials) {
            serials = new string[1];
            if (isConnected)
            serials[0] = "connected";
            else
                serials[0] = "";
            return 0;
        }

        public int Open(ushort vid, ushort pid, string serial = "") {
            return 0;
        }
        public void Close() { }
        /// <summary>
        /// No data moves over these ITransacter calls: Write returns 1, and Read returns 1 with a
        /// zeroed 65-byte buffer.
        /// </summary>
        public int Write(byte[] bytes)
        {
            return 1;
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {
            bytes = new byte[65];
            return 1;
        }
    }

}

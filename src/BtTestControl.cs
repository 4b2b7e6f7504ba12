/*
 * Test buttons drive a Bluetooth LE session step by step: initialize, scan, pick a device,
 * connect, subscribe, write a status request and disconnect. Scan results go into the static
 * FoundDeviceListScript.DeviceAddressList, and curIndex selects one entry for the label and for
 * connecting. Connect stores that entry in FoundDeviceListScript.selectedDevice, and the
 * subscribe, status and disconnect handlers read it from there. Initialize must run before
 * scanning, and a scan must find a device before connect can do anything. Subscribe and status
 * refuse to run until a device is selected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BtTestControl : MonoBehaviour
{
    /// <summary>
    /// Position in the found-device list, shared by the label, the selection cycle and connect.
    /// </summary>
    private int curIndex = 0;
    
    public UILabel deviceNameLabel;

    public void ClickedInit()
    {
        BluetoothLEHardwareInterface.Initialize(true, false, () => {
            Debug.Log("::::COMPLETED INIT! STARTING SCAN");
        }, (error) => {
            Debug.Log("Cant init! BLE Error: " + error);
        });
    }

    public void ClickedScan()
    {

        Debug.Log("::::STARTING SCAN!");
        // Each scan starts a fresh list and resets the index, so curIndex never points past a list
        // from an earlier scan.
        FoundDeviceListScript.DeviceAddressList = new List <DeviceObject>();
        curIndex = 0;
        // Only peripherals advertising this service are reported; names without "Telvomex" are
        // ignored.
        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(new string[] { "9ad00001-ff26-11eb-9a03-0242ac130003" }, (address, name) => {
            if (name.Contains("Telvomex")) {
                // Devices are matched by name: a repeat sighting refreshes the stored address
                // instead of adding an entry, and two devices with the same name share one entry.
                bool isAlready = false;
                foreach(DeviceObject device in FoundDeviceListScript.DeviceAddressList) {
                    if(device.Name == name) {
                        isAlready = true;

                        device.Name = name;
                        device.Address = address;
                        break;
                    }
                }

                if(!isAlready) {
                    FoundDeviceListScript.DeviceAddressList.Add(new DeviceObject(address, name));
                }
            
                Debug.Log("::TELVOMEX FOUND! numDevices=" + FoundDeviceListScript.DeviceAddressList.Count);

                if (deviceNameLabel != null) {
                    // After a scan starts, curIndex is 0, so the label shows the first device
                    // found.
                    deviceNameLabel.text = FoundDeviceListScript.DeviceAddressList[curIndex].Name;
                }
            }

         
        }, null, false, true, 255);
    }

    public void ClickedStopScan()
    {
        Debug.Log("Clicked stop scan");
            BluetoothLEHardwareInterface.StopScan();
    }

    public void ClickedConnect()
    {
        Debug.Log("Clicked connect");
        if (FoundDeviceListScript.DeviceAddressList != null)
        {
            if (FoundDeviceListScript.DeviceAddressList.Count > 0)
            {
                    // Connects to whichever device the selection cycle last pointed at.
                    DeviceObject device = FoundDeviceListScript.DeviceAddressList[curIndex];
                	FoundDeviceListScript.selectedDevice = device;
                
                    // The connect and disconnect callbacks only log; selectedDevice is set before
                    // the connection is confirmed.
                    BluetoothLEHardwareInterface.ConnectToPeripheral(device.Address, null, null, (address, service, characteristic) => {
                        Debug.Log("CONNECTED!");
                    }, (disconnectedAddress) => {
                        Debug.Log("!!!Disconnected!");
                    });
            }
            else
            {
                Debug.Log("No telvomex found! Scan more!");
            }
        }
        else
        {
            Debug.Log("No telvomex found! Scan more!");
        }

    }

    public void ClickedSubscribe()
    {
        DeviceObject device = FoundDeviceListScript.selectedDevice;
        if (device == null) {
        Debug.Log("::: ERROR! CANT SUB! THE DEVICE IS NULL");
            return;
        }
        // Incoming notifications are only logged with their byte count; their content is not read.
        BluetoothLEHardwareInterface.SubscribeCharacteristic(device.Address, "9ad00001-ff26-11eb-9a03-0242ac130003", "9ad00003-ff26-11eb-9a03-0242ac130003", (characteristic) =>
        {
            Debug.Log("::Subscribed char");

        }, (characteristic, bytes) => {
            Debug.Log("Received callback from char!  bytes.length = " + bytes.Length);
        });
    }

    public void ClickedDisconnect()
    {
        Debug.Log("Clicked Disconnect");
        if (FoundDeviceListScript.selectedDevice != null) {
            BluetoothLEHardwareInterface.DisconnectPeripheral(FoundDeviceListScript.selectedDevice.Address, (disconnectAddress) => {
                Debug.Log("Disconnected");
                // The selection is cleared only once the disconnect callback fires.
                FoundDeviceListScript.selectedDevice = null;
            });
        }else {

            Debug.Log("cant disconnect!");
	             
        }
    }

    public void ClickedGetStatus()
    {
        DeviceObject device = FoundDeviceListScript.selectedDevice;
        if (device == null) {
            Debug.Log("::: ERROR! CANT SEND! THE DEVICE IS NULL");
            return;
        }

        // A 20-byte buffer: the first eight bytes are set and the rest stay zero, and all 20 are
        // written.
        byte[] dataToSend = new byte[20];
        dataToSend[0] = 0;
        dataToSend[1] = 0;
        dataToSend[2] = 1;
        dataToSend[3] = 0;
        dataToSend[4] = 1;
        dataToSend[5] = 1;
        dataToSend[6] = 0;
        dataToSend[7] = 3;

        BluetoothLEHardwareInterface.WriteCharacteristic(device.Address, "9ad00001-ff26-11eb-9a03-0242ac130003", "9ad00002-ff26-11eb-9a03-0242ac130003", dataToSend, 20, true, (characteristic) =>
        {
            Debug.Log("device " + device.Address + " data sent!");

        });

    }


    public void ClickedChangeSelectedDevice() {
        curIndex++;
        Debug.Log("::Clicked ClickedChangeSelectedDevice. curIndex:" + curIndex);
        // Wraps back to 0 past the last entry; with three devices the index runs 1, 2, 0.
        if(curIndex >= FoundDeviceListScript.DeviceAddressList.Count) {
            curIndex = 0;
        }

        // With an empty list there is no name to show.
        if (deviceNameLabel != null && FoundDeviceListScript.DeviceAddressList.Count > 0)
        {
            deviceNameLabel.text = FoundDeviceListScript.DeviceAddressList[curIndex].Name;
        }
    }
}

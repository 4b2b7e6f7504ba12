using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Bluetooth devices found by the last scan and the one chosen to connect to.
/// </summary>
public class FoundDeviceListScript : MonoBehaviour
{
    public static List<DeviceObject> DeviceAddressList = new List<DeviceObject>();
    public static DeviceObject selectedDevice;
}

public class DeviceObject
{
    public string Address;
    public string Name;

    public DeviceObject(string address, string name)
    {
        Address = address;
        Name = name;
    }
}

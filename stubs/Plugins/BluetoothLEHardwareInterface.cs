// Stand-in for the BluetoothLEHardwareInterface plug-in (no Bluetooth radio here): a central that reaches the simulated devices; callbacks come on engine frames.
using System;
using System.Collections.Generic;
using TelvomexDevice;
using UnityEngine;

/// <summary>
/// Simulates a BLE central against SimWorld's devices. Each open connection is a Link, keyed by the
/// name passed to ConnectToPeripheral, that holds the device, its disconnect callback and its
/// subscribed notify handlers. Every callback is deferred through EngineHost.Post, so a frame sent
/// with WriteCharacteristic comes back as queued notifications, not during the call.
/// </summary>
public static class BluetoothLEHardwareInterface
{
    class Link
    {
        public SimDevice device;
        public Action<string> disconnectAction;
        public readonly Dictionary<string, Action<string, byte[]>> notify = new Dictionary<string, Action<string, byte[]>>();
    }

    static bool initialized;
    static string[] scanServices;
    static Action<string, string> scanAction;
    static readonly Dictionary<string, Link> links = new Dictionary<string, Link>();

    static void Later(Action a)
    {
        EngineHost.Post(a);
    }

    // A new simulated world (SimWorld.Setup*) starts with no radio state of an earlier run.
    internal static void Reset()
    {
        initialized = false;
        scanServices = null;
        scanAction = null;
        links.Clear();
    }

    public static void Log(string message)
    {
        Debug.Log(message);
    }

    /// <summary>
    /// Unlike the real plug-in, errorAction is never called and the role flags are ignored, so
    /// initialization always succeeds.
    /// </summary>
    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
    {
        initialized = true;
        if (action != null)
            Later(action);
    }

    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action, Action<string, string, int, byte[]> actionAdvertisingInfo = null, bool rssiOnly = false, bool clearPeripheralList = true, int recordType = 0xFF)
    {
        if (!initialized)
            return;
        scanServices = serviceUUIDs;
        scanAction = action;
        foreach (SimDevice d in SimWorld.BleDevices)
            Advertise(d);
    }

    public static void StopScan()
    {
        scanAction = null;
    }

    // Reports one advertising device to the running scan, if it offers a service the scan asked for.
    internal static void Advertise(SimDevice d)
    {
        Action<string, string> action = scanAction;
        if (action == null || !d.Plugged || links.ContainsKey(d.BleAddress))
            return;
        if (scanServices != null && scanServices.Length > 0 && Array.IndexOf(scanServices, SimWorld.BleService) < 0)
            return;
        Later(() => { if (scanAction == action && d.Plugged) action(d.BleAddress, d.Name); });
    }

    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction = null)
    {
        SimDevice d = SimWorld.FindBle(name);
        if (d == null)
            return;
        if (!d.Plugged)
        {
            if (disconnectAction != null)
                Later(() => disconnectAction(name));
            return;
        }
        links[name] = new Link { device = d, disconnectAction = disconnectAction };
        Later(() =>
        {
            if (connectAction != null)
                connectAction(name);
            if (serviceAction != null)
                serviceAction(name, SimWorld.BleService);
            if (characteristicAction != null)
            {
                characteristicAction(name, SimWorld.BleService, SimWorld.BleWrite);
                characteristicAction(name, SimWorld.BleService, SimWorld.BleNotify);
            }
        });
    }

    public static void DisconnectPeripheral(string name, Action<string> action)
    {
        links.Remove(name);
        if (action != null)
            Later(() => action(name));
    }

    // The link of an unplugged device drops: its disconnect callback runs.
    internal static void DropLink(SimDevice d)
    {
        Link link;
        if (!links.TryGetValue(d.BleAddress, out link))
            return;
        links.Remove(d.BleAddress);
        if (link.disconnectAction != null)
            Later(() => link.disconnectAction(d.BleAddress));
    }

    public static void SubscribeCharacteristic(string name, string service, string characteristic, Action<string> notificationAction, Action<string, byte[]> action)
    {
        Link link;
        if (!links.TryGetValue(name, out link))
            return;
        link.notify[characteristic.ToLowerInvariant()] = action;
        if (notificationAction != null)
            Later(() => notificationAction(characteristic));
    }

    public static void WriteCharacteristic(string name, string service, string characteristic, byte[] data, int length, bool withResponse, Action<string> action)
    {
        Link link;
        if (!links.TryGetValue(name, out link) || !link.device.Plugged)
            return;
        if (characteristic.ToLowerInvariant() != SimWorld.BleWrite)
            return;
        List<byte[]> replies = SimWorld.BleWriteFrame(link.device, data);
        if (action != null)
            Later(() => action(characteristic));
        Action<string, byte[]> notify;
        if (replies == null || !link.notify.TryGetValue(SimWorld.BleNotify, out notify))
            return;
        foreach (byte[] frame in replies)
            Later(() => { if (links.ContainsKey(name)) notify(SimWorld.BleNotify, frame); });
    }
}

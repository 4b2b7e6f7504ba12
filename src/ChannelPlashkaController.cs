using UnityEngine;

/// <summary>
/// One channel's assay type in the options; a click steps to the next type.
/// </summary>
public class ChannelPlashkaController : MonoBehaviour
{
    public UILabel txt;

    // The types a channel can carry, in the order a click steps through them.
    static readonly MainDataStorage.CompletedTests.AnalizType[] types =
    {
        MainDataStorage.CompletedTests.AnalizType.none,
        MainDataStorage.CompletedTests.AnalizType.IPC,
        MainDataStorage.CompletedTests.AnalizType.covid,
        MainDataStorage.CompletedTests.AnalizType.fluA,
        MainDataStorage.CompletedTests.AnalizType.fluB
    };

    MainDataStorage.CompletedTests.AnalizType current = MainDataStorage.CompletedTests.AnalizType.none;

    internal void SetCurrent(MainDataStorage.CompletedTests.AnalizType type)
    {
        current = type;
        txt.text = TestPlaskDesktop.GetName(current);
    }

    internal MainDataStorage.CompletedTests.AnalizType GetCurrent()
    {
        return current;
    }

    public void Clicked()
    {
        int index = System.Array.IndexOf(types, current);
        SetCurrent(types[(index + 1) % types.Length]);
    }
}

using UnityEngine;

/// <summary>
/// The colour legends of the single device charts, one a channel: red 1, yellow 2, blue 3, green 4.
/// </summary>
public class NewLegendController : MonoBehaviour
{
    public UILabel leg_red, leg_yellow, leg_blue, leg_green;

    /// <summary>
    /// Shows a legend for each channel whose type is in use. Cubes carry IPC and covid only.
    /// </summary>
    internal void SetupLegends(bool isIpcCovid)
    {
        var type1 = MainDataStorage.self.basicParamsData.type1;
        var type2 = MainDataStorage.self.basicParamsData.type2;
        var type3 = MainDataStorage.self.basicParamsData.type3;
        var type4 = MainDataStorage.self.basicParamsData.type4;
        if (isIpcCovid)
        {
            type1 = MainDataStorage.CompletedTests.AnalizType.IPC;
            type2 = MainDataStorage.CompletedTests.AnalizType.covid;
            type3 = MainDataStorage.CompletedTests.AnalizType.none;
            type4 = MainDataStorage.CompletedTests.AnalizType.none;
        }
        SetLegend(leg_red, type1);
        SetLegend(leg_yellow, type2);
        SetLegend(leg_blue, type3);
        SetLegend(leg_green, type4);
    }

    void SetLegend(UILabel leg, MainDataStorage.CompletedTests.AnalizType type)
    {
        leg.gameObject.SetActive(type != MainDataStorage.CompletedTests.AnalizType.none);
        leg.text = TestPlaskDesktop.GetName(type);
    }
}

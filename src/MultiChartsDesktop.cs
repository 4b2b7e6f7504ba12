/*
 * Lays out one chart per gadget element under cont and runs a four-color legend whose on/off state
 * is static and shared by all instances. Init must run first, because it creates the dictionaries
 * the other methods use. Show adds a chart for an element that has enough points and returns what
 * its SetData returns. FinalizeElement later passes a max value to all four lines of that chart,
 * and ResetElement or ResetData clear the uid map between runs. DisplayLegendsAndData picks the
 * legend's analysis types from the cube and pad counts, and legend or toggle clicks ask
 * ClusterDesktop to redraw every chart.
 */
using System.Collections.Generic;
using UnityEngine;
using TelvoMex;

/// <summary>
/// Implement a multiline graph using a <see cref="LineRenderer"/>.
/// </summary>
public class MultiChartsDesktop : MonoBehaviour {

    public GameObject chartsElement;

    List<GameObject> charts;

    /// <summary>
    /// Maps an element uid to its chart object. Show uses Add, so showing the same uid twice
    /// without a reset throws on the duplicate key.
    /// </summary>
    Dictionary<string, GameObject> uidToChart;

    Dictionary<string, bool> assignedElements;

    public GameObject cont;
    public UIToggle rawToggle;  
    public UIToggle rawToggleMain;
    public GameObject redLeg, greenLeg, blueLeg, yellowLeg;
    public UILabel redText, greenText, blueText, yellowText;

    public UILabel multiMax;       

    /// <summary>
    /// Static, so every instance shares one on/off state per color, and any instance running Init
    /// sets all four back to on.
    /// </summary>
    public static Dictionary<string, bool> legStatus;

    public bool isMulti;
    public TimeControl tcontrol;

    internal bool isCubes;
    public UIGrid legGrid;
    public GameObject selectDeviceTypePanel;

    public void Init() {
        charts = new List<GameObject>();
        uidToChart = new Dictionary<string, GameObject>();
        assignedElements = new Dictionary<string, bool>();

        legStatus = new Dictionary<string, bool>() {
                {"red", true}, { "green", true}, { "blue", true}, { "yellow", true}
            };
    }

    public void GotPoints() {

    }

    /// <summary>
    /// Types that no case lists fall back to the "none" text.
    /// </summary>
    internal void SetTypeNameLabel(MainDataStorage.CompletedTests.AnalizType type, UILabel myLabel) {
        switch (type) {
            case MainDataStorage.CompletedTests.AnalizType.none:
                myLabel.text = Localization.Get("none", true);
                break;
            case MainDataStorage.CompletedTests.AnalizType.fluA:
                myLabel.text = Localization.Get("fluA", true);
                break;
            case MainDataStorage.CompletedTests.AnalizType.fluB:
                myLabel.text = Localization.Get("fluB", true);
                break;
            case MainDataStorage.CompletedTests.AnalizType.covid:
                myLabel.text = Localization.Get("covid", true);
                break;
            case MainDataStorage.CompletedTests.AnalizType.IPC:
                myLabel.text = Localization.Get("ipc", true);
                break;
            default:
                myLabel.text = Localization.Get("none", true);
                break;
        }
    }

    /// <summary>
    /// Hides the mapped charts, starts a fresh map and destroys every child of cont. The raw toggle
    /// is shown only in debug mode and is set from the static DetailsDesktop.isRaw.
    /// </summary>
    public void ResetElement() {

        foreach (var item in uidToChart) {
            item.Value.SetActive(false);
        }
        uidToChart = new Dictionary<string, GameObject>();

        NGUITools.DestroyChildren(cont.transform);
        rawToggle.gameObject.SetActive(OptionsDesktop.isDebug);
        rawToggle.value = DetailsDesktop.isRaw;          
    }

    /// <summary>
    /// Valid input is only cubes or only pads. A mix, or none of either, hides the legend, shows
    /// the device-type panel, hides every line of every chart and returns. For example, 2 cubes and
    /// 0 pads use the cube types.
    /// </summary>
    internal void DisplayLegendsAndData(int numCubes, int numPads) {
        legGrid.gameObject.SetActive(true);
        selectDeviceTypePanel.SetActive(false);

        if (numCubes > 0 && numPads == 0) {
            isCubes = true;
        }
        else if (numCubes == 0 && numPads > 0) {
            isCubes = false;
        }
        else {
            legGrid.gameObject.SetActive(false);
            selectDeviceTypePanel.SetActive(true);
            // A local all-off map is used, so legStatus keeps its values for a later valid call.
            var hiddenStatus = new Dictionary<string, bool>() {
                {"red", false}, { "green", false}, { "blue", false}, { "yellow", false}
            };
            foreach (var item in uidToChart) {
                item.Value.GetComponent<ChartsManager>().SetChartsVisible(hiddenStatus);
            }
            return;
        }

        var type1 = MainDataStorage.self.basicParamsData.type1;
        var type2 = MainDataStorage.self.basicParamsData.type2;
        var type3 = MainDataStorage.self.basicParamsData.type3;
        var type4 = MainDataStorage.self.basicParamsData.type4;

        // Cubes use fixed types: red IPC, yellow covid, blue and green none. Pads use the types
        // stored in the basic params.
        if (isCubes) {
            type1 = MainDataStorage.CompletedTests.AnalizType.IPC;
            type2 = MainDataStorage.CompletedTests.AnalizType.covid;
            type3 = MainDataStorage.CompletedTests.AnalizType.none;
            type4 = MainDataStorage.CompletedTests.AnalizType.none;
        }

        SetTypeNameLabel(type1, redText);
        SetTypeNameLabel(type2, yellowText);
        SetTypeNameLabel(type3, blueText);
        SetTypeNameLabel(type4, greenText);

        redLeg.SetActive(true);
        greenLeg.SetActive(true);
        blueLeg.SetActive(true);
        yellowLeg.SetActive(true);

        // These checks only turn colors off. A color turned off here stays off in legStatus, even
        // if a later call has a type for it, until Init runs or ClickedLegend flips it.
        if (type1 == MainDataStorage.CompletedTests.AnalizType.none) {
            legStatus["red"] = false;
            redLeg.SetActive(false);
        }
        if (type2 == MainDataStorage.CompletedTests.AnalizType.none) {
            legStatus["yellow"] = false;
            yellowLeg.SetActive(false);
        }
        if (type3 == MainDataStorage.CompletedTests.AnalizType.none) {
            legStatus["blue"] = false;
            blueLeg.SetActive(false);
        }
        if (type4 == MainDataStorage.CompletedTests.AnalizType.none) {
            legStatus["green"] = false;
            greenLeg.SetActive(false);
        }

        legGrid.Reposition();
        DisplayLegButtons();
    }

    /// <summary>
    /// Colors that are off are drawn at 0.2 alpha, and legStatus is then applied to every mapped
    /// chart.
    /// </summary>
    private void DisplayLegButtons() {
        SetLegColor(redLeg, legStatus["red"]);
        SetLegColor(greenLeg, legStatus["green"]);
        SetLegColor(blueLeg, legStatus["blue"]);
        SetLegColor(yellowLeg, legStatus["yellow"]);

        foreach (var item in uidToChart) {
            item.Value.GetComponent<ChartsManager>().SetChartsVisible(legStatus);
        }
    }

    private void SetLegColor(GameObject selectedLeg, bool isOn) {
        if (isOn) {
            selectedLeg.GetComponent<UISprite>().alpha = 1f;
        }
        else {
            selectedLeg.GetComponent<UISprite>().alpha = 0.2f;
        }
    }

    /// <summary>
    /// leg must be one of the four color keys, or the indexer throws. The redraw goes through
    /// ClusterDesktop, not DisplayLegButtons.
    /// </summary>
    public void ClickedLegend(string leg) {
        legStatus[leg] = !legStatus[leg];

        GetComponent<ClusterDesktop>().ShowAllCharts();
    }

    /// <summary>
    /// Writes the toggle into the static DetailsDesktop.isRaw and rebuilds the working data before
    /// the redraw, so the charts use the chosen data.
    /// </summary>
    public void ClickedToggleButton() {

        DetailsDesktop.isRaw = rawToggle.value;

        CoreDesktop.self.GetComponent<SelectedDeviceDesktop>().UpdateWorkingData();

        GetComponent<ClusterDesktop>().ShowAllCharts();
    }

    /// <summary>
    /// A chart is made only when the element has more than 8 points. Otherwise nothing is added and
    /// 0 is returned.
    /// </summary>
    internal float Show(GadgetElement item) {
        GameObject myChart = null;
        if (item.CurTest != null && item.CurTest.sample != null && item.CurTest.sample.Points != null && item.CurTest.sample.Points.Length > 8) {
                myChart = NGUITools.AddChild(cont, chartsElement);
                myChart.SetActive(true);
                uidToChart.Add(item.uid, myChart);
            return myChart.GetComponent<ChartsManager>().SetData(item);
        }
        return 0f;
    }

    /// <summary>
    /// Only forgets the uid map. Chart objects already under cont stay there.
    /// </summary>
    internal void ResetData() {
        uidToChart.Clear();
    }

    /// <summary>
    /// Turns the mouse position into a world point at the near clip plane with z set to 0. It then
    /// checks every point of all four lines in each chart. The nearest point selects its chart's
    /// uid only when it is closer than 2 world units, and points at 999 or more are never
    /// considered.
    /// </summary>
    public void ClickedCharts()
    {
        float closestDist = 999f;
        GameObject closestLine = null;
        string uid = "";

        Camera camera = CoreDesktop.self.interface_camera;

        Vector3 mousePosition = Input.mousePosition;
        float z = camera.nearClipPlane;
        Vector3 screenPos = new Vector3(mousePosition.x, mousePosition.y, z);
        Vector3 worldPosition = camera.ScreenToWorldPoint(screenPos);
        worldPosition.z = 0;

        int counter = 0;
        foreach (var item in uidToChart)
        {
            GameObject[] gObjs = new GameObject[] {
                    item.Value.GetComponent<ChartsManager>().red.gameObject,
                    item.Value.GetComponent<ChartsManager>().blue.gameObject,
                    item.Value.GetComponent<ChartsManager>().yellow.gameObject,
                    item.Value.GetComponent<ChartsManager>().green.gameObject
                };

            foreach (GameObject lineObject in gObjs)
            {
                LineRenderer lineRendererTest = lineObject.GetComponent<LineRenderer>();
                if (lineRendererTest != null)
                {
                    Vector3[] vectorPositions = new Vector3[lineRendererTest.positionCount];
                    lineRendererTest.GetPositions(vectorPositions);

                    foreach (var p in vectorPositions)
                    {
                        // Treats each stored position as local to the line's transform and
                        // converts it to world space before measuring.
                        Vector3 point1 = lineRendererTest.transform.TransformPoint(p);

                        float distF = Vector3.Distance(worldPosition, point1);
                        if (distF < closestDist)
                        {
                            closestLine = lineRendererTest.gameObject;
                            closestDist = distF;
                            uid = item.Key;
                        }
                    }
                }
            }
            counter++;
        }

        if (closestDist < 2f && closestLine != null)
        {
            Debug.Log("closestDist = " + closestDist + " and closestLine = " + closestLine.name);
            GetComponent<ClusterDesktop>().SelectElementByUID(uid);
        }
    }

    /// <summary>
    /// Elements that Show skipped have no chart and return here. multiMax shows the last max passed
    /// in.
    /// </summary>
    internal void FinalizeElement(GadgetElement item, float max) {
        if (!uidToChart.ContainsKey(item.uid)) {
            return;
        }
        var selectedElem = uidToChart[item.uid];
        selectedElem.GetComponent<ChartsManager>().red.FinalizeData(max);
        selectedElem.GetComponent<ChartsManager>().blue.FinalizeData(max);
        selectedElem.GetComponent<ChartsManager>().green.FinalizeData(max);
        selectedElem.GetComponent<ChartsManager>().yellow.FinalizeData(max);

        if (multiMax != null) {
            multiMax.text = max.ToString();
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

public class ClusterDesktop : MonoBehaviour
{
    public ClusterColumn[] clusters;

    private Dictionary<string, GadgetElement> currentGadgets;

    public static ClusterDesktop self;

    private List<GadgetElement> selectedGadgets;

    public GameObject unassigDetected;

    public GameObject bStartAll;
    public GameObject bStopAll;
    public GameObject bConfirmStopAll;

    public GraphDataLowLevel treshholdGraph;

    private int multiCounter;

    internal int maxPoints;

    public void Init()
    {
        Debug.Log("Init clusterDesktop");
        self = this;
        bStopAll.SetActive(false);
        bStartAll.SetActive(false);
        bConfirmStopAll.SetActive(false);
        // The confirm and stop buttons are reset to the same width of 274 so a tween that was cut
        // off midway does not leave them a different size.
        bConfirmStopAll.GetComponent<UISprite>().width = 274;
        bStopAll.GetComponent<UISprite>().width = 274;
        unassigDetected.SetActive(false);
        selectedGadgets = new List<GadgetElement>();
        currentGadgets = new Dictionary<string, GadgetElement>();
        // Column headers come from this table by index, so Init assumes clusters has at most 12
        // columns; a thirteenth would index past the end.
        string[] array = new string[12]
        {
            "A",
            "B",
            "C",
            "D",
            "E",
            "F",
            "G",
            "H",
            "I",
            "J",
            "K",
            "L"
        };
        for (int i = 0; i < clusters.Length; i++)
        {
            ClusterColumn col = clusters[i];
            col.myParentSerial = "";
            col.columnHeader.text = array[i];
            GadgetElement[] gadgets = col.gadgets;
            foreach (GadgetElement gadgetElement in gadgets)
            {
                gadgetElement.SetOffline();
                // Dragging is switched off outside Bluetooth mode, so slots can only be rearranged
                // over Bluetooth.
                if (!CoreDesktop.self.isBluetooth)
                {
                    gadgetElement.DisableDrag();
                }
                gadgetElement.uid = "";
                gadgetElement.master_uid = "";
                gadgetElement.nAddress = 0;
                gadgetElement.isAssigned = false;
                // With auto positioning off, empty slots show as unassigned until saved
                // assignments fill them below.
                if (!MainDataStorage.self.basicParamsData.autoPosition)
                {
                    gadgetElement.SetUnassigned();
                }
            }
        }
        List<string> list = new List<string>();
        if (!MainDataStorage.self.basicParamsData.autoPosition)
        {
            foreach (MainDataStorage.GadgetData assignedGadget in MainDataStorage.self.progress.assignedGadgets)
            {
                // A saved position of -1 marks an entry that was never placed. Its whole master
                // group is queued for removal rather than indexed, which would throw.
                if (assignedGadget.positionInCluster == -1)
                {
                    Debug.Log("::ERROR! Got -1 cur gadget! Resetting cluster");
                    if (!list.Contains(assignedGadget.master_uid))
                    {
                        list.Add(assignedGadget.master_uid);
                    }
                    continue;
                }
                // clusterPosition is used without a range check, so an out-of-range value throws
                // here, outside the try below, and aborts Init.
                ClusterColumn clusterColumn = clusters[assignedGadget.clusterPosition];
                // The catch absorbs a bad positionInCluster and queues the unit's master group for
                // removal so the next pass can rebuild without it.
                try
                {
                    clusterColumn.gadgets[assignedGadget.positionInCluster].SetAssigned();
                    clusterColumn.gadgets[assignedGadget.positionInCluster].isAssigned = true;
                    clusterColumn.gadgets[assignedGadget.positionInCluster].uid = assignedGadget.uid;
                    clusterColumn.gadgets[assignedGadget.positionInCluster].master_uid = assignedGadget.master_uid;
                    // The column takes the serial of the last assigned unit written into it. Later
                    // lookups by master serial match columns through this field.
                    clusterColumn.myParentSerial = assignedGadget.master_uid;
                }
                catch
                {
                    if (!list.Contains(assignedGadget.master_uid))
                    {
                        list.Add(assignedGadget.master_uid);
                    }
                    Debug.LogError("*****Error! col.gadgets[item.positionInCluster].SetAssigned();" + assignedGadget.clusterPosition + "_" + assignedGadget.positionInCluster);
                }
            }
            if (list.Count > 0)
            {
                // The list is copied and then cleared so it can be refilled in place. Every saved
                // unit sharing a failing master_uid is dropped, not just the bad entry, so a whole
                // cluster is reset at once.
                MainDataStorage.GadgetData[] array2 = new MainDataStorage.GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                MainDataStorage.self.progress.assignedGadgets.CopyTo(array2);
                MainDataStorage.self.progress.assignedGadgets.Clear();
                MainDataStorage.GadgetData[] array3 = array2;
                foreach (MainDataStorage.GadgetData gadgetData in array3)
                {
                    if (!list.Contains(gadgetData.master_uid))
                    {
                        MainDataStorage.self.progress.assignedGadgets.Add(gadgetData);
                    }
                }
                MainDataStorage.self.SaveGameProgress();
                // Init runs again on the pruned list, which rebuilds every column from scratch.
                // Each pass removes at least one master_uid, so the recursion ends once no saved
                // entry fails.
                Init();
            }
        }
    }

    public void SelectAll()
    {
        if (currentGadgets.Count == 0)
        {
            return;
        }
        // Clicking again when everything is already selected counts as a toggle and clears the
        // selection.
        if (currentGadgets.Count > selectedGadgets.Count)
        {
            foreach (KeyValuePair<string, GadgetElement> current in currentGadgets)
            {
                if (!selectedGadgets.Contains(current.Value))
                {
                    selectedGadgets.Add(current.Value);
                    current.Value.Select();
                }
            }
            if (selectedGadgets.Count == 1)
            {
                GetComponent<SelectedDeviceDesktop>().Show();
                GetComponent<SelectedDeviceDesktop>().ShowSingle();
                GetComponent<SelectedDeviceDesktop>().SetData(selectedGadgets[0], _isDisplayError: false);
            }
            else if (selectedGadgets.Count > 1)
            {
                GetComponent<SelectedDeviceDesktop>().Show();
                GetComponent<SelectedDeviceDesktop>().ShowMulti();
                ShowAllCharts();
            }
        }
        else
        {
            DeselectAll();
        }
    }

    public void SelectAllTelvomexs()
    {
        SelectDevicesByType(false);
        // The grid is repositioned after a delay of 0.3 seconds so NGUI has laid out the updated
        // panel first.
        Invoke("GridUpdater", 0.3f);
    }

    public void SelectAllCubes()
    {
        SelectDevicesByType(true);
        Invoke("GridUpdater", 0.3f);
    }

    public UIGrid gridToUpdate;
    private void GridUpdater()
    {
        gridToUpdate.Reposition();
    }

    /// <summary>
    /// Despite the name, this removes units from the current selection. showCubes true drops units
    /// that are not type 1, and false drops type 1 units. It never adds units.
    /// </summary>
    public void SelectDevicesByType(bool showCubes)
    {
        List<GadgetElement> list = new List<GadgetElement>();
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            bool flag = false;
            if (CoreDesktop.self.dictOfType.ContainsKey(selectedGadget.uid) && CoreDesktop.self.dictOfType[selectedGadget.uid] == 1)
            {
                flag = true;
            }
            if (showCubes)
            {
                if (!flag)
                {
                    list.Add(selectedGadget);
                }
            }
            else if (flag)
            {
                list.Add(selectedGadget);
            }
        }
        foreach (GadgetElement item in list)
        {
            item.Deselect();
            // Units are matched by uid rather than by reference, and only the first match is
            // removed.
            foreach (GadgetElement selectedGadget2 in selectedGadgets)
            {
                if (selectedGadget2.uid == item.uid)
                {
                    selectedGadgets.Remove(selectedGadget2);
                    break;
                }
            }
        }
        if (selectedGadgets.Count == 1)
        {
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowSingle();
            GetComponent<SelectedDeviceDesktop>().SetData(selectedGadgets[0], _isDisplayError: false);
        }
        else if (selectedGadgets.Count > 1)
        {
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowMulti();
            ShowAllCharts();
        }
    }

    /// <summary>
    /// Toggles a column. If any online unit in it was unselected, the whole column is added.
    /// Without Left Ctrl, units in other columns are dropped. If all were already selected, Left
    /// Ctrl deselects just this column and otherwise clears everything.
    /// </summary>
    public void SelectColumn(ClusterColumn col)
    {
        bool flag = false;
        foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
        {
            if (!currentGadget.Value.isOnline)
            {
                continue;
            }
            // Columns are matched by master serial, so units whose master serial equals a column's
            // stored serial are treated as part of it.
            if (currentGadget.Value.master_uid == col.myParentSerial)
            {
                if (!currentGadget.Value.isSelected)
                {
                    flag = true;
                    if (!selectedGadgets.Contains(currentGadget.Value))
                    {
                        selectedGadgets.Add(currentGadget.Value);
                        currentGadget.Value.Select();
                    }
                }
                continue;
            }
            if (currentGadget.Value.isSelected && selectedGadgets.Contains(currentGadget.Value) && !Input.GetKey(KeyCode.LeftControl))
            {
                selectedGadgets.Remove(currentGadget.Value);
                currentGadget.Value.Deselect();
            }
        }
        if (!flag)
        {
            if (!Input.GetKey(KeyCode.LeftControl))
            {
                DeselectAll();
            }
            else
            {
                foreach (KeyValuePair<string, GadgetElement> currentGadget2 in currentGadgets)
                {
                    if (currentGadget2.Value.isOnline && currentGadget2.Value.master_uid == col.myParentSerial && currentGadget2.Value.isSelected && selectedGadgets.Contains(currentGadget2.Value))
                    {
                        selectedGadgets.Remove(currentGadget2.Value);
                        currentGadget2.Value.Deselect();
                    }
                }
            }
        }
        if (selectedGadgets.Count == 1)
        {
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowSingle();
            GetComponent<SelectedDeviceDesktop>().SetData(selectedGadgets[0], _isDisplayError: false);
        }
        else if (selectedGadgets.Count > 1)
        {
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowMulti();
            ShowAllCharts();
        }
        else
        {
            DeselectAll();
        }
    }

    /// <summary>
    /// Works like SelectColumn, with rows matched on positionInCluster. Only Left Ctrl is checked,
    /// while ClickedGadget also accepts Right Ctrl.
    /// </summary>
    public void SelectRow(int rowNum)
    {
        bool flag = false;
        foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
        {
            if (!currentGadget.Value.isOnline)
            {
                continue;
            }
            if (currentGadget.Value.positionInCluster == rowNum)
            {
                if (!currentGadget.Value.isSelected)
                {
                    flag = true;
                    if (!selectedGadgets.Contains(currentGadget.Value))
                    {
                        selectedGadgets.Add(currentGadget.Value);
                        currentGadget.Value.Select();
                    }
                }
                continue;
            }
            if (currentGadget.Value.isSelected && selectedGadgets.Contains(currentGadget.Value) && !Input.GetKey(KeyCode.LeftControl))
            {
                selectedGadgets.Remove(currentGadget.Value);
                currentGadget.Value.Deselect();
            }
        }
        if (!flag)
        {
            if (!Input.GetKey(KeyCode.LeftControl))
            {
                DeselectAll();
            }
            else
            {
                foreach (KeyValuePair<string, GadgetElement> currentGadget2 in currentGadgets)
                {
                    if (currentGadget2.Value.isOnline && currentGadget2.Value.positionInCluster == rowNum && currentGadget2.Value.isSelected && selectedGadgets.Contains(currentGadget2.Value))
                    {
                        selectedGadgets.Remove(currentGadget2.Value);
                        currentGadget2.Value.Deselect();
                    }
                }
            }
        }
        if (selectedGadgets.Count == 1)
        {
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowSingle();
            GetComponent<SelectedDeviceDesktop>().SetData(selectedGadgets[0], _isDisplayError: false);
        }
        else if (selectedGadgets.Count > 1)
        {
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowMulti();
            ShowAllCharts();
        }
        else
        {
            DeselectAll();
        }
    }

    /// <summary>
    /// Clearing goes through a full Init, which wipes every slot's uid and address, then removes
    /// the charts.
    /// </summary>
    public void ClearCurrentGadgets()
    {
        Init();
        GetComponent<SelectedDeviceDesktop>().ClearGraphs();
    }

    internal GadgetElement GetCurrentSingleSelected()
    {
        if (selectedGadgets.Count == 0)
        {
            return null;
        }
        return selectedGadgets[0];
    }

    /// <summary>
    /// With Ctrl held, the clicked unit is toggled. Otherwise a click replaces the selection, and
    /// clicking the only selected unit clears it.
    /// </summary>
    public void ClickedGadget(GadgetElement el)
    {
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            if (!el.isSelected)
            {
                el.Select();
                selectedGadgets.Add(el);
            }
            else
            {
                el.Deselect();
                selectedGadgets.Remove(el);
            }
            if (selectedGadgets.Count == 1)
            {
                GetComponent<SelectedDeviceDesktop>().Show();
                GetComponent<SelectedDeviceDesktop>().ShowSingle();
                GetComponent<SelectedDeviceDesktop>().SetData(el, _isDisplayError: false);
            }
            else if (selectedGadgets.Count > 1)
            {
                GetComponent<SelectedDeviceDesktop>().ShowMulti();
                ShowAllCharts();
            }
            else
            {
                GetComponent<SelectedDeviceDesktop>().Hide();
            }
            return;
        }
        bool flag = true;
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            if (selectedGadget == el && selectedGadgets.Count == 1)
            {
                flag = false;
            }
            selectedGadget.Deselect();
        }
        // A new list is built rather than calling Clear, so callers that kept the old list still
        // hold the old contents.
        selectedGadgets = new List<GadgetElement>();
        if (flag)
        {
            selectedGadgets.Add(el);
            el.Select();
            GetComponent<SelectedDeviceDesktop>().Show();
            GetComponent<SelectedDeviceDesktop>().ShowSingle();
            GetComponent<SelectedDeviceDesktop>().SetData(el, _isDisplayError: false);
        }
        else
        {
            GetComponent<SelectedDeviceDesktop>().Hide();
        }
        GetComponent<SelectedDeviceDesktop>().toplevel_grid.Reposition();
        GetComponent<SelectedDeviceDesktop>().MinigridReposition();
    }

    /// <summary>
    /// Builds the combined chart. The vertical scale is the largest value from any selected unit,
    /// but never below the threshold, so the threshold line always stays in view.
    /// </summary>
    internal void ShowAllCharts()
    {
        GetComponent<SelectedDeviceDesktop>().mcharts.ResetElement();
        float num = 0f;
        maxPoints = 0;
        int num2 = 0;
        int num3 = 0;
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            // maxPoints sets the shared time axis to the longest recording among the selected
            // units.
            if (selectedGadget.deviceStatus.uCntPoints > maxPoints)
            {
                maxPoints = selectedGadget.deviceStatus.uCntPoints;
            }
            // Units missing from the type table count as type other than 1, the same as units of
            // type 0.
            if (CoreDesktop.self.dictOfType.ContainsKey(selectedGadget.uid))
            {
                if (CoreDesktop.self.dictOfType[selectedGadget.uid] == 1)
                {
                    num2++;
                }
                else
                {
                    num3++;
                }
            }
            else
            {
                num3++;
            }
        }
        GetComponent<MultiChartsDesktop>().tcontrol.SetTime(maxPoints);
        foreach (GadgetElement selectedGadget2 in selectedGadgets)
        {
            float num4 = GetComponent<SelectedDeviceDesktop>().DisplayMultiCharts(selectedGadget2);
            if (num4 > num)
            {
                num = num4;
            }
        }
        if (MainDataStorage.self.basicParamsData.treshhold > num)
        {
            num = MainDataStorage.self.basicParamsData.treshhold;
        }
        foreach (GadgetElement selectedGadget3 in selectedGadgets)
        {
            GetComponent<SelectedDeviceDesktop>().mcharts.FinalizeElement(selectedGadget3, num);
        }
        if (OptionsDesktop.curAlgor == AlgorithmManager.AlgoType.HardwareAlgPhoton)
        {
            if (num < MainDataStorage.self.basicParamsData.treshhold)
            {
                num = MainDataStorage.self.basicParamsData.treshhold;
            }
            if (treshholdGraph != null)
            {
                treshholdGraph.gameObject.SetActive(value: true);
                // Only the Y value of the first point is used to draw the threshold. The other
                // points stay at zero.
                TelvoMex.Point[,] output = new TelvoMex.Point[1, 4]
                {
                    {
                        new TelvoMex.Point
                        {
                            X = 0.0,
                            Y = MainDataStorage.self.basicParamsData.treshhold,
                            RawY = 0.0
                        },
                        new TelvoMex.Point
                        {
                            X = 0.0,
                            Y = 0.0,
                            RawY = 0.0
                        },
                        new TelvoMex.Point
                        {
                            X = 0.0,
                            Y = 0.0,
                            RawY = 0.0
                        },
                        new TelvoMex.Point
                        {
                            X = 0.0,
                            Y = 0.0,
                            RawY = 0.0
                        }
                    }
                };
                treshholdGraph.SetData(output, 0, 20, DetailsDesktop.isRaw, _isTreshhold: true);
                treshholdGraph.FinalizeData(num);
            }
        }
        else if (treshholdGraph != null)
        {
            treshholdGraph.gameObject.SetActive(value: false);
        }
        // A mix of both unit types hides the threshold line. A single type shows it where the
        // algorithm branch above drew it.
        if (num3 > 0 && num2 > 0)
        {
            if (treshholdGraph != null)
            {
                treshholdGraph.gameObject.SetActive(value: false);
            }
        }
        else if (treshholdGraph != null && OptionsDesktop.curAlgor == AlgorithmManager.AlgoType.HardwareAlgPhoton)
        {
            treshholdGraph.gameObject.SetActive(value: true);
        }
        GetComponent<SelectedDeviceDesktop>().mcharts.DisplayLegendsAndData(num2, num3);
    }

    public void DeselectAll()
    {
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            selectedGadget.Deselect();
        }
        selectedGadgets = new List<GadgetElement>();
        GetComponent<SelectedDeviceDesktop>().Hide();
    }

    /// <summary>
    /// Marks units offline before a new scan. In Bluetooth mode units with address 0 keep their
    /// state, so only addressed units can drop out.
    /// </summary>
    public void FlagAllDisconnected()
    {
        if (currentGadgets.Count == 0)
        {
            return;
        }
        foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
        {
            if (CoreDesktop.self.isBluetooth)
            {
                if (currentGadget.Value.nAddress != 0)
                {
                    currentGadget.Value.isOnline = false;
                }
            }
            else
            {
                currentGadget.Value.isOnline = false;
            }
        }
        unassigDetected.SetActive(value: false);
    }

    private List<string> uidsToRemove = new List<string>();
    /// <summary>
    /// Runs after a scan. Units still marked offline leave currentGadgets and the selection, and
    /// the Start All and Stop All buttons are recalculated.
    /// </summary>
    public void DataCollectedManagingDevices()
    {
        bool flag = false;
        bool flag2 = false;
        List<string> list = new List<string>();
        foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
        {
            if (!currentGadget.Value.isOnline)
            {
                // The list is keyed by uid. This assumes the dictionary key equals the element's
                // uid, which the Add calls in UpdateElement keep.
                list.Add(currentGadget.Value.uid);
                if (currentGadget.Value.isSelected && selectedGadgets.Contains(currentGadget.Value))
                {
                    selectedGadgets.Remove(currentGadget.Value);
                }
                currentGadget.Value.SetOffline();
            }
            else if (currentGadget.Value.CurTest != null)
            {
                // Start All appears only if at least one ready unit has a real cartridge ID,
                // meaning not empty, not null and not the localized placeholder, and is flagged
                // ready to start.
                if (currentGadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.Ready && currentGadget.Value.CurTest.cartridgeID != "" && currentGadget.Value.CurTest.cartridgeID != null && currentGadget.Value.CurTest.cartridgeID != Localization.Get("Not set", true) && currentGadget.Value.isReadyToStart)
                {
                    flag = true;
                }
                if (currentGadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.InProgress)
                {
                    flag2 = true;
                }
            }
        }
        // Removal waits until after the loop, because changing a dictionary while enumerating it
        // throws.
        foreach (string item in list)
        {
            currentGadgets.Remove(item);
        }
        list.Clear();
        for (int i = 0; i < clusters.Length; i++)
        {
            ClusterColumn col = clusters[i];
            bool flag3 = false;
            GadgetElement[] gadgets = col.gadgets;
            foreach (GadgetElement gadgetElement in gadgets)
            {
                if (gadgetElement.isOnline)
                {
                    flag3 = true;
                }
            }
            // Only in auto mode does an empty column give up its serial, so a new master can claim
            // it. Saved layouts keep their serials.
            if (!flag3 && MainDataStorage.self.basicParamsData.autoPosition)
            {
                clusters[i].myParentSerial = "";
            }
        }
        bStartAll.SetActive(flag);
        bStopAll.SetActive(flag2);
        if (selectedGadgets.Count > 0)
        {
            if (selectedGadgets.Count == 1)
            {
                GetComponent<SelectedDeviceDesktop>().ShowSingle();
                GetComponent<SelectedDeviceDesktop>().SetData(selectedGadgets[0], _isDisplayError: false);
            }
        }
        else
        {
            GetComponent<SelectedDeviceDesktop>().Hide();
        }
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            CoreDesktop.self.EnlightDevice(selectedGadget);
        }
        // The combined charts are rebuilt only after every sixth scan while more than one unit is
        // selected, which keeps the redraw cost down.
        if (selectedGadgets.Count > 1)
        {
            multiCounter++;
            if (multiCounter > 5)
            {
                multiCounter = 0;
                GetComponent<SelectedDeviceDesktop>().ShowMulti();
                ShowAllCharts();
            }
        }
    }

    /// <summary>
    /// Searches only the current selection, so a uid that exists but is not selected is logged and
    /// ignored.
    /// </summary>
    internal void SelectElementByUID(string closestUID)
    {
        GadgetElement gadgetElement = null;
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            if (selectedGadget.uid == closestUID)
            {
                gadgetElement = selectedGadget;
                break;
            }
        }
        if (gadgetElement != null)
        {
            ClickedGadget(gadgetElement);
        }
        else
        {
            Debug.Log(":: ERR cant find gadget by name");
        }
    }

    internal GadgetElement GetZeroPlask()
    {
        return clusters[0].gadgets[0];
    }

    public void ClickedStartAll()
    {
        bStartAll.SetActive(false);
        for (int i = 0; i < clusters.Length; i++)
        {
            GadgetElement[] gadgets = clusters[i].gadgets;
            foreach (GadgetElement gadgetElement in gadgets)
            {
                // Start All checks what shows the button: a set cartridge ID and isReadyToStart.
                if (gadgetElement.isOnline && gadgetElement.CurTest != null && gadgetElement.deviceStatus.status == TelvoMex.DeviceStatus.Ready && gadgetElement.CurTest.cartridgeID != "" && gadgetElement.CurTest.cartridgeID != null && gadgetElement.CurTest.cartridgeID != Localization.Get("Not set", true) && gadgetElement.isReadyToStart)
                {
                    GetComponent<CoreDesktop>().StartTest(gadgetElement, gadgetElement.CurTest.ampTime);
                }
            }
        }
    }

    /// <summary>
    /// The first press shows a confirmation button for 3 seconds. Pressing again restarts the
    /// timer. Tests stop only through ClickedConfirmStop.
    /// </summary>
    public void ClickedStopAll()
    {
        bConfirmStopAll.SetActive(true);
        bConfirmStopAll.GetComponent<TweenWidth>().PlayForward();
        bConfirmStopAll.GetComponent<TweenWidth>().ResetToBeginning();
        CancelInvoke("CloseConfirmButton");
        Invoke("CloseConfirmButton", 3f);
    }

    public void ClickedConfirmStop()
    {
        bConfirmStopAll.GetComponent<UISprite>().width = 274;
        bStopAll.GetComponent<UISprite>().width = 274;
        CancelInvoke("CloseConfirmButton");
        bConfirmStopAll.SetActive(false);
        bStopAll.SetActive(false);
        for (int i = 0; i < clusters.Length; i++)
        {
            GadgetElement[] gadgets = clusters[i].gadgets;
            foreach (GadgetElement gadgetElement in gadgets)
            {
                if (gadgetElement.isOnline && gadgetElement.CurTest != null && gadgetElement.deviceStatus.status == TelvoMex.DeviceStatus.InProgress)
                {
                    Debug.Log("!stopping " + gadgetElement.uid);
                    GetComponent<CoreDesktop>().StopTestDirect(gadgetElement);
                }
            }
        }
    }

    internal void CloseConfirmButton()
    {
        bConfirmStopAll.GetComponent<UISprite>().width = 274;
        bConfirmStopAll.SetActive(false);
        bStopAll.GetComponent<TweenWidth>().PlayForward();
        bStopAll.GetComponent<TweenWidth>().ResetToBeginning();
    }

    /// <summary>
    /// Routes a status report to its slot. A known uid only refreshes; an unknown one is placed by
    /// auto position, by Bluetooth into the first slot, or by saved assignment.
    /// </summary>
    public void UpdateElement(string uid, string master_serial, byte addr, TelvoMex.SDeviceStatus deviceStatus)
    {
        if (currentGadgets.ContainsKey(uid))
        {
            currentGadgets[uid].nAddress = addr;
            currentGadgets[uid].UpdateElement(deviceStatus);
        }
        else if (MainDataStorage.self.basicParamsData.autoPosition)
        {
            if (CoreDesktop.self.isBluetooth)
            {
                // In Bluetooth mode every new unit is written into column A, slot 0, replacing
                // whatever was there, and the unit that was there loses its key.
                ClusterColumn clusterColumn = clusters[0];
                currentGadgets.Remove(clusterColumn.gadgets[0].uid);
                clusterColumn.myParentSerial = master_serial;
                clusterColumn.gadgets[0].SetElement(uid, master_serial, addr, 0, 0);
                clusterColumn.gadgets[0].UpdateElement(deviceStatus);
                currentGadgets.Add(uid, clusterColumn.gadgets[0]);
            }
            else
            {
                bool flag = false;
                // A unit joins the column already holding its master serial and takes the first
                // slot that is offline and has no uid, so slot order follows arrival order.
                for (int i = 0; i < clusters.Length; i++)
                {
                    ClusterColumn clusterColumn2 = clusters[i];
                    if (clusterColumn2.myParentSerial == master_serial)
                    {
                        flag = true;
                        bool flag2 = false;
                        for (int j = 0; j < clusterColumn2.gadgets.Length; j++)
                        {
                            if (!clusterColumn2.gadgets[j].isOnline && clusterColumn2.gadgets[j].uid == "")
                            {
                                clusterColumn2.gadgets[j].SetElement(uid, master_serial, addr, j, i);
                                clusterColumn2.gadgets[j].UpdateElement(deviceStatus);
                                currentGadgets.Add(uid, clusterColumn2.gadgets[j]);
                                flag2 = true;
                                break;
                            }
                        }
                        if (!flag2)
                        {
                            Debug.Log(":::ERROR!::: CANT FIND ELEMENT insine a parent cluster");
                        }
                        // Only the first column matching the serial is searched; once it is full,
                        // later units with that serial are logged and not shown.
                        break;
                    }
                }
                if (!flag)
                {
                    bool flag3 = false;
                    // With no matching column, the first column whose serial is empty is claimed
                    // for this master, and the unit goes into slot 0.
                    for (int k = 0; k < clusters.Length; k++)
                    {
                        ClusterColumn clusterColumn3 = clusters[k];
                        if (clusterColumn3.myParentSerial == "")
                        {
                            flag3 = true;
                            clusterColumn3.myParentSerial = master_serial;
                            clusterColumn3.gadgets[0].SetElement(uid, master_serial, addr, 0, k);
                            clusterColumn3.gadgets[0].UpdateElement(deviceStatus);
                            currentGadgets.Add(uid, clusterColumn3.gadgets[0]);
                            break;
                        }
                    }
                    if (!flag3)
                    {
                        Debug.Log("Cant find free cluster!");
                    }
                }
            }
        }
        else
        {
            bool flag4 = false;
            uidsToRemove = new List<string>();
            MainDataStorage.GadgetData gadgetData = null;
            foreach (MainDataStorage.GadgetData assignedGadget in MainDataStorage.self.progress.assignedGadgets)
            {
                if (assignedGadget.uid == uid)
                {
                    gadgetData = assignedGadget;
                    flag4 = true;
                    break;
                }
            }
            // A uid with no saved assignment raises the unassigned warning and is not added, so it
            // is looked up again on every later report.
            if (!flag4)
            {
                unassigDetected.SetActive(value: true);
                return;
            }
            bool flag5 = true;
            ClusterColumn clusterColumn4 = clusters[gadgetData.clusterPosition];
            ClusterColumn clusterColumn5 = null;
            ClusterColumn[] array = clusters;
            foreach (ClusterColumn clusterColumn6 in array)
            {
                if (clusterColumn6.myParentSerial == master_serial)
                {
                    clusterColumn5 = clusterColumn6;
                    break;
                }
            }
            // If no column carries this master serial, or the matching column is not the saved
            // one, the saved layout no longer fits the hardware. Both serials' entries are deleted
            // and Init rebuilds.
            if (clusterColumn5 == null)
            {
                flag5 = false;
                uidsToRemove.Add(master_serial);
                uidsToRemove.Add(clusterColumn4.myParentSerial);
            }
            else if (clusterColumn5.myParentSerial != clusterColumn4.myParentSerial)
            {
                flag5 = false;
                uidsToRemove.Add(clusterColumn5.myParentSerial);
                uidsToRemove.Add(clusterColumn4.myParentSerial);
            }
            if (!flag5)
            {
                Debug.Log(":::found 2");
                unassigDetected.SetActive(value: true);
                if (uidsToRemove.Count > 0)
                {
                    MainDataStorage.GadgetData[] array2 = new MainDataStorage.GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                    MainDataStorage.self.progress.assignedGadgets.CopyTo(array2);
                    MainDataStorage.self.progress.assignedGadgets.Clear();
                    MainDataStorage.GadgetData[] array3 = array2;
                    foreach (MainDataStorage.GadgetData gadgetData2 in array3)
                    {
                        if (!uidsToRemove.Contains(gadgetData2.master_uid))
                        {
                            MainDataStorage.self.progress.assignedGadgets.Add(gadgetData2);
                        }
                    }
                    MainDataStorage.self.SaveGameProgress();
                    Init();
                }
            }
            else
            {
                // The layout fits, so the unit goes into its saved slot. nAddress is set again
                // after SetElement, whatever SetElement does with it.
                clusterColumn4.gadgets[gadgetData.positionInCluster].SetElement(uid, master_serial, addr, gadgetData.positionInCluster, gadgetData.clusterPosition);
                clusterColumn4.gadgets[gadgetData.positionInCluster].nAddress = addr;
                clusterColumn4.gadgets[gadgetData.positionInCluster].UpdateElement(deviceStatus);
                currentGadgets.Add(uid, clusterColumn4.gadgets[gadgetData.positionInCluster]);
            }
        }
    }
}

/*
 * Keeps a grid of cluster columns, each holding gadget slots, in step with the units the host
 * reports, and tracks which slots the user has selected. Init blanks every slot. When
 * auto-positioning is off, it also restores the saved layout from MainDataStorage, drops and saves
 * away any master serial whose records don't fit, then runs again. UpdateElement places each
 * reported unit in a slot and keys it by uid in currentGadgets. FlagAllDisconnected clears
 * isOnline, and DataCollectedManagingDevices later drops every entry still offline, refreshes the
 * Start All and Stop All buttons and refreshes the detail panel. The selection methods all edit
 * selectedGadgets, then choose between the single-unit view and the multi-chart view that
 * ShowAllCharts builds.
 */
using System.Collections.Generic;
using UnityEngine;

public class ClusterDesktop : MonoBehaviour
{
    /// <summary>
    /// Init labels columns from a 12-letter table by index, so there can be at most 12 columns.
    /// </summary>
    public ClusterColumn[] clusters;

    /// <summary>
    /// Known units keyed by uid, each value a slot inside clusters. Entries are added only by
    /// UpdateElement and removed once found offline.
    /// </summary>
    private Dictionary<string, GadgetElement> currentGadgets;

    /// <summary>
    /// Set by Init, so it is only usable after Init has run.
    /// </summary>
    public static ClusterDesktop self;

    /// <summary>
    /// Index 0 is what GetCurrentSingleSelected and the single-unit view use. ClickedGadget and
    /// DeselectAll replace the list instead of clearing it.
    /// </summary>
    private List<GadgetElement> selectedGadgets;

    /// <summary>
    /// Shown when a reported unit has no saved assignment or its saved column no longer fits.
    /// FlagAllDisconnected and Init hide it.
    /// </summary>
    public GameObject unassigDetected;

    public GameObject bStartAll;
    public GameObject bStopAll;
    /// <summary>
    /// Second step of Stop All. ClickedStopAll shows it and CloseConfirmButton hides it after 3
    /// seconds.
    /// </summary>
    public GameObject bConfirmStopAll;

    /// <summary>
    /// May be unset in the scene; every use checks it for null.
    /// </summary>
    public GraphDataLowLevel treshholdGraph;

    /// <summary>
    /// Lets DataCollectedManagingDevices redraw the multi charts only on every sixth call that
    /// finds more than one unit selected.
    /// </summary>
    private int multiCounter;

    /// <summary>
    /// Largest uCntPoints among the selected units, recomputed on each ShowAllCharts call.
    /// </summary>
    internal int maxPoints;

    /// <summary>
    /// Must run before the other methods, because it creates currentGadgets and selectedGadgets and
    /// sets self. Calling it again drops every known unit and the selection.
    /// </summary>
    public void Init()
    {
        Debug.Log("Init clusterDesktop");
        self = this;
        bStopAll.SetActive(false);
        bStartAll.SetActive(false);
        bConfirmStopAll.SetActive(false);
        // Restores the sprite width that the TweenWidth on these buttons animates.
        // ClickedConfirmStop and CloseConfirmButton reset the same value.
        bConfirmStopAll.GetComponent<UISprite>().width = 274;
        bStopAll.GetComponent<UISprite>().width = 274;
        unassigDetected.SetActive(false);
        selectedGadgets = new List<GadgetElement>();
        currentGadgets = new Dictionary<string, GadgetElement>();
        string[] columnNames = new string[12]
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
        // columnNames[i] throws once i reaches 12.
        for (int i = 0; i < clusters.Length; i++)
        {
            ClusterColumn col = clusters[i];
            col.myParentSerial = "";
            col.columnHeader.text = columnNames[i];
            foreach (GadgetElement gadgetElement in col.gadgets)
            {
                gadgetElement.SetOffline();
                // Slots stay draggable only in Bluetooth mode.
                if (!CoreDesktop.self.isBluetooth)
                {
                    gadgetElement.DisableDrag();
                }
                gadgetElement.uid = "";
                gadgetElement.master_uid = "";
                gadgetElement.nAddress = 0;
                gadgetElement.isAssigned = false;
                // With fixed positions, slots start unassigned and only saved records below mark
                // them assigned.
                if (!MainDataStorage.self.basicParamsData.autoPosition)
                {
                    gadgetElement.SetUnassigned();
                }
            }
        }
        // Master serials whose saved records can't be restored. All records of such a master are
        // dropped together.
        List<string> mastersToRemove = new List<string>();
        if (!MainDataStorage.self.basicParamsData.autoPosition)
        {
            foreach (MainDataStorage.GadgetData assignedGadget in MainDataStorage.self.progress.assignedGadgets)
            {
                // A slot index of -1 marks a broken record; the rest of that master's records are
                // discarded with it.
                if (assignedGadget.positionInCluster == -1)
                {
                    Debug.Log("::ERROR! Got -1 cur gadget! Resetting cluster");
                    if (!mastersToRemove.Contains(assignedGadget.master_uid))
                    {
                        mastersToRemove.Add(assignedGadget.master_uid);
                    }
                    continue;
                }
                ClusterColumn clusterColumn = clusters[assignedGadget.clusterPosition];
                // An out-of-range slot index throws inside this block, and the catch then drops
                // every record of that master, not just this one.
                try
                {
                    clusterColumn.gadgets[assignedGadget.positionInCluster].SetAssigned();
                    clusterColumn.gadgets[assignedGadget.positionInCluster].isAssigned = true;
                    clusterColumn.gadgets[assignedGadget.positionInCluster].uid = assignedGadget.uid;
                    clusterColumn.gadgets[assignedGadget.positionInCluster].master_uid = assignedGadget.master_uid;
                    // The column takes the master serial of the last record restored into it.
                    clusterColumn.myParentSerial = assignedGadget.master_uid;
                }
                catch
                {
                    if (!mastersToRemove.Contains(assignedGadget.master_uid))
                    {
                        mastersToRemove.Add(assignedGadget.master_uid);
                    }
                    Debug.LogError("*****Error! col.gadgets[item.positionInCluster].SetAssigned();" + assignedGadget.clusterPosition + "_" + assignedGadget.positionInCluster);
                }
            }
            // Rebuilds the saved list without the bad masters, saves it, then reruns Init from
            // blank slots. For example, with masters S1 (good) and S2 (one record at -1), only the
            // records of S1 are kept and restored.
            if (mastersToRemove.Count > 0)
            {
                MainDataStorage.GadgetData[] copyOfItems = new MainDataStorage.GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                MainDataStorage.self.progress.assignedGadgets.CopyTo(copyOfItems);
                MainDataStorage.self.progress.assignedGadgets.Clear();
                foreach (MainDataStorage.GadgetData gadgetData in copyOfItems)
                {
                    if (!mastersToRemove.Contains(gadgetData.master_uid))
                    {
                        MainDataStorage.self.progress.assignedGadgets.Add(gadgetData);
                    }
                }
                MainDataStorage.self.SaveGameProgress();
                // This recursion ends, because each pass that reaches here removes every record of
                // at least one master from the saved list.
                Init();
            }
        }
    }

    /// <summary>
    /// Works as a toggle. If fewer units are selected than are known, every known unit is added;
    /// otherwise DeselectAll clears the selection and hides the panel.
    /// </summary>
    public void SelectAll()
    {
        if (currentGadgets.Count == 0)
        {
            return;
        }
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
            // One selected unit gets the single-unit view and more than one gets the multi-chart
            // view. The other selection methods repeat this choice.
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
        // GridUpdater runs 0.3 seconds later and is invoked by name, so renaming it breaks this
        // call without a compile error.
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
    /// Narrows the current selection and never adds to it. With showCubes true, only units whose
    /// dictOfType entry is 1 stay selected; with false, only the others stay, including units
    /// missing from dictOfType. If nothing remains, neither panel branch runs and the panel is left
    /// as it was.
    /// </summary>
    public void SelectDevicesByType(bool showCubes)
    {
        List<GadgetElement> toDeselect = new List<GadgetElement>();
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            bool isCube = false;
            if (CoreDesktop.self.dictOfType.ContainsKey(selectedGadget.uid) && CoreDesktop.self.dictOfType[selectedGadget.uid] == 1)
            {
                isCube = true;
            }
            if (showCubes)
            {
                if (!isCube)
                {
                    toDeselect.Add(selectedGadget);
                }
            }
            else if (isCube)
            {
                toDeselect.Add(selectedGadget);
            }
        }
        // Units to drop are gathered first, because removing from selectedGadgets while
        // enumerating it would throw.
        foreach (GadgetElement item in toDeselect)
        {
            item.Deselect();
            // Removes the first entry with the same uid, and breaks right after Remove so this
            // enumeration never continues over the changed list.
            foreach (GadgetElement selectedGadget in selectedGadgets)
            {
                if (selectedGadget.uid == item.uid)
                {
                    selectedGadgets.Remove(selectedGadget);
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
    /// Selects the online units whose master_uid equals the column's serial. Without LeftControl,
    /// other selected units are deselected; with it, they are kept. If every matching unit was
    /// already selected, the click undoes itself: without Control everything is cleared, and with
    /// Control only this column's units are deselected. For example, a column whose two online
    /// units are both selected, clicked with Control held, loses both while other columns stay
    /// selected. Only the left Control key is checked here, whereas ClickedGadget also accepts the
    /// right one.
    /// </summary>
    public void SelectColumn(ClusterColumn col)
    {
        bool anyUnselected = false;
        foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
        {
            if (!currentGadget.Value.isOnline)
            {
                continue;
            }
            if (currentGadget.Value.master_uid == col.myParentSerial)
            {
                if (!currentGadget.Value.isSelected)
                {
                    anyUnselected = true;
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
        // anyUnselected stays false when no matching unit needed selecting, which is what triggers
        // the undo path.
        if (!anyUnselected)
        {
            if (!Input.GetKey(KeyCode.LeftControl))
            {
                DeselectAll();
            }
            else
            {
                foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
                {
                    if (currentGadget.Value.isOnline && currentGadget.Value.master_uid == col.myParentSerial && currentGadget.Value.isSelected && selectedGadgets.Contains(currentGadget.Value))
                    {
                        selectedGadgets.Remove(currentGadget.Value);
                        currentGadget.Value.Deselect();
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
    /// Same rules as SelectColumn, but it matches units at slot index rowNum in every column.
    /// </summary>
    public void SelectRow(int rowNum)
    {
        bool anyUnselected = false;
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
                    anyUnselected = true;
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
        if (!anyUnselected)
        {
            if (!Input.GetKey(KeyCode.LeftControl))
            {
                DeselectAll();
            }
            else
            {
                foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
                {
                    if (currentGadget.Value.isOnline && currentGadget.Value.positionInCluster == rowNum && currentGadget.Value.isSelected && selectedGadgets.Contains(currentGadget.Value))
                    {
                        selectedGadgets.Remove(currentGadget.Value);
                        currentGadget.Value.Deselect();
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
    /// Init replaces currentGadgets and selectedGadgets with empty collections, so units are
    /// forgotten without Deselect being called on them. With fixed positions, Init also restores
    /// the saved layout.
    /// </summary>
    public void ClearCurrentGadgets()
    {
        Init();
        GetComponent<SelectedDeviceDesktop>().ClearGraphs();
    }

    /// <summary>
    /// With several units selected, this is the one added first.
    /// </summary>
    internal GadgetElement GetCurrentSingleSelected()
    {
        if (selectedGadgets.Count == 0)
        {
            return null;
        }
        return selectedGadgets[0];
    }

    /// <summary>
    /// With either Control key held, the click toggles el in the selection. Otherwise the selection
    /// is cleared and el becomes the only selected unit, unless el was already the only one, in
    /// which case the click deselects it and hides the panel. For example, if A is selected alone,
    /// clicking A leaves nothing selected, while clicking B moves the selection to B.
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
        bool selectClicked = true;
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            // selectClicked turns false only when el is the sole selected unit.
            if (selectedGadget == el && selectedGadgets.Count == 1)
            {
                selectClicked = false;
            }
            selectedGadget.Deselect();
        }
        selectedGadgets = new List<GadgetElement>();
        if (selectClicked)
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
    /// Draws every selected unit on one shared scale in three passes. The first pass finds the
    /// longest point count and counts unit types. The second draws each chart and keeps the highest
    /// value returned, and the third finalizes all charts with that value. For example, chart peaks
    /// of 40 and 75 with a threshold of 100 give all charts a scale of 100.
    /// </summary>
    internal void ShowAllCharts()
    {
        GetComponent<SelectedDeviceDesktop>().mcharts.ResetElement();
        float maxValue = 0f;
        maxPoints = 0;
        int numCubes = 0;
        int numPads = 0;
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            if (selectedGadget.deviceStatus.uCntPoints > maxPoints)
            {
                maxPoints = selectedGadget.deviceStatus.uCntPoints;
            }
            // Units missing from dictOfType count as pads.
            if (CoreDesktop.self.dictOfType.ContainsKey(selectedGadget.uid))
            {
                if (CoreDesktop.self.dictOfType[selectedGadget.uid] == 1)
                {
                    numCubes++;
                }
                else
                {
                    numPads++;
                }
            }
            else
            {
                numPads++;
            }
        }
        // The time axis follows the selected unit with the most points.
        GetComponent<MultiChartsDesktop>().tcontrol.SetTime(maxPoints);
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            float chartMax = GetComponent<SelectedDeviceDesktop>().DisplayMultiCharts(selectedGadget);
            if (chartMax > maxValue)
            {
                maxValue = chartMax;
            }
        }
        // The scale is raised to at least the threshold, so the threshold stays in view.
        if (MainDataStorage.self.basicParamsData.treshhold > maxValue)
        {
            maxValue = MainDataStorage.self.basicParamsData.treshhold;
        }
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            GetComponent<SelectedDeviceDesktop>().mcharts.FinalizeElement(selectedGadget, maxValue);
        }
        // Only the HardwareAlgPhoton algorithm shows a threshold line. It is built as a single
        // series whose first point carries the threshold as Y.
        if (OptionsDesktop.curAlgor == AlgorithmManager.AlgoType.HardwareAlgPhoton)
        {
            if (maxValue < MainDataStorage.self.basicParamsData.treshhold)
            {
                maxValue = MainDataStorage.self.basicParamsData.treshhold;
            }
            if (treshholdGraph != null)
            {
                treshholdGraph.gameObject.SetActive(true);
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
                treshholdGraph.FinalizeData(maxValue);
            }
        }
        else if (treshholdGraph != null)
        {
            treshholdGraph.gameObject.SetActive(false);
        }
        // A mix of both unit types hides the threshold line. A single type shows it where the
        // algorithm branch above drew it.
        if (numPads > 0 && numCubes > 0)
        {
            if (treshholdGraph != null)
            {
                treshholdGraph.gameObject.SetActive(false);
            }
        }
        else if (treshholdGraph != null && OptionsDesktop.curAlgor == AlgorithmManager.AlgoType.HardwareAlgPhoton)
        {
            treshholdGraph.gameObject.SetActive(true);
        }
        // Passes the type counts found in the first pass.
        GetComponent<SelectedDeviceDesktop>().mcharts.DisplayLegendsAndData(numCubes, numPads);
    }

    public void DeselectAll()
    {
        // Calls Deselect on each unit, then replaces the list and hides the panel.
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            selectedGadget.Deselect();
        }
        selectedGadgets = new List<GadgetElement>();
        GetComponent<SelectedDeviceDesktop>().Hide();
    }

    /// <summary>
    /// In Bluetooth mode, units with an nAddress of 0 keep their online flag; every other unit is
    /// flagged offline. DataCollectedManagingDevices later removes whatever is still offline.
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
        unassigDetected.SetActive(false);
    }

    /// <summary>
    /// Holds master serials to purge from the saved layout. UpdateElement replaces it on each
    /// fixed-position call.
    /// </summary>
    private List<string> uidsToRemove = new List<string>();
    /// <summary>
    /// Removes offline units from currentGadgets and from the selection, and marks their slots
    /// offline. It then frees empty columns in auto mode, sets the Start All and Stop All buttons,
    /// and refreshes the detail panel.
    /// </summary>
    public void DataCollectedManagingDevices()
    {
        bool anyReadyToStart = false;
        bool anyInProgress = false;
        List<string> keysToRemove = new List<string>();
        foreach (KeyValuePair<string, GadgetElement> currentGadget in currentGadgets)
        {
            if (!currentGadget.Value.isOnline)
            {
                // Removal goes by the element's uid, which relies on each key matching its
                // element's uid.
                keysToRemove.Add(currentGadget.Value.uid);
                if (currentGadget.Value.isSelected && selectedGadgets.Contains(currentGadget.Value))
                {
                    // The unit leaves the selection without a Deselect call; SetOffline below
                    // handles the slot.
                    selectedGadgets.Remove(currentGadget.Value);
                }
                currentGadget.Value.SetOffline();
            }
            else if (currentGadget.Value.CurTest != null)
            {
                // A cartridge ID counts as set only if it is non-null, non-empty and differs from
                // the localized "Not set" text. ClickedStartAll applies the same test.
                if (currentGadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.Ready && currentGadget.Value.CurTest.cartridgeID != "" && currentGadget.Value.CurTest.cartridgeID != null && currentGadget.Value.CurTest.cartridgeID != Localization.Get("Not set", true) && currentGadget.Value.isReadyToStart)
                {
                    anyReadyToStart = true;
                }
                if (currentGadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.InProgress)
                {
                    anyInProgress = true;
                }
            }
        }
        // Keys are removed after the loop, because removing from a dictionary during its
        // enumeration would throw.
        foreach (string item in keysToRemove)
        {
            currentGadgets.Remove(item);
        }
        keysToRemove.Clear();
        for (int i = 0; i < clusters.Length; i++)
        {
            ClusterColumn col = clusters[i];
            bool anyOnline = false;
            foreach (GadgetElement gadgetElement in col.gadgets)
            {
                if (gadgetElement.isOnline)
                {
                    anyOnline = true;
                }
            }
            // Only with auto-positioning does a column with no online slot give up its master
            // serial for reuse; fixed layouts keep theirs.
            if (!anyOnline && MainDataStorage.self.basicParamsData.autoPosition)
            {
                clusters[i].myParentSerial = "";
            }
        }
        bStartAll.SetActive(anyReadyToStart);
        bStopAll.SetActive(anyInProgress);
        // The single-unit view is refreshed on every call, while the multi-chart view waits for
        // multiCounter.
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
        // EnlightDevice is called for every selected unit on every call.
        foreach (GadgetElement selectedGadget in selectedGadgets)
        {
            CoreDesktop.self.EnlightDevice(selectedGadget);
        }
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
    /// Searches only the selected units, not all known ones, and then clicks the match as an
    /// ordinary click would. Without Control held, that narrows the selection to it, or deselects
    /// it if it was the only selected unit.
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

    /// <summary>
    /// First slot of column A, which is also the slot Bluetooth mode writes every new unit into.
    /// </summary>
    internal GadgetElement GetZeroPlask()
    {
        return clusters[0].gadgets[0];
    }

    /// <summary>
    /// Walks every slot in every column rather than currentGadgets, and starts each one that passes
    /// the same test used to show the button, using its test's ampTime.
    /// </summary>
    public void ClickedStartAll()
    {
        bStartAll.SetActive(false);
        for (int i = 0; i < clusters.Length; i++)
        {
            foreach (GadgetElement gadgetElement in clusters[i].gadgets)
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
    /// Shows the confirm button with its tween restarted. Cancelling before re-invoking means
    /// repeated clicks restart the 3-second countdown instead of stacking closes.
    /// </summary>
    public void ClickedStopAll()
    {
        bConfirmStopAll.SetActive(true);
        bConfirmStopAll.GetComponent<TweenWidth>().PlayForward();
        bConfirmStopAll.GetComponent<TweenWidth>().ResetToBeginning();
        CancelInvoke("CloseConfirmButton");
        Invoke("CloseConfirmButton", 3f);
    }

    /// <summary>
    /// Cancels the pending close first, so CloseConfirmButton can't run after this call and replay
    /// the Stop All tween.
    /// </summary>
    public void ClickedConfirmStop()
    {
        bConfirmStopAll.GetComponent<UISprite>().width = 274;
        bStopAll.GetComponent<UISprite>().width = 274;
        CancelInvoke("CloseConfirmButton");
        bConfirmStopAll.SetActive(false);
        bStopAll.SetActive(false);
        for (int i = 0; i < clusters.Length; i++)
        {
            foreach (GadgetElement gadgetElement in clusters[i].gadgets)
            {
                // Stops every online slot with a test in progress, whatever the selection.
                if (gadgetElement.isOnline && gadgetElement.CurTest != null && gadgetElement.deviceStatus.status == TelvoMex.DeviceStatus.InProgress)
                {
                    Debug.Log("!stopping " + gadgetElement.uid);
                    GetComponent<CoreDesktop>().StopTestDirect(gadgetElement);
                }
            }
        }
    }

    /// <summary>
    /// Runs by name through Invoke from ClickedStopAll.
    /// </summary>
    internal void CloseConfirmButton()
    {
        bConfirmStopAll.GetComponent<UISprite>().width = 274;
        bConfirmStopAll.SetActive(false);
        bStopAll.GetComponent<TweenWidth>().PlayForward();
        bStopAll.GetComponent<TweenWidth>().ResetToBeginning();
    }

    /// <summary>
    /// A unit already keyed by uid only gets its address and status updated. A new unit is placed
    /// by one of three rules: Bluetooth auto mode uses slot A0; other auto modes use the column of
    /// its master serial, or else claim the first free column; fixed mode uses the saved record.
    /// For example, in auto mode the first unit of a new master S1 lands in slot 0 of the first
    /// column with an empty serial, and that column takes S1. The next unit of S1 fills the first
    /// slot in that column that is offline and has an empty uid.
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
                // Dictionary.Remove returns false instead of throwing when the old occupant's uid
                // isn't a key.
                currentGadgets.Remove(clusterColumn.gadgets[0].uid);
                clusterColumn.myParentSerial = master_serial;
                clusterColumn.gadgets[0].SetElement(uid, master_serial, addr, 0, 0);
                clusterColumn.gadgets[0].UpdateElement(deviceStatus);
                currentGadgets.Add(uid, clusterColumn.gadgets[0]);
            }
            else
            {
                // Only the first column holding this serial is tried; if it has no free slot, the
                // unit is logged and left unplaced.
                bool foundColumn = false;
                for (int i = 0; i < clusters.Length; i++)
                {
                    ClusterColumn clusterColumn = clusters[i];
                    if (clusterColumn.myParentSerial == master_serial)
                    {
                        foundColumn = true;
                        bool placed = false;
                        for (int j = 0; j < clusterColumn.gadgets.Length; j++)
                        {
                            if (!clusterColumn.gadgets[j].isOnline && clusterColumn.gadgets[j].uid == "")
                            {
                                clusterColumn.gadgets[j].SetElement(uid, master_serial, addr, j, i);
                                clusterColumn.gadgets[j].UpdateElement(deviceStatus);
                                // Add can't collide here, because this branch runs only when uid
                                // is not yet a key.
                                currentGadgets.Add(uid, clusterColumn.gadgets[j]);
                                placed = true;
                                break;
                            }
                        }
                        if (!placed)
                        {
                            Debug.Log(":::ERROR!::: CANT FIND ELEMENT insine a parent cluster");
                        }
                        break;
                    }
                }
                if (!foundColumn)
                {
                    bool foundFreeColumn = false;
                    for (int k = 0; k < clusters.Length; k++)
                    {
                        ClusterColumn clusterColumn = clusters[k];
                        if (clusterColumn.myParentSerial == "")
                        {
                            foundFreeColumn = true;
                            clusterColumn.myParentSerial = master_serial;
                            clusterColumn.gadgets[0].SetElement(uid, master_serial, addr, 0, k);
                            clusterColumn.gadgets[0].UpdateElement(deviceStatus);
                            currentGadgets.Add(uid, clusterColumn.gadgets[0]);
                            break;
                        }
                    }
                    if (!foundFreeColumn)
                    {
                        Debug.Log("Cant find free cluster!");
                    }
                }
            }
        }
        else
        {
            bool foundAssignment = false;
            uidsToRemove = new List<string>();
            MainDataStorage.GadgetData gadgetData = null;
            foreach (MainDataStorage.GadgetData assignedGadget in MainDataStorage.self.progress.assignedGadgets)
            {
                if (assignedGadget.uid == uid)
                {
                    gadgetData = assignedGadget;
                    foundAssignment = true;
                    break;
                }
            }
            // A unit without a saved record is not placed; only the notice is shown.
            if (!foundAssignment)
            {
                unassigDetected.SetActive(true);
                return;
            }
            // The layout fits when the first column holding the reported master serial has the
            // same serial as the column named in the saved record. For example, suppose the record
            // puts U under S1 in column 3, but U now reports through S2, which no column holds.
            // Then the records of both S2 and S1 are purged, saved, and Init rebuilds the grid.
            bool layoutFits = true;
            ClusterColumn savedColumn = clusters[gadgetData.clusterPosition];
            ClusterColumn serialColumn = null;
            foreach (ClusterColumn clusterColumn in clusters)
            {
                if (clusterColumn.myParentSerial == master_serial)
                {
                    serialColumn = clusterColumn;
                    break;
                }
            }
            if (serialColumn == null)
            {
                layoutFits = false;
                uidsToRemove.Add(master_serial);
                uidsToRemove.Add(savedColumn.myParentSerial);
            }
            else if (serialColumn.myParentSerial != savedColumn.myParentSerial)
            {
                layoutFits = false;
                uidsToRemove.Add(serialColumn.myParentSerial);
                uidsToRemove.Add(savedColumn.myParentSerial);
            }
            if (!layoutFits)
            {
                Debug.Log(":::found 2");
                unassigDetected.SetActive(true);
                if (uidsToRemove.Count > 0)
                {
                    MainDataStorage.GadgetData[] copyOfItems = new MainDataStorage.GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                    MainDataStorage.self.progress.assignedGadgets.CopyTo(copyOfItems);
                    MainDataStorage.self.progress.assignedGadgets.Clear();
                    foreach (MainDataStorage.GadgetData copiedGadget in copyOfItems)
                    {
                        if (!uidsToRemove.Contains(copiedGadget.master_uid))
                        {
                            MainDataStorage.self.progress.assignedGadgets.Add(copiedGadget);
                        }
                    }
                    MainDataStorage.self.SaveGameProgress();
                    // Init blanks every slot and empties currentGadgets, so all units get placed
                    // again on later calls.
                    Init();
                }
            }
            else
            {
                // The slot and column come from the saved record, and the element is keyed by uid
                // as in the other branches.
                savedColumn.gadgets[gadgetData.positionInCluster].SetElement(uid, master_serial, addr, gadgetData.positionInCluster, gadgetData.clusterPosition);
                savedColumn.gadgets[gadgetData.positionInCluster].nAddress = addr;
                savedColumn.gadgets[gadgetData.positionInCluster].UpdateElement(deviceStatus);
                currentGadgets.Add(uid, savedColumn.gadgets[gadgetData.positionInCluster]);
            }
        }
    }
}

/*
 * Keeps the manual layout of devices into lettered cluster columns: top-grid columns are bound to
 * saved master serials, and bottom-grid columns hold devices whose master has no top column yet.
 * Init rebuilds both grids from MainDataStorage.progress.assignedGadgets. UpdateElement places
 * each reported device and fills currentGadgets, the uid-to-slot map. FlagAllDisconnected, then
 * UpdateElement calls, then DataCollectedManagingDevices form one refresh pass. Moves made by
 * auto-distribution, drag or reordering are written back through ReadAndSaveData, or straight to
 * the saved list before Init runs again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelvoMex;

public class OptionsManualDistrib : MonoBehaviour {

    /// <summary>
    /// Set only by Init. The refresh methods return early while it is null, so device reports that
    /// arrive before the first Init are ignored.
    /// </summary>
    public static OptionsManualDistrib self;
    /// <summary>
    /// Top-grid columns. Init reads a saved clusterPosition as an index into this array.
    /// ClickedAuto and CompletedDrag take it from the column's place in topGrid's child list, so
    /// the two orders are expected to agree.
    /// </summary>
    public ClusterColumn[] clusters_assigned;
    public ClusterColumn[] clusters_unassigned;

    GadgetElement selectedGadget;
    /// <summary>
    /// Maps a device uid to the slot that shows it. It holds only devices reported since the last
    /// Init, which replaces it, so saved slots stay out of it until their device reports in.
    /// </summary>
    Dictionary<string, GadgetElement> currentGadgets;

    public UIGrid topGrid;
    public UIGrid bottomGrid;
    public GameObject noDevicesLabel;

    /// <summary>
    /// Restores the screen to the saved state: it clears every slot, hides every bottom column,
    /// then marks saved slots as assigned. It keeps no live device data, so UpdateElement has to
    /// run again to fill currentGadgets.
    /// </summary>
    internal void Init()
    {
        self = this;
        currentGadgets = new Dictionary<string, GadgetElement>();
        

        // Deselects before the reference is dropped, so no element is left highlighted with
        // nothing tracking it.
        if (selectedGadget != null)selectedGadget.Deselect();

        selectedGadget = null;

        //очистка кластеров
        foreach (ClusterColumn c in clusters_unassigned) {
            c.grid.sorting = UIGrid.Sorting.Alphabetic;
            c.grid.Reposition();
            c.grid.sorting = UIGrid.Sorting.Vertical;
            c.gameObject.SetActive(false);
        }

        noDevicesLabel.SetActive(true);

        // Only twelve names exist and each is picked by column index, so clusters_assigned can
        // hold at most twelve columns.
        string[] nameClusters = {"A","B","C","D","E","F","G","H","I","J","K","L"};

        // Both grids are laid out by name on the repositions below. Bottom and top then switch to
        // Horizontal, top through DelayedSorting.
        topGrid.sorting = UIGrid.Sorting.Alphabetic;
        bottomGrid.sorting = UIGrid.Sorting.Alphabetic;

        for (int a = 0; a < clusters_assigned.Length; a++) {
            ClusterColumn cluster = clusters_assigned[a];
            cluster.grid.sorting = UIGrid.Sorting.Alphabetic;
            cluster.grid.Reposition();
            cluster.grid.sorting = UIGrid.Sorting.Vertical;

            cluster.drop_sensor.SetActive(false);
            cluster.transform.name = nameClusters[a];
            cluster.myParentSerial = "";
            cluster.DisableButton();
            cluster.columnHeader.text = nameClusters[a];
            // Every slot is wiped, uid and address included, so a slot left over from an earlier
            // layout cannot match a new device.
            foreach (GadgetElement g in cluster.gadgets) {
                g.SetOffline();
                g.SetUnassigned();
                g.DisableDrag();
                g.isOptionsGadget = true;
                g.uid = "";
                g.master_uid = "";
                g.nAddress = 0;
            }
        }

        for (int a = 0; a < clusters_unassigned.Length; a++) {
            ClusterColumn cluster = clusters_unassigned[a];
            cluster.myParentSerial = "";
            foreach (GadgetElement g in cluster.gadgets) {
                g.isOptionsGadget = true;
                g.isAssigned = false;
                g.SetOffline();
                g.uid = "";
                g.master_uid = "";
                g.nAddress = 0;
                g.DisableDrag();
            }
        }
        
        // Each saved entry marks one slot as assigned. For example, clusterPosition 2 and
        // positionInCluster 1 mark slot 1 of clusters_assigned[2] and bind that column to the
        // entry's master_uid.
        foreach (MainDataStorage.GadgetData g in MainDataStorage.self.progress.assignedGadgets) {

            ClusterColumn cluster = clusters_assigned[g.clusterPosition];
            
            cluster.myParentSerial = g.master_uid;
            // The slot gets the uid but is not added to currentGadgets. UpdateElement adds it
            // later by finding the saved entry.
            cluster.gadgets[g.positionInCluster].SetAssigned();
            cluster.gadgets[g.positionInCluster].isAssigned = true;
            cluster.gadgets[g.positionInCluster].uid = g.uid;
            cluster.gadgets[g.positionInCluster].master_uid = g.master_uid;
            cluster.gadgets[g.positionInCluster].positionInCluster = g.positionInCluster;
            cluster.gadgets[g.positionInCluster].clusterPosition = g.clusterPosition;

            cluster.EnableButton();
            
        }

        bottomGrid.sorting = UIGrid.Sorting.Horizontal;
        topGrid.Reposition();
        bottomGrid.Reposition();

        DelayedSorting();

    }

    /// <summary>
    /// Frees a top column and every tracked device under its serial, then rewrites the saved list
    /// from what is still assigned and asks CoreDesktop to refresh.
    /// </summary>
    internal void RemoveColumn (ClusterColumn clusterColumn) {

        List<string> keysToRemove = new List<string>();

        // Keys are collected first and removed after the loop, because a Dictionary cannot change
        // while it is being enumerated.
        foreach (KeyValuePair<string, GadgetElement> g in currentGadgets) {
            if (g.Value.master_uid == clusterColumn.myParentSerial) {
                keysToRemove.Add(g.Key);
                g.Value.isAssigned = false;
                g.Value.SetOffline();
                g.Value.SetUnassigned();
                g.Value.DisableDrag();

                g.Value.uid = "";
                g.Value.master_uid = "";
                g.Value.nAddress = 0;

            }
        }

        Debug.Log("keysToRemove = " + keysToRemove.Count);

        foreach (string key in keysToRemove) {
            currentGadgets.Remove(key);
        }

        foreach (GadgetElement g in clusterColumn.gadgets) {
            g.isAssigned = false;
            g.SetOffline();
            g.SetUnassigned();
            g.DisableDrag();

            g.uid = "";
            g.master_uid = "";
            g.nAddress = 0;
        }

        clusterColumn.myParentSerial = "";
        clusterColumn.DisableButton();

        // Saving runs after the column is cleared, so the freed slots drop out of the saved list.
        ReadAndSaveData();
        ManualUpdate();
    }

    /// <summary>
    /// Needs a CoreDesktop on the same GameObject.
    /// </summary>
    void ManualUpdate () {
        GetComponent<CoreDesktop>().UpdateDevice();

    }

    /// <summary>
    /// Passes the hover notice to every top column so each can update its own highlight.
    /// </summary>
    internal void RoveredElement () {
        for (int a = 0; a < clusters_assigned.Length; a++) {
            clusters_assigned[a].RoutedElement();
        }
    }

    public void DelayedSorting () {
        topGrid.sorting = UIGrid.Sorting.Horizontal;
    }

    /// <summary>
    /// Marks every tracked device offline without removing it. DataCollectedManagingDevices later
    /// drops the entries whose isOnline is still false.
    /// </summary>
    public void FlagAllDisconnected () {
        if (self == null)return;
        if (currentGadgets.Count == 0)return;

        foreach (KeyValuePair<string, GadgetElement> g in currentGadgets) {
            g.Value.isOnline = false;
        }
    }

    //=================================
    internal void ClickedGadget(GadgetElement gadgetElement) {
        // Toggles one selection. A first click selects, clicking the same element deselects it,
        // and clicking another moves the selection.
        Debug.Log("isAss " + gadgetElement.isAssigned
            + " uid="+gadgetElement.uid
            +" position = "+gadgetElement.positionInCluster);

        if (selectedGadget == null) {
            selectedGadget = gadgetElement;
            selectedGadget.Select();
            return;
        }

        if (selectedGadget == gadgetElement) {
            selectedGadget.Deselect();
            selectedGadget = null;
            return;
        }

        selectedGadget.Deselect();
        selectedGadget = gadgetElement;
        selectedGadget.Select();

    }

    //******************************
    public void ClickedAuto() {
		// Moves each visible bottom column into the first top column that has no serial. A bottom
		// column finds no target once every top column is bound, and it then stays where it is.
		Debug.Log("Clicked autodistrib");
		foreach (ClusterColumn clusterColumn in clusters_unassigned) {

			if (clusterColumn.isActiveAndEnabled) {

				Debug.Log("found unassigned cluster " + clusterColumn.myParentSerial);

				bool isFind = false;
				// isFind stops a second empty column from taking the same bottom column, but the
				// loop keeps going so every sensor is hidden.
				for (int a = 0; a < clusters_assigned.Length; a++) {
					
					ClusterColumn c = clusters_assigned [a];
					
					if (isFind == false) {
						
						if (c.myParentSerial == "") {

							c.myParentSerial = clusterColumn.myParentSerial;
							c.EnableButton();

							//перемещение
							List<Transform> receiver = c.grid.GetChildList();
							List<Transform> distribution = clusterColumn.grid.GetChildList();
                            List<Transform> topIndexes = topGrid.GetChildList();

							// The target's index in topGrid's child list, which is its on-screen
							// order. It stays -1 if the column is not found there.
							int clusterNewPosition = -1;

							//найдем позицию кластера на странице
							for (int i = 0; i < topIndexes.Count; i++) {
								if (topIndexes [i].GetComponent<ClusterColumn> () == c) {
									clusterNewPosition = i;
								}
							}

							// Slots are copied pairwise in child order. The bottom column's grid
							// must have at least as many children as the receiver's.
							for (int a1=0;a1<receiver.Count;a1++) {

								GadgetElement receiverElement = receiver[a1].GetComponent<GadgetElement>();
								GadgetElement distribElement = distribution[a1].GetComponent<GadgetElement>();

                                // The uid now points at the receiving top slot, so later reports
                                // update it instead of the hidden bottom slot.
                                currentGadgets[distribElement.uid] = receiverElement;
								receiverElement.uid = distribElement.uid;
								receiverElement.master_uid = distribElement.master_uid;
								receiverElement.nAddress = distribElement.nAddress;
							
								receiverElement.isOnline = distribElement.isOnline;
							
								// A slot counts as assigned only when it carries a device. Empty
								// positions stay unassigned and are left out of the save.
								if (receiverElement.uid != "") receiverElement.isAssigned = true;
								else  receiverElement.isAssigned = false;
								
								if (receiverElement.isOnline) {
									receiverElement.GetComponent<UISprite>().alpha = 1;
								} else {
									receiverElement.SetOffline();
									receiverElement.DisableDrag();
									receiverElement.SetUnassigned();
								}

								// Positions are the child index in the receiver's grid, so gaps in
								// the bottom column are kept.
								receiverElement.positionInCluster = a1;
								receiverElement.clusterPosition = clusterNewPosition;

							}

							//Спрячем сироту
							clusterColumn.gameObject.SetActive(false);
							// The bottom column is reset and hidden so UpdateElement can reuse it
							// for the next unknown master.
							clusterColumn.myParentSerial = "";
							clusterColumn.grid.sorting = UIGrid.Sorting.Alphabetic;
							clusterColumn.grid.Reposition();
							clusterColumn.grid.sorting = UIGrid.Sorting.Vertical;

							foreach (GadgetElement g in clusterColumn.gadgets) {
								g.SetOffline();
								g.DisableDrag();
								g.SetUnassigned();
								g.isAssigned = false;
								g.isOptionsGadget = true;
								g.uid = "";
							}
							isFind = true;
							Debug.Log("Found selected element");
						}
					}

					c.drop_sensor.SetActive(false);
				}

			}
		}


        // Persists the new layout from the top columns' isAssigned flags.
        ReadAndSaveData();
    }
//****************************************
    public void ClickClear() {
        // Wipes every saved assignment, rebuilds the empty layout and asks for a device refresh so
        // live devices appear again in the bottom grid.
        Debug.Log("ClickedClear");
        MainDataStorage.self.progress.assignedGadgets = new List<MainDataStorage.GadgetData>();
        MainDataStorage.self.SaveGameProgress();

        GetComponent<ClusterDesktop>().ClearCurrentGadgets();

        currentGadgets = new Dictionary<string, GadgetElement>();

        Init();
        ManualUpdate();
    }

    /// <summary>
    /// Shows every top column's drop sensor and resets its element for a drag. CompletedDrag or
    /// Init hides them again.
    /// </summary>
    internal void ShowSensors() {
        for (int a = 0; a < clusters_assigned.Length; a++) {
	        ClusterColumn cluster = clusters_assigned[a];
	        cluster.drop_sensor.SetActive(true);
	        cluster.ResetElement();
        }
    }
    /// <summary>
    /// Resets the top columns' elements without touching their sensors.
    /// </summary>
    private void DelayedReset () {
        for (int a = 0; a < clusters_assigned.Length; a++) {
            clusters_assigned[a].ResetElement();
        }
    }

    /// <summary>
    /// Serials whose saved entries must be dropped. CompletedDrag and UpdateElement both replace it
    /// at the start of each call.
    /// </summary>
    List<string> uidsToRemove = new List<string>();

    /// <summary>
    /// Drops a bottom column onto the top column under the cursor. Any old binding is replaced, the
    /// move goes straight to the saved list, and Init then rebuilds from it.
    /// </summary>
    internal void CompletedDrag(ClusterColumn bottom_column) {
        uidsToRemove = new List<string>();

        //найдем выбранную карту
        ClusterColumn topCluster = null;
        // If several columns report isRovered, the last one in array order wins.
        for (int a = 0; a < clusters_assigned.Length; a++) {
            ClusterColumn c = clusters_assigned[a];
            if (c.isRovered) {
                topCluster = c;
            }
        }

        // With no target the drag is cancelled: sensors are hidden and elements reset, and nothing
        // is saved.
        if (topCluster == null) {
            for (int a = 0; a < clusters_assigned.Length; a++) {
                ClusterColumn c = clusters_assigned[a];
                c.drop_sensor.SetActive(false);
                c.ResetElement();
            }
            return;
        }

        //Если под курсором колонка
        if (topCluster.myParentSerial != "") {
            uidsToRemove.Add(topCluster.myParentSerial);
        }

        // Filters by copy, clear and re-add. Saved entries under the target's old serial S are
        // dropped, and all others keep their order.
        if (uidsToRemove.Count>0) {
            MainDataStorage.GadgetData[] copyOfItems = new MainDataStorage.GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
            MainDataStorage.self.progress.assignedGadgets.CopyTo(copyOfItems);
            MainDataStorage.self.progress.assignedGadgets.Clear();

            foreach (MainDataStorage.GadgetData g in copyOfItems) {
                if (!uidsToRemove.Contains(g.master_uid)) {
                    MainDataStorage.self.progress.assignedGadgets.Add(g);
                }
            }

        }

        

        //Переносим из сироты в основной контроллер
        List<Transform> indicies = topGrid.GetChildList();
        //найдем индекс столбца
        int newClusterPosition = -1;
        for (int a = 0; a < indicies.Count; a++) {
            

            if (indicies[a].GetComponent<ClusterColumn>() == topCluster) {
                newClusterPosition = a;
            }
        }

        List<Transform> bottomChilds = bottom_column.grid.GetChildList();
        // Each device keeps its child index. For example, bottom children [X, empty, Y] dropped
        // onto top index 2 save (X,2,0) and (Y,2,2).
        for (int a = 0; a < bottomChilds.Count; a++) {
            GadgetElement g = bottomChilds[a].GetComponent<GadgetElement>();
            if (g.uid != "") {
                var newGadget = new MainDataStorage.GadgetData ();
                newGadget.uid = g.uid;
                newGadget.master_uid = g.master_uid;
                newGadget.clusterPosition = newClusterPosition;
                newGadget.positionInCluster = a;
                MainDataStorage.self.progress.assignedGadgets.Add(newGadget);
            }
        }

        // Hidden before Init, which also resets bottom columns. Saving first lets Init read the
        // new entries.
        bottom_column.gameObject.SetActive(false);
        MainDataStorage.self.SaveGameProgress();
        GetComponent<ClusterDesktop>().ClearCurrentGadgets();
        Init();
    }

    /// <summary>
    /// Ends a refresh pass. It removes devices still offline, hides bottom columns with no online
    /// device, and shows the empty label when none remain.
    /// </summary>
    public void DataCollectedManagingDevices() {
        if (self == null)return;

        List<string> keysToRemove = new List<string>();
        
        //сбрасываем текущие девайсы
        foreach (var g in currentGadgets) {
            // Removal goes by each element's uid and runs after the loop, since the Dictionary
            // cannot change while it is being enumerated.
            if (!g.Value.isOnline) {
                keysToRemove.Add(g.Value.uid);
                g.Value.SetOffline();
                g.Value.DisableDrag();
            }
        }

        foreach (string key in keysToRemove) {
            currentGadgets.Remove(key);
        }

        keysToRemove.Clear();

        bool needReposition = false;
        int devicesCounts = 0;
        for (int a = 0; a < clusters_unassigned.Length; a++) {
            ClusterColumn cluster = clusters_unassigned[a];
            
            bool isAnyActive = false;
            foreach (GadgetElement g in cluster.gadgets) {
                // The count goes up once per column with an online device, not once per device. A
                // zero therefore means no bottom column is live.
                if(g.isOnline) {
                    devicesCounts++;
                    isAnyActive = true;
                    break;
                }
            }

            // An empty column loses its serial and uids so it can take a new master, and it is put
            // back in name order.
            if (!isAnyActive) {
                clusters_unassigned[a].myParentSerial = "";
                foreach (GadgetElement g in cluster.gadgets) {
                    g.uid = "";
                }
                clusters_unassigned[a].DisableButton();
                clusters_unassigned[a].grid.sorting = UIGrid.Sorting.Alphabetic;
                clusters_unassigned[a].grid.Reposition();
                clusters_unassigned[a].grid.sorting = UIGrid.Sorting.Vertical;

                clusters_unassigned[a].gameObject.SetActive(false);

                needReposition = true;
            }
        }

        if (needReposition) {
            bottomGrid.Reposition();
        }

        // Only bottom columns are counted, so the label can show while top columns still hold live
        // devices.
        if (devicesCounts == 0) {
            noDevicesLabel.SetActive(true);
        }

        // Re-highlights the selection on CoreDesktop only while that device is still online.
        if (selectedGadget != null && selectedGadget.isOnline)
            CoreDesktop.self.EnlightDevice(selectedGadget);
    }

    /// <summary>
    /// Places one reported device. A tracked uid is only refreshed. A saved uid is checked against
    /// its saved column and either placed there or has its saved entries dropped. An unknown uid
    /// goes to a bottom column unless its master already owns a top column, which is then freed.
    /// </summary>
    internal void UpdateElement(string uid, string master_serial, byte addr, TelvoMex.SDeviceStatus deviceStatus) {
        if (self == null)return;

        // A tracked device also gets drag re-enabled, since a fresh report means it is live.
        if (currentGadgets.ContainsKey (uid)) {
            
            currentGadgets[uid].UpdateElement(deviceStatus);
            currentGadgets[uid].EnableDrag();
            return;
        }

        bool isFindUid = false;

        uidsToRemove = new List<string>();

        MainDataStorage.GadgetData fittedGadget = null;

        foreach (MainDataStorage.GadgetData g in MainDataStorage.self.progress.assignedGadgets) {
            if (g.uid == uid) {
                fittedGadget = g;
                isFindUid = true;
                break;
            }
        }

        //девайс зарегистрирован
        if (isFindUid) {
            //проверяем, присутствует ли сам родитель
            ClusterColumn possibleNewParent1 = clusters_assigned [fittedGadget.clusterPosition];
            // parent1 is the column saved for this uid, and parent2 is the first top column bound
            // to the reported master.
            ClusterColumn possibleNewParent2 = null;

            for(int a=0;a<clusters_assigned.Length;a++) {
                ClusterColumn c = clusters_assigned[a];
                if (c.myParentSerial == master_serial) {
                    possibleNewParent2 = c;
                    break;
                }
            }

            bool isOkWithCluster = true;

            // When no column holds master_serial, parent1 cannot hold it either. Entries for both
            // the new and the old master are then dropped.
            if (possibleNewParent2 == null) {
                isOkWithCluster = false;
                //иначе, проверяем что старый родитель не этот
                if (possibleNewParent1.myParentSerial != master_serial) {

                    //invalidate
                    uidsToRemove.Add(master_serial);
                    uidsToRemove.Add(possibleNewParent1.myParentSerial);
                    

                }
            } else if (possibleNewParent2.myParentSerial != possibleNewParent1.myParentSerial){
                // The device reports a master bound to a different column than the saved one, so
                // both bindings are invalidated.
                isOkWithCluster = false;
                uidsToRemove.Add(possibleNewParent2.myParentSerial);
                uidsToRemove.Add(possibleNewParent1.myParentSerial);
            }


            if(!isOkWithCluster) {
                //убираем из ожидаемого
                if (uidsToRemove.Count>0) {
                    // For example, saved uid U under M is reported under N with no column for N.
                    // Entries of N and M are dropped, and Init reloads without them, so U's next
                    // report takes the unknown path.
                    MainDataStorage.GadgetData[] copyOfItems = new MainDataStorage.GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                    MainDataStorage.self.progress.assignedGadgets.CopyTo(copyOfItems);
                    MainDataStorage.self.progress.assignedGadgets.Clear();

                    foreach (MainDataStorage.GadgetData g in copyOfItems) {
                        if (!uidsToRemove.Contains(g.master_uid)) {
                            MainDataStorage.self.progress.assignedGadgets.Add(g);
                        }
                    }

                    //Перезагружаем

                    MainDataStorage.self.SaveGameProgress();
                    // Returns without placing the device. It is placed on a later report, once the
                    // saved state is consistent.
                    Init();
                    return;
                } else {
                    

                    ClusterColumn cluster = clusters_assigned[fittedGadget.clusterPosition];
                    cluster.myParentSerial = master_serial;


                    List<Transform> indicies = cluster.grid.GetChildList();

                    int index = 0;
                    foreach (Transform t in indicies) {
                        if (index == fittedGadget.positionInCluster) {
                            currentGadgets.Add(uid, t.GetComponent<GadgetElement>());
                            t.GetComponent<GadgetElement>().SetElement(uid, master_serial, addr, fittedGadget.positionInCluster, fittedGadget.clusterPosition);
                            t.GetComponent<GadgetElement>().UpdateElement(deviceStatus);
                            break;
                        }
                        index++;
                    }
                }
                
            } else {

                // The saved slot is found by child order in parent1's grid, the same order Recount
                // saves.
                List<Transform> indicies2 = possibleNewParent1.grid.GetChildList();

                int index2 = 0;
                foreach (Transform t in indicies2) {
                    if (index2 == fittedGadget.positionInCluster) {
                        currentGadgets.Add(uid, t.GetComponent<GadgetElement>());
                        t.GetComponent<GadgetElement>().SetElement(uid, master_serial, addr, fittedGadget.positionInCluster, fittedGadget.clusterPosition);
                        t.GetComponent<GadgetElement>().UpdateElement(deviceStatus);
                        break;
                    }
                    index2++;
                }
            }
        }

        

        //Если там же и id
        //то проверяем позиции
        //если они изменились, стираем
            
        if (!isFindUid) {
            // An unknown device under a master that already owns a top column frees that whole
            // column rather than adding to it.
            ClusterColumn findedCluster = null;
            bool isFind = false;

            //Если родитель не равен сохраненному родителю, сохраненному или уже записанному
            //то удаляем старую карту
            //если равен, проверяем наличие в уже заполненных
            for (int a = 0; a < clusters_assigned.Length; a++) {
                ClusterColumn c = clusters_assigned [a];
                if (c.myParentSerial == master_serial) {
                    findedCluster = c;
                    isFind = true;
                    break;
                }
            }

            if (isFind) {
                //находимся в сохраненной карте
                RemoveColumn(findedCluster);
                return;
            
            } else {

                // A bottom column already bound to this master takes the device in its first
                // empty, offline slot.
                bool isFind2 = false;
                for (int a = 0; a<clusters_unassigned.Length; a++) {
                    ClusterColumn c = clusters_unassigned [a];

                    if (c.myParentSerial == master_serial) {
                        isFind2 = true;

                        //Проверяем уже заполненные
                        bool isUpdated = false;
                        List<Transform> ordered = c.grid.GetChildList();
                        for (int b = 0; b < ordered.Count; b++) {
                            GadgetElement g = ordered [b].GetComponent<GadgetElement>();
                            // The position saved for the element is b, its grid order, and the
                            // column index is a in clusters_unassigned.
                            if (!g.isOnline && g.uid == "") {
                                
                                g.SetElement(uid, master_serial, addr, b, a);

                                g.UpdateElement(deviceStatus);
                                c.ResetSensorButton();
                                currentGadgets.Add(uid, g);

                                isUpdated = true;

                                noDevicesLabel.SetActive(false);
                                break;
                            }
                        }

                        if (isUpdated)break;

                        // Reached when the master's column has no free slot. The device stays
                        // untracked.
                        Debug.Log(":::ERROR!::: CANT FIND ELEMENT insine a parent cluster");
                        break;
                    }
                }

                if (!isFind2) {

                    // A new master takes the first free bottom column and starts in slot 0. If
                    // none is free, the report is dropped.
                    for (int a = 0; a<clusters_unassigned.Length; a++) {
                        ClusterColumn c = clusters_unassigned [a];
                        if (c.myParentSerial == "") {
                            c.myParentSerial = master_serial;
                            c.EnableButton();

                            c.gadgets[0].SetElement(uid, master_serial, addr, 0, a);
                            c.gadgets[0].UpdateElement(deviceStatus);
                            currentGadgets.Add(uid, c.gadgets[0]);
                            c.gameObject.SetActive(true);

                            c.ResetSensorButton();

                            bottomGrid.Reposition();

                            noDevicesLabel.SetActive(false);
                            return;
                        }
                    
                    
                    }

                }

            }

        }

    }

    /// <summary>
    /// Rebuilds the saved list from scratch out of every top slot flagged isAssigned. Bottom
    /// columns are never saved.
    /// </summary>
    internal void ReadAndSaveData() {
        MainDataStorage.self.progress.assignedGadgets = new List<MainDataStorage.GadgetData>();

        foreach (ClusterColumn c in clusters_assigned) {
            foreach (GadgetElement g in c.gadgets) {
                if (g.isAssigned) {
                    Debug.Log("***Saving... "+g.uid +" cl pos = "+g.clusterPosition + 
                        " g.positionInCluster = "+g.positionInCluster);
                    var newGadget = new MainDataStorage.GadgetData ();
                    newGadget.uid = g.uid;
                    newGadget.master_uid = g.master_uid;
                    newGadget.clusterPosition = g.clusterPosition;
                    newGadget.positionInCluster = g.positionInCluster;
                    MainDataStorage.self.progress.assignedGadgets.Add (newGadget);
                }
            }
        }

        MainDataStorage.self.SaveGameProgress();
        GetComponent<ClusterDesktop>().ClearCurrentGadgets();

    }

    /// <summary>
    /// The serial whose column needs renumbering. PositionChangedInCluster sets it just before
    /// Recount reads it.
    /// </summary>
    string recountGadget;
    internal void PositionChangedInCluster(GadgetElement gadgetElement) {
        recountGadget = gadgetElement.master_uid;
        Recount();
    }

    /// <summary>
    /// Renumbers slots by grid order after a reorder. For example, children now in order [C, A, B]
    /// get positions 0, 1 and 2, and the save then stores them.
    /// </summary>
    void Recount () {
        
        foreach (ClusterColumn c in clusters_assigned) {            
            if (c.myParentSerial == recountGadget) {
                List<Transform> indicies = c.grid.GetChildList();
                int index = 0;
                foreach (Transform t in indicies) {
                    t.GetComponent<GadgetElement>().positionInCluster = index;
                    index++;
                }
            }
        }

        //сохраняем
        ReadAndSaveData();
    }
}

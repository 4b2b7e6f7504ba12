/*
 * Drives the panel for one selected device, showing its status header, battery, cartridge,
 * firmware and thermo indicators, action buttons, progress timer and circle, and four channel
 * graphs with result legends. SetData is the main entry point. It reads a GadgetElement's
 * deviceStatus, writes per-channel result codes into CurTest, picks the widgets for the status,
 * and for running, finished or failed tests calls UpdateWorkingData to refresh the time estimate,
 * progress and graphs. Show and Hide fade myPanel, and delayed Invoke calls let grids re-layout
 * after activation changes. Nearly every step branches on CoreDesktop.self.isBluetooth.
 */
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// Sibling components (CoreDesktop, DetailsDesktop, MainMenuDesktop, MultiChartsDesktop,
/// WhatNextDesktop, ClusterDesktop) are fetched with GetComponent, so this script must sit on the
/// same GameObject as them.
/// </summary>
public class SelectedDeviceDesktop : MonoBehaviour {

	/// <summary>
	/// Root of the panel. Show and Hide fade it with the TweenAlpha it must carry, and SetDisable
	/// deactivates it once the fade-out ends.
	/// </summary>
	public GameObject myPanel;
	/// <summary>
	/// Small grid holding the indicator icons; it is repositioned whenever no_cartridge, timer,
	/// firmware_warning or termoSign change visibility.
	/// </summary>
	public UIGrid grid;

	/// <summary>
	/// In the non-Bluetooth path SetData shows this unless the assay status is Injected or Ready or
	/// the device is a thermo device; a battery at or below 20 percent also hides it in favour of
	/// red_label.
	/// </summary>
	public GameObject no_cartridge;
	public GameObject firmware_warning;
	public UISprite battery;
	public UI2DSprite batteryBorder;
	/// <summary>
	/// Shown only when the battery charge is 20 percent or less; SetData hides it first on every
	/// call.
	/// </summary>
	public GameObject red_label;
	public UILabel battery_percent_label;
	
	[Space] public UILabel header_label;
	public UILabel device_uid_label;
	public UILabel assay_id_label;

	[Space]
	public GameObject btnRename;
	/// <summary>
	/// Each button below is turned off at the start of SetData's button section, and each status
	/// case then turns on only the ones it needs.
	/// </summary>
	public GameObject btnLaunchTest;
	public GameObject btnStartNaming;
	public GameObject btnError;
	public GameObject btnDropWarning;
	public GameObject btnWarning_areyousure;
	public UILabel warningReason;
	public GameObject imgDefault;
	public GameObject imgCartridge;
	public GameObject imgSticker;

	[Space] public GameObject panel_initial;
	public GameObject panel_working_nographs;
	public GameObject panel_finished;
	public GameObject panel_updating;

	/// <summary>
	/// Element currently displayed. SetData and ExpandOldClicked assign it; ExpandClicked,
	/// UpdateWorkingData, ClickedShowCharts and the warning handlers read it, so SetData must have
	/// run before them.
	/// </summary>
	GadgetElement _el;


	[Space]
	public UILabel time;
	/// <summary>
	/// Text of the remaining-time estimate built by UpdateWorkingData; cleared once the test is
	/// Finished.
	/// </summary>
	public UILabel percent;
	public UISprite progress;
	/// <summary>
	/// Progress bar width at 100 percent; UpdateWorkingData scales it by the completion percentage.
	/// </summary>
	public float maxProgressbar;

	public GameObject timer;
	public UILabel timerLabel;

	[Space] public GameObject graph_panel;
	public UIGrid toplevel_grid;
	/// <summary>
	/// Holds graph_panel's active state from the start of SetData so the end of SetData repositions
	/// toplevel_grid only when that state changed.
	/// </summary>
	private bool graphLast;

	/// <summary>
	/// Legend labels map to channels as legend1 red/channel 0, legend2 yellow/channel 1, legend3
	/// blue/channel 2, legend4 green/channel 3, matching UpdateAllLegends and UpdateWorkingData.
	/// </summary>
	public UILabel legend1;
	public UILabel legend2;
	public UILabel legend3;
	public UILabel legend4;

	[Space]
	public GraphDataLowLevel blueGraph;
	/// <summary>
	/// Each graph draws one channel of CurTest.sample.Points; SetData returns a height that
	/// UpdateWorkingData combines into one shared y-axis maximum.
	/// </summary>
	public GraphDataLowLevel redGraph;
	public GraphDataLowLevel yellowGraph;
	public GraphDataLowLevel greenGraph;
	/// <summary>
	/// Optional horizontal threshold line, drawn only when the HardwareAlgPhoton algorithm is
	/// selected.
	/// </summary>
	public GraphDataLowLevel treshholdGraph;

	[Space]
	public UIToggle rawDataToggle;

	/// <summary>
	/// The first Show after Init defers grid repositioning by 0.1 s via DelayedRepo instead of
	/// repositioning at once.
	/// </summary>
	bool isFirstLaunch = true;
	/// <summary>
	/// Channel visibility flags. Show sets all four true, ClickedLegend flips them,
	/// UpdateAllLegends dims legends from them, and UpdateWorkingData uses them both for graph
	/// visibility and for excluding hidden channels from the y-axis maximum.
	/// </summary>
	bool isShowRed;
	bool isShowBlue;
	bool isShowYellow;
	bool isShowGreen;

	/// <summary>
	/// Blocks repeated Hide calls while the fade-out runs; SetDisable and Show clear it.
	/// </summary>
	bool isHiding;

	public UILabel ymin;
	public UILabel ymax;

	public TimeControl tcontrol;

	public UIGrid legendGrid;

	[Space]
	public GameObject areYouSureButton;
	/// <summary>
	/// Abort button whose width tween replays when the confirmation button times out in
	/// StopShowingButton.
	/// </summary>
	public GameObject AbortButton;
	
	bool isShowingDetails;

	public GameObject graphCont;

	[Space]
	public GameObject singleTab;
	public GameObject multiTab;
	/// <summary>
	/// Filled lazily by ShowMulti; DisplayMultiCharts relies on it being assigned.
	/// </summary>
	internal MultiChartsDesktop mcharts;

	public UI2DSprite circleFiller;
	public UILabel circlePercent;
	/// <summary>
	/// Update eases currentCircle toward targetCircle each frame. UpdateWorkingData sets the target
	/// from uPercentComplete / 1000, so for example 250 gives a fill of 0.25.
	/// </summary>
	private float targetCircle;
	private float currentCircle;

	public GameObject chartsContainer;

	/// <summary>
	/// Set by NeedUpdate so that the next SetData call is swallowed while the updating panel stays
	/// on screen.
	/// </summary>
	bool isUpdating;

	public GameObject circleContainer;
	public UILabel resultText;

	/// <summary>
	/// SetData only ever raises this flag; a false argument keeps the previous value. In Bluetooth
	/// mode it decides whether an Error status is displayed or auto-reset.
	/// </summary>
	internal bool isDisplayError;

	public GameObject btnExpandOldData;

	public GameObject graphToMove;
	public GameObject mark;

	// for debug errors
	internal string warningCode = null;
	/// <summary>
	/// Makes the Bluetooth Warning branch send the reason request and reset the warning images once
	/// per warning episode. Every other status, and both warning buttons, clear it.
	/// </summary>
	bool isShowingDropWarning = false;

	public GameObject termoSign;
	public UILabel termoLabel;
	/// <summary>
	/// True when the thermo sign is visible, i.e. dictOfType holds 1 for the device in
	/// non-Bluetooth mode. It suppresses the firmware and cartridge indicators and changes how a
	/// new test is started.
	/// </summary>
	bool currentTermo = false;

	public GameObject LabelNoPointsReceivedProgress;
	public GameObject contGraphToHide;

	public NewLegendController newLegends;

	public UILabel debugVersionDeviceFirmware;

	/// <summary>
	/// Returns the panel to its starting layout: single-chart tab, hidden graph and circle, empty
	/// result text, and isFirstLaunch re-armed so the next Show defers grid layout.
	/// </summary>
	public void Init(){
		isFirstLaunch = true;
		if (circleContainer != null) {
			circleContainer.SetActive(false);
		}
		singleTab.SetActive(true);
		multiTab.SetActive(false);
		graph_panel.SetActive (false);
		toplevel_grid.Reposition ();
		grid.Reposition ();
		if (resultText != null) {
			resultText.text = "";
		}

		// устанавливаем сам график в правильную позицию (чтобы смотрелся лучше)
		if (!CoreDesktop.self.isBluetooth) {
			// The graph's x position depends on the screen aspect: at or above 16:9 it is 336;
			// below that it is 404, or 435 when the aspect is under 1.54. For example, an aspect
			// of 1.6 gives 404 and 1.5 gives 435.
			if (Camera.main != null) {
				if (Camera.main.aspect >= 1.77777777778f) { // 16:9, 2.20:9, 2.165517:9, etc
					if (graphToMove != null) {
						graphToMove.transform.localPosition = new Vector3 (336, -93, 0);
					}

				} else {
					if (graphToMove != null) {
						graphToMove.transform.localPosition = new Vector3 (404, -93, 0);
						// This overwrites the 404 position set just above for narrower screens.
						if (Camera.main.aspect < 1.54f) { // 21:13
							graphToMove.transform.localPosition = new Vector3 (435, -93, 0);
						}
					}
				}
			}
		}
	}



	/// <summary>
	/// Fades the panel out and schedules SetDisable. It does nothing on a single-mobile layout,
	/// while a fade-out is already running, or when the panel is already inactive.
	/// </summary>
	internal void Hide(){

		if (CoreDesktop.self.isSingleMobile) {
			return;
		}

		if (isHiding) {
			return;
		}



		if (!(myPanel.gameObject.activeInHierarchy)) {
			return;
		}
		isHiding = true;


		graph_panel.SetActive (false);
		toplevel_grid.Reposition ();

		// The deactivation is scheduled 0.1 s past the tween duration so the reverse fade
		// completes before the object is switched off.
		myPanel.GetComponent<TweenAlpha>().PlayReverse();
		Invoke ("SetDisable", myPanel.GetComponent<TweenAlpha>().duration + 0.1f);
		areYouSureButton.SetActive (false);
		// Cancels the pending auto-hide from ClickedAbortTest, because the confirmation button is
		// already hidden here.
		CancelInvoke ("StopShowingButton");
	}

	/// <summary>
	/// Re-reads the single selection from ClusterDesktop and opens details in old-data raw view.
	/// graphCont is hidden before the checks, so when any link down to sample.Points is missing the
	/// method returns with it hidden until Show or BackFromDetails reactivates it.
	/// </summary>
	public void ExpandOldClicked(){
		graphCont.SetActive (false);

		_el = GetComponent<ClusterDesktop> ().GetCurrentSingleSelected ();
		if (_el == null) {
			return;
		}
		if (_el.CurTest == null) {
			return;
		}
		if (_el.CurTest.sample == null) {
			return;
		}
		if (_el.CurTest.sample.Points == null) {
			return;
		}


		// Points is a two-dimensional array of rows by CHANNELS (the threshold array in
		// UpdateWorkingData has the same shape), so Length / CHANNELS is the number of time steps.
		Debug.Log ("*** nump = " + (_el.CurTest.sample.Points.Length / TelvoMex.Sample.CHANNELS).ToString ());

		// The order matters: details open for the test first, then old data is loaded from sinfo,
		// then the view switches to raw.
		GetComponent<CoreDesktop>().ShowDetails(_el.CurTest);
		GetComponent<DetailsDesktop> ().ShowOldData (_el.sinfo);
		GetComponent<DetailsDesktop> ().ClickedRawData ();

	}

	/// <summary>
	/// Copies the device's last error into CurTest and, while the device is running, forces the
	/// test status to in_progress before DetailsDesktop shows it. Expects _el and its CurTest to be
	/// set.
	/// </summary>
	public void ExpandClicked()
	{

		graphCont.SetActive (false);

		_el.CurTest.errorCode = _el.deviceStatus.uLastError;

		if (_el.deviceStatus.status == TelvoMex.DeviceStatus.InProgress) {
			_el.CurTest.status = MainDataStorage.CompletedTests.TestStatus.in_progress;
		}

		GetComponent<CoreDesktop>().ShowDetails(_el.CurTest);
	}

	/// <summary>
	/// In non-Bluetooth mode the mark sprite is made visible at full scale in raw mode and
	/// transparent otherwise; graphCont comes back 0.3 s later.
	/// </summary>
	internal void BackFromDetails(){

		if (!CoreDesktop.self.isBluetooth) {
			if (DetailsDesktop.isRaw) {
				mark.GetComponent<UISprite> ().alpha = 1;
				mark.transform.localScale = new Vector3 (1, 1, 1);
			} else {
				mark.GetComponent<UISprite> ().alpha = 0;
			}
		}


		Invoke ("ShowGraphCont", 0.3f);

	}

	/// <summary>
	/// Eases the circle toward its target by 5 percent of the remaining gap each frame. From 0
	/// toward 0.5 the fill reads 0.025 after one frame and 0.04875 after two.
	/// </summary>
	public void Update(){
		if (this.isActiveAndEnabled) {
			if (circleFiller != null) {
				if (currentCircle != targetCircle) {
					currentCircle = Mathf.Lerp (currentCircle, targetCircle, 0.05f);
				}

				circleFiller.fillAmount = currentCircle;

			}
		}
	}


	private void ShowGraphCont(){
		graphCont.SetActive (true);
	}

	/// <summary>
	/// Switches to the updating panel and arms isUpdating. The next SetData returns early, and the
	/// one after that hides the panel.
	/// </summary>
	public void NeedUpdate(){
		isUpdating = true;
		panel_updating.SetActive (true);
		panel_initial.SetActive (false);
		panel_working_nographs.SetActive (false);
		if (panel_finished != null) {
			panel_finished.SetActive (false);
		}
		panel_initial.SetActive (false);
	}


	/// <summary>
	/// Accepts "red", "green", "yellow" or "blue" and flips that graph's active state and flag; any
	/// other string changes no flag. The choice follows activeInHierarchy, so a graph under an
	/// inactive parent counts as hidden and a click turns it on. Legends and graphs are then
	/// refreshed so the y-axis maximum drops hidden channels.
	/// </summary>
	public void ClickedLegend(string leg){
		Debug.Log ("clicked leg = " + leg);
		switch (leg) {
		case "red":
			if (!redGraph.gameObject.activeInHierarchy) {
				redGraph.gameObject.SetActive (true);
				isShowRed = true;
			} else {
				redGraph.gameObject.SetActive (false);
				isShowRed = false;
			}
			break;
		case "green":
			if (!greenGraph.gameObject.activeInHierarchy) {
				greenGraph.gameObject.SetActive (true);
				isShowGreen = true;
			} else {
				greenGraph.gameObject.SetActive (false);
				isShowGreen = false;
			}
			break;
		case "yellow":
			if (!yellowGraph.gameObject.activeInHierarchy) {
				yellowGraph.gameObject.SetActive (true);
				isShowYellow = true;
			} else {
				yellowGraph.gameObject.SetActive (false);
				isShowYellow = false;
			}
			break;
		case "blue":
			if (!blueGraph.gameObject.activeInHierarchy) {
				blueGraph.gameObject.SetActive (true);
				isShowBlue = true;
			} else {
				blueGraph.gameObject.SetActive (false);
				isShowBlue = false;
			}
			break;
		}
		UpdateAllLegends ();
		UpdateWorkingData ();
	}

	/// <summary>
	/// Shown channels get full opacity and hidden ones 0.3.
	/// </summary>
	private void UpdateAllLegends(){
		if (isShowRed) {
			legend1.alpha = 1.0f;
		} else {
			legend1.alpha = 0.3f;
		}
		if (isShowGreen) {
			legend4.alpha = 1.0f;
		} else {
			legend4.alpha = 0.3f;
		}
		if (isShowYellow) {
			legend2.alpha = 1.0f;
		} else {
			legend2.alpha = 0.3f;
		}
		if (isShowBlue) {
			legend3.alpha = 1.0f;
		} else {
			legend3.alpha = 0.3f;
		}
	}



	/// <summary>
	/// Public entry for UI bindings; it behaves exactly like ExpandClicked.
	/// </summary>
	public void ShowDetails(){
		ExpandClicked ();
	}

	/// <summary>
	/// DetailsDesktop.isRaw is static, so this setting is shared with the details view. In raw mode
	/// UpdateWorkingData also draws channels whose type is none.
	/// </summary>
	public void ClickedRawData(){
		DetailsDesktop.isRaw = rawDataToggle.value;
		UpdateWorkingData ();
	}

	/// <summary>
	/// Prepares the panel for a newly selected device and fades it in. It resets the circle, time
	/// text and indicators, makes all four channels visible, and cancels any pending SetDisable or
	/// abort-button timeout.
	/// </summary>
	internal void Show(){


		if (CoreDesktop.self.isBluetooth) {
			no_cartridge.SetActive (false);
			circleContainer.SetActive (false);
		}
		if (firmware_warning != null) {
			firmware_warning.SetActive (false);
		}
		if (termoSign != null) {
			termoSign.SetActive (false);
		}


		// Both values are zeroed so the circle does not animate from the previous device's
		// progress.
		currentCircle = 0;
		targetCircle = 0;
		isHiding = false;
		isShowRed = true;
		isShowBlue = true;
		isShowYellow = true;
		isShowGreen = true;
		if (circlePercent != null) {
			circlePercent.text = "0%";
		}
		time.text = "";

		redGraph.gameObject.SetActive (true);
		yellowGraph.gameObject.SetActive (true);
		greenGraph.gameObject.SetActive (true);
		blueGraph.gameObject.SetActive (true);

		graphCont.SetActive (true);

		areYouSureButton.SetActive (false);
		CancelInvoke ("StopShowingButton");

		// Makes the toggle mirror the static raw-mode flag, which details may have changed.
		rawDataToggle.value = DetailsDesktop.isRaw;

		// A Show during a running fade-out must cancel the scheduled SetDisable; otherwise the
		// panel would switch off right after appearing.
		CancelInvoke ("SetDisable");
		if (!(myPanel.activeInHierarchy)) {
			myPanel.SetActive (true);
		}
		myPanel.GetComponent<TweenAlpha>().PlayForward();

		if (legendGrid != null) {
			legendGrid.Reposition ();
		}

		// The first Show lays out the grids 0.1 s later through DelayedRepo; later Shows lay them
		// out at once.
		if (isFirstLaunch) {
			isFirstLaunch = false;
			Invoke ("DelayedRepo", 0.1f);
		} else {
			grid.Reposition();
			toplevel_grid.Reposition ();
		}
	}

	/// <summary>
	/// Deferred layout for the first Show, which repositions the outer grid before the inner one.
	/// </summary>
	void DelayedRepo(){
		toplevel_grid.Reposition ();
		grid.Reposition();
	}


	/// <summary>
	/// Ends a Hide by clearing the hiding guard and deactivating the panel; it runs via Invoke
	/// after the fade.
	/// </summary>
	void SetDisable(){
		isHiding = false;
		myPanel.SetActive (false);
	}


	/// <summary>
	/// Applies one device snapshot to the panel. It writes result codes into CurTest, sets the
	/// indicators and battery, resets the buttons, then switches on deviceStatus.status for the
	/// header, buttons and panels. UpdateWorkingData runs for InProgress and Finished, and for
	/// Error only outside Bluetooth mode and only when the device holds more than one point.
	/// </summary>
	internal void SetData(GadgetElement el, bool _isDisplayError=false){

		// Only Bluetooth mode tolerates a null element; the rest of the method dereferences el, so
		// non-Bluetooth callers must pass one.
		if (CoreDesktop.self.isBluetooth) {
			if (el == null) {
				return;
			}
		}

		// This makes the error display sticky: once any call passes true, later calls cannot lower
		// it.
		if (_isDisplayError) {
			isDisplayError = _isDisplayError;
		}


		// Handshake with NeedUpdate. With the updating panel visible, the first call after
		// NeedUpdate only clears isUpdating and returns; the next call hides the panel and carries
		// on.
		if (panel_updating.activeInHierarchy) {
			if (isUpdating) {
				isUpdating = false;
				return;
			} else {
				panel_updating.SetActive (false);
			}
		}

		this._el = el; // Ссылка на активный блок


		// resultText is cleared before the details check, so it empties even when the method stops
		// there.
		resultText.text = "";

		if (isShowingDetails) {
			return;
		}



		// The debug line holds the app version, device name, firmware number, then "c" with four
		// type digits from basicParamsData and "t" with four digits from the current test (see
		// GetTypeNumber). Any exception while building it is logged and the partial text stays.
		if (CoreDesktop.self.isBluetooth) {
			if (debugVersionDeviceFirmware != null) {
				debugVersionDeviceFirmware.text = Application.version + " ";
				try {
					if ((FoundDeviceListScript.selectedDevice != null)&&(FoundDeviceListScript.selectedDevice.Name != null)) {
						debugVersionDeviceFirmware.text += FoundDeviceListScript.selectedDevice.Name;
					}
					debugVersionDeviceFirmware.text += " " + (CoreDesktop.self.dictOfFirmware [_el.uid]).ToString ();
					debugVersionDeviceFirmware.text += " c";
					debugVersionDeviceFirmware.text += GetTypeNumber (MainDataStorage.self.basicParamsData.type1);
					debugVersionDeviceFirmware.text += GetTypeNumber (MainDataStorage.self.basicParamsData.type2);
					debugVersionDeviceFirmware.text += GetTypeNumber (MainDataStorage.self.basicParamsData.type3);
					debugVersionDeviceFirmware.text += GetTypeNumber (MainDataStorage.self.basicParamsData.type4);
					debugVersionDeviceFirmware.text += " t";
					if (_el.CurTest != null) {
						debugVersionDeviceFirmware.text += GetTypeNumber (_el.CurTest.type1);
						debugVersionDeviceFirmware.text += GetTypeNumber (_el.CurTest.type2);
						debugVersionDeviceFirmware.text += GetTypeNumber (_el.CurTest.type3);
						debugVersionDeviceFirmware.text += GetTypeNumber (_el.CurTest.type4);
					}
				} catch {
					Debug.Log ("Cant display debug data onscreen");
				}
			}
		}



		// Stores per-channel results as 2 for Positive, 1 for Negative and 0 for any other state.
		// States is read at indexes 0 to 3, so a non-null sample must have at least four states.
		if (_el.CurTest != null) {
			_el.CurTest.status = TranslateStatus (el.deviceStatus.status);
			_el.CurTest.res1 = 0;
			_el.CurTest.res2 = 0;
			_el.CurTest.res3 = 0;
			_el.CurTest.res4 = 0;
			if (_el.CurTest.sample != null) {
				if (_el.CurTest.sample.States [0] == TelvoMex.SampleState.Positive) {
					_el.CurTest.res1 = 2;
				}
				if (_el.CurTest.sample.States [0] == TelvoMex.SampleState.Negative) {
					_el.CurTest.res1 = 1;
				}
				if (_el.CurTest.sample.States [1] == TelvoMex.SampleState.Positive) {
					_el.CurTest.res2 = 2;
				}
				if (_el.CurTest.sample.States [1] == TelvoMex.SampleState.Negative) {
					_el.CurTest.res2 = 1;
				}
				if (_el.CurTest.sample.States [2] == TelvoMex.SampleState.Positive) {
					_el.CurTest.res3 = 2;
				}
				if (_el.CurTest.sample.States [2] == TelvoMex.SampleState.Negative) {
					_el.CurTest.res3 = 1;
				}
				if (_el.CurTest.sample.States [3] == TelvoMex.SampleState.Positive) {
					_el.CurTest.res4 = 2;
				}
				if (_el.CurTest.sample.States [3] == TelvoMex.SampleState.Negative) {
					_el.CurTest.res4 = 1;
				}
			}
		}

		// Baseline panels for every status; the InProgress case turns the working panel back on.
		panel_initial.SetActive (true);
		panel_working_nographs.SetActive (false);

		// Snapshots which indicators were visible, so MinigridReposition is scheduled only when
		// one of them actually changes.
		bool _wasTimer = timer.activeInHierarchy;
		bool _wasNoCart = no_cartridge.activeInHierarchy;
		bool _wasFirmwareWarn = false;
		bool _isFirmwareWarn = false;
		bool _wasThermo = false;

		currentTermo = false;

		if (termoSign != null) {
			_wasThermo = termoSign.activeInHierarchy;
		}
		if (firmware_warning != null) {
			_wasFirmwareWarn = firmware_warning.activeInHierarchy;
		}

		// SetData never shows graph_panel. It hides it unless the status is InProgress, Finished
		// or Error with a nonzero local point count; only UpdateWorkingData turns it on.
		graphLast = graph_panel.activeInHierarchy;
		if (el.deviceStatus.status == TelvoMex.DeviceStatus.InProgress ||
		    el.deviceStatus.status == TelvoMex.DeviceStatus.Finished ||
		    el.deviceStatus.status == TelvoMex.DeviceStatus.Error) {
			if (el.cntPoints == 0) {
				graph_panel.SetActive (false);
			}
		} else {
			graph_panel.SetActive (false);
		}


		// Thermo, firmware and cartridge indicators exist only outside Bluetooth mode, where
		// device type and firmware are looked up by uid in CoreDesktop's dictionaries.
		if (!CoreDesktop.self.isBluetooth) {

			if (termoSign != null) {
				if (CoreDesktop.self.dictOfType.ContainsKey (el.uid)) {
					if (CoreDesktop.self.dictOfType [el.uid] == 1) {
						termoSign.SetActive (true);
						// The temperature label shows uTemp divided by 10 and floored, so 253
						// shows 25. The thermo sign takes the battery border's place.
						int temperature = Mathf.FloorToInt (el.deviceStatus.uTemp / 10f);
						termoLabel.text = temperature.ToString();
						batteryBorder.gameObject.SetActive (false);
					} else {
						termoSign.SetActive (false);
						batteryBorder.gameObject.SetActive (true);
					}
				} else {
					termoSign.SetActive (false);
					batteryBorder.gameObject.SetActive (true);
				}
				currentTermo = termoSign.activeInHierarchy;
			}

			// инфо о версии прошивки
			if (firmware_warning != null) {
				// The firmware warning shows when no firmware number is known for the uid, or when
				// the number is below the threshold for the device's generation string. An
				// unlisted generation, or a uid with no generation entry, shows no warning. Thermo
				// devices never show it.
				if (CoreDesktop.self.dictOfFirmware.ContainsKey (el.uid)) {
					firmware_warning.SetActive (false);

					// проверка для разных поколений
					if (MainDataStorage.self.uidToFirmwareGeneration.ContainsKey (el.uid)) {
						if (MainDataStorage.self.uidToFirmwareGeneration [el.uid] == "132") {
							if (CoreDesktop.self.dictOfFirmware [el.uid] < MainDataStorage.self.ACTUAL_FIRMWARE) {
								firmware_warning.SetActive (true);
							}
						}
						if (MainDataStorage.self.uidToFirmwareGeneration [el.uid] == "305") {
							if (CoreDesktop.self.dictOfFirmware [el.uid] < MainDataStorage.self.ACTUAL_FIRMWARE_NEW) {
								firmware_warning.SetActive (true);
							}
						}
						if (MainDataStorage.self.uidToFirmwareGeneration [el.uid] == "1002") {
							if (CoreDesktop.self.dictOfFirmware [el.uid] < MainDataStorage.self.ACTUAL_FIRMWARE_CUBES) {
								firmware_warning.SetActive (true);
							}
						}

					}
				} else {
					firmware_warning.SetActive (true);
				}
				if (currentTermo) {
					firmware_warning.SetActive (false);
				}
				_isFirmwareWarn = firmware_warning.activeInHierarchy;
			}

			// The cartridge indicator hides when the assay is Injected or Ready or the device is a
			// thermo device, and shows otherwise.
			no_cartridge.SetActive(true);
			if (el.deviceStatus.assayStatus == TelvoMex.AssayStatus.Injected || el.deviceStatus.assayStatus == TelvoMex.AssayStatus.Ready) {
				no_cartridge.SetActive (false);
			} else if (currentTermo) {
				no_cartridge.SetActive (false);
			} else {
				no_cartridge.SetActive (true);
			}
		}

		if (el.deviceStatus.status == TelvoMex.DeviceStatus.InProgress) {
			timer.SetActive (true);
		} else {
			timer.SetActive (false);
		}

		// Repositioning is deferred 0.1 s so the grid lays out after the activation changes made
		// above.
		if (no_cartridge.activeInHierarchy != _wasNoCart ||
		    timer.activeInHierarchy != _wasTimer ||
		    _wasFirmwareWarn != _isFirmwareWarn ||
		    _wasThermo != currentTermo) {
			
			Invoke ("MinigridReposition", 0.1f);
		}


		// установка батареи
		byte uBatPercents = el.deviceStatus.uPercentBatteryCharge;

		// The battery gauge height is the charge fraction times 1000, and the label shows the
		// percent. For example, 50 gives a height of 500, "50%", and yellow.
		float procs = uBatPercents / 100f;
		battery.height = Mathf.FloorToInt (procs * 1000);
		float justItIsPercents = procs * 100;
		battery_percent_label.text = justItIsPercents.ToString () + "%";
		red_label.SetActive (false);

		// Above 50 percent the battery is green, 21 to 50 yellow, and 20 or below red. Red also
		// hides the cartridge indicator and shows red_label, overriding the choice made above.
		if (uBatPercents > 50) {
			SetColorElem (battery, "green");
			SetColorElem (batteryBorder, "green");
		} else if (uBatPercents <= 20) {
			SetColorElem (battery, "red");
			SetColorElem (batteryBorder, "red");
			no_cartridge.SetActive (false);
			red_label.SetActive (true);
		} else {
			SetColorElem (battery, "yellow");
			SetColorElem (batteryBorder, "yellow");
		}


		// кнопки
		btnStartNaming.SetActive (false);
		// Every button and the finished panel are switched off here, so each status case below
		// only has to turn on what it needs.
		btnRename.SetActive (false);
		btnLaunchTest.SetActive (false);
		btnError.SetActive (false);
		if (btnDropWarning != null) {
			btnDropWarning.SetActive (false);
		}
		panel_finished.SetActive (false);

		if (btnExpandOldData != null) {
			btnExpandOldData.SetActive (false);
		}
	

		switch (el.deviceStatus.status) {

		case TelvoMex.DeviceStatus.Initialization:
			header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("Busy", true);
			if (circleContainer != null) {
				circleContainer.SetActive (false);
			}
			break;

		// Available shows the naming button, and outside Bluetooth mode it also offers old data
		// when the device holds more than one point.
		case TelvoMex.DeviceStatus.Available:
			isShowingDropWarning = false;
			header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("Available", true);
			assay_id_label.text = Localization.Get ("assay id", true) + ": " + Localization.Get ("Not set", true);
			btnStartNaming.SetActive (true);
			if (circleContainer != null) {
				circleContainer.SetActive (false);
			}
			if (!CoreDesktop.self.isBluetooth) {
				if (btnExpandOldData != null) {
					if (el.deviceStatus.uCntPoints > 1) {
						btnExpandOldData.SetActive (true);
					}
				}
			}
			break;

		// Ready offers old data only when more than one point is reported and the test actually
		// holds sample points. Bluetooth mode shows launch and rename unless the assay id is
		// unset. Non-Bluetooth mode follows el.isReadyToStart, labelling the header Available when
		// the device is not ready.
		case TelvoMex.DeviceStatus.Ready:
			isShowingDropWarning = false;
			if (!CoreDesktop.self.isBluetooth) {

				if (btnExpandOldData != null) {
					if (el.deviceStatus.uCntPoints > 1) {
						if (_el.CurTest != null) {
							if (_el.CurTest.sample != null) {
								if (_el.CurTest.sample.Points != null) {
									btnExpandOldData.SetActive (true);
								}
							}
						}
					}
				}
			}
			if (CoreDesktop.self.isBluetooth) {
				header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("Ready", true);
				btnLaunchTest.SetActive (true);
				btnRename.SetActive (true);

				if (circleContainer != null) {
					circleContainer.SetActive (false);
				}

				// The assay id counts as unset when there is no test, or when cartridgeID is
				// empty, null, or equal to the localized "Not set" text.
				bool isAssayIdNotSet = false;
				if (el.CurTest == null) {
					isAssayIdNotSet = true;
				} else if ((el.CurTest.cartridgeID == "") || (el.CurTest.cartridgeID == null) || (el.CurTest.cartridgeID == Localization.Get ("Not set", true))) {
					isAssayIdNotSet = true;
				}
				if (isAssayIdNotSet) {
					btnLaunchTest.SetActive (false);
					btnRename.SetActive (false);
					btnStartNaming.SetActive (true);
				}
			} else {
				assay_id_label.text = Localization.Get ("assay id", true) + ": " + (el.CurTest != null ? el.CurTest.cartridgeID : Localization.Get ("Not set", true));
				if (el.isReadyToStart){
					header_label.text = Localization.Get("status", true) + ": " + 	Localization.Get("Ready", true);
					btnLaunchTest.SetActive(true);
					btnRename.SetActive(true);
					btnStartNaming.SetActive(false);
				} else {
					header_label.text = Localization.Get("status", true) + ": " + 	Localization.Get("Available", true);
					btnLaunchTest.SetActive(false);
					btnRename.SetActive(false);
					btnStartNaming.SetActive(true);
				}
			}
			break;

		// InProgress reads CurTest.cartridgeID outside Bluetooth mode without a null check, so a
		// running device must have a CurTest there.
		case TelvoMex.DeviceStatus.InProgress:
			isShowingDropWarning = false;
			if (!CoreDesktop.self.isBluetooth) {
				assay_id_label.text = Localization.Get ("assay id", true) + ": " + el.CurTest.cartridgeID;
			}
			header_label.text = Localization.Get ("status", true) + ": " + 	Localization.Get ("In progress", true);

			panel_working_nographs.SetActive (true);

			if (circleContainer != null) {
				circleContainer.SetActive (true);
			}

			UpdateWorkingData ();


			// The timer shows seconds since the test start. A start of 1000 and a current time of
			// 1754 give 754 seconds.
			if (_el.CurTest != null) {
				int nowUnix = CoreDesktop.self.GetCurrentUnixTime ();
				int startUnix = _el.CurTest.timeDateUnix;
				int elapsedSec = nowUnix - startUnix;
				timerLabel.text = CoreDesktop.BasicTools.SecondsToTimecode (elapsedSec);
			}

			if (btnExpandOldData != null) {
				btnExpandOldData.SetActive (false);
			}


			break;

		// Finished shows the finished panel and the progress circle; thermo devices also get the
		// naming button to begin another run.
		case TelvoMex.DeviceStatus.Finished:
			isShowingDropWarning = false;
			if (!CoreDesktop.self.isBluetooth) {
				assay_id_label.text = Localization.Get ("assay id", true) + ": " + el.CurTest.cartridgeID;
			}
			header_label.text = Localization.Get("status", true) + ": " +  Localization.Get("Completed", true);

			panel_finished.SetActive (true);
			UpdateWorkingData ();

			if (circleContainer != null) {
				circleContainer.SetActive (true);
			}

			if (btnExpandOldData != null) {
				btnExpandOldData.SetActive (false);
			}

			if (currentTermo) {
				btnStartNaming.SetActive (true);
			}
			break;

		case TelvoMex.DeviceStatus.Warning:
			if (!CoreDesktop.self.isBluetooth) {
				assay_id_label.text = Localization.Get ("assay id", true) + ": " + el.CurTest.cartridgeID;

				header_label.text = Localization.Get("status", true) + ": " + Localization.Get("Warning", true) + "\n";
				short reason;
				// The reason is read synchronously from lpad and formatted as "W" plus uppercase
				// hex, so 26 becomes "W1A". That code is logged and used as the localization key
				// for the header.
				CoreDesktop.self.lpad.Confirm(new TelvoMex.SAddress(){sSerial=el.master_uid, nAddress=el.nAddress}, TelvoMex.ConfirmType.GetReason, out reason);
				warningCode = "W" + reason.ToString("X");
				Debug.Log (warningCode);
				header_label.text += Localization.Get (warningCode, true);
				if (btnDropWarning != null) {
					btnDropWarning.SetActive (true);
				}
				btnLaunchTest.SetActive (false);
			} else {
				// In Bluetooth mode the first Warning of an episode hides the debug charts, asks
				// the device for the reason (answered through GotReasonBT), shows a loading text
				// and the default image, and hides the confirm button. Later Warning updates only
				// keep the drop-warning button visible.
				if (btnDropWarning != null) {
					if (!isShowingDropWarning) {
						GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();
						isShowingDropWarning = true;
						btnDropWarning.SetActive (true);
						// посылаем запрос на получение причины варнинга
						CoreDesktop.self.GetWarningBT ();

						warningReason.text = Localization.Get ("Loading", true);
						// курок по дефолту
						imgDefault.SetActive (true);
						imgCartridge.SetActive (false);
						imgSticker.SetActive (false);
						btnWarning_areyousure.GetComponent<ConfirmButtonScript>().HideButton();
					} else {
						btnDropWarning.SetActive (true);
					}
				}
			}
			break;

		// Offers old data outside Bluetooth mode only while the graph panel is hidden and more
		// than one point exists.
		case TelvoMex.DeviceStatus.Error:
			isShowingDropWarning = false;
			if (!CoreDesktop.self.isBluetooth) {
				assay_id_label.text = Localization.Get ("assay id", true) + ": " + el.CurTest.cartridgeID;
			}

			if (!CoreDesktop.self.isBluetooth) {
				if (btnExpandOldData != null) {
					if (el.deviceStatus.uCntPoints > 1) {
						if (!graph_panel.activeInHierarchy) {
							btnExpandOldData.SetActive (true);
						}
					}
				}
			}
			// The error text comes from the localized tag for uLastError; the UserInterrupted flag
			// replaces it with the abort text.
			string err = Localization.Get (TelvoMex.Errors.GetTag (el.deviceStatus.uLastError), true);
			if (el.deviceStatus.Flags.HasFlag (TelvoMex.Flag.UserInterrupted)) {
				err = Localization.Get ("error aborted", true);
			}
			// With isDisplayError set, Bluetooth mode shows the error, the error button and the
			// finished panel, and the circle ends up visible. Otherwise it presents the device as
			// Available and asks CoreDesktop to reset errors automatically.
			if (CoreDesktop.self.isBluetooth) {
				if (isDisplayError) {
					if (circleContainer != null) {
						circleContainer.SetActive (false);
					}
					string pre = "";
					if (!el.deviceStatus.Flags.HasFlag (TelvoMex.Flag.UserInterrupted)) {
						pre = Localization.Get ("Error", true);
					}
					header_label.text = Localization.Get ("status", true) + ": " + pre + "\n" + err;

					btnError.SetActive(true);
					btnLaunchTest.SetActive(false);
					panel_finished.SetActive(true);

					if (circleContainer != null) {
						circleContainer.SetActive (true);
					}

				} else {
					header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("Available", true);
					btnStartNaming.SetActive (true);
					if (circleContainer != null) {
						circleContainer.SetActive (false);
					}
					GetComponent<CoreDesktop> ().AutoResetErrors ();
				}
			} else {
				header_label.text = Localization.Get("status", true) +  ": " + Localization.Get("Error", true) +  "\n" + err;
				btnError.SetActive(true);
				btnLaunchTest.SetActive(false);
				if (circleContainer != null) {
					circleContainer.SetActive (false);
				}


				// Graphs refresh only when the device holds more than one point; UpdateWorkingData
				// still needs more than two before it draws.
				if (el.deviceStatus.uCntPoints > 1) {
					UpdateWorkingData ();
				}
			}

			break;

		// Maintenance, FirmwareUpdate and Initialization all show the Busy header with the circle
		// hidden.
		case TelvoMex.DeviceStatus.Maintenance:
			header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("Busy", true);
			btnLaunchTest.SetActive (false);
			if (circleContainer != null) {
				circleContainer.SetActive (false);
			}
			break;

		case TelvoMex.DeviceStatus.FirmwareUpdate:
			btnLaunchTest.SetActive(false);
			header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("Busy", true);
			if (circleContainer != null) {
				circleContainer.SetActive (false);
			}
			break;

		// Any other status shows a warming-up header outside Bluetooth mode; Bluetooth mode leaves
		// the header unchanged.
		default:
			if (!CoreDesktop.self.isBluetooth) {

				header_label.text = Localization.Get ("status", true) + ": " + Localization.Get ("status warming up", true);
				assay_id_label.text = "";
			}
			break;
		}


		// In Bluetooth mode the assay label holds the bare cartridge id with no prefix, replacing
		// any text set by the status cases.
		if (CoreDesktop.self.isBluetooth) {
			if (el.CurTest != null) {
				if (el.CurTest.cartridgeID != null) {
					assay_id_label.text = el.CurTest.cartridgeID;
				} else {
					assay_id_label.text = Localization.Get ("Not set", true);
				}
			} else {
				assay_id_label.text = Localization.Get ("Not set", true);
			}
		}

		device_uid_label.text = Localization.Get ("device id", true) + ": " + CoreDesktop.self.GetManuf (el.uid);

		// graphLast was captured before the status handling, so the top-level grid re-lays out
		// only when graph visibility changed.
		if (graphLast != graph_panel.activeInHierarchy) {
			toplevel_grid.Reposition ();
		}


	}

	/// <summary>
	/// Maps analysis types to the digits "0" to "4" for the debug line; an unlisted value gives an
	/// empty string. GetTypeByByte is the inverse, and the two must stay in sync.
	/// </summary>
	internal string GetTypeNumber(MainDataStorage.CompletedTests.AnalizType t){
		string retStr = "";

		if (t == MainDataStorage.CompletedTests.AnalizType.none) {
			retStr = "0";
		}

		if (t == MainDataStorage.CompletedTests.AnalizType.IPC) {
			retStr = "1";
		}

		if (t == MainDataStorage.CompletedTests.AnalizType.covid) {
			retStr = "2";
		}

		if (t == MainDataStorage.CompletedTests.AnalizType.fluA) {
			retStr = "3";
		}

		if (t == MainDataStorage.CompletedTests.AnalizType.fluB) {
			retStr = "4";
		}

		return retStr;
	}

	/// <summary>
	/// Converts a type byte 0 to 4 into an analysis type; any other byte yields none.
	/// </summary>
	internal MainDataStorage.CompletedTests.AnalizType GetTypeByByte(byte t){
		MainDataStorage.CompletedTests.AnalizType retType = MainDataStorage.CompletedTests.AnalizType.none;

		if (t == 0) {
			retType = MainDataStorage.CompletedTests.AnalizType.none;
		}

		if (t == 1) {
			retType = MainDataStorage.CompletedTests.AnalizType.IPC;
		}

		if (t == 2) {
			retType = MainDataStorage.CompletedTests.AnalizType.covid;
		}

		if (t == 3) {
			retType = MainDataStorage.CompletedTests.AnalizType.fluA;
		}

		if (t == 4) {
			retType = MainDataStorage.CompletedTests.AnalizType.fluB;
		}

		return retType;
	}

	/// <summary>
	/// Thermo devices are first set ready through CoreDesktop. If the device had Finished, the
	/// start-test flow opens 0.6 s later; otherwise it opens at once. Other devices open it
	/// directly.
	/// </summary>
	public void ClickedStartNewTest(){
		if (currentTermo) {
			CoreDesktop.self.SetReady (_el);
			if (_el.deviceStatus.status == TelvoMex.DeviceStatus.Finished) {
				Invoke ("InvokedNewTest", 0.6f);
			} else {
				GetComponent<MainMenuDesktop> ().ClickedStartTest ();
			}
		} else {
			GetComponent<MainMenuDesktop> ().ClickedStartTest ();
		}

	}

	private void InvokedNewTest(){
		GetComponent<MainMenuDesktop> ().ClickedStartTest ();
	}


	/// <summary>
	/// Codes W301, W302 and W304 show the cartridge image, and W303 shows the sticker image. Any
	/// other code leaves the default image that SetData selected. The reason text is the localized
	/// code.
	/// </summary>
	public void GotReasonBT(string _warningCode){

		if (_warningCode == "W304"||_warningCode == "W302"||_warningCode == "W301") {
			imgDefault.SetActive (false);
			imgCartridge.SetActive (true);
			imgSticker.SetActive (false);
		}

		if (_warningCode == "W303") {
			imgDefault.SetActive (false);
			imgCartridge.SetActive (false);
			imgSticker.SetActive (true);
		}

		warningReason.text = Localization.Get (_warningCode, true);
	}


	/// <summary>
	/// Accepts the warning. Non-Bluetooth mode sends Proceed to the device at the element's
	/// address; Bluetooth mode shows the updating panel and sends confirmation 0, so the next
	/// SetData is swallowed.
	/// </summary>
	public void ClickedResetWarning(){
		if (btnDropWarning != null) {
			btnDropWarning.SetActive (false);
		}
		isShowingDropWarning = false;
		if (!CoreDesktop.self.isBluetooth) {
			short _result;
			CoreDesktop.self.lpad.Confirm(new TelvoMex.SAddress(){sSerial=_el.master_uid, nAddress=_el.nAddress}, TelvoMex.ConfirmType.Proceed, out _result);
		} else {
			NeedUpdate ();
			CoreDesktop.self.ConfirmBT (0);
		}
	}

	/// <summary>
	/// Refuses the warning, the counterpart of ClickedResetWarning: Refuse for lpad, or
	/// confirmation 1 over Bluetooth.
	/// </summary>
	public void ClickedDenyWarning(){
		if (btnDropWarning != null) {
			btnDropWarning.SetActive (false);
		}
		isShowingDropWarning = false;
		if (!CoreDesktop.self.isBluetooth) {
			short _result;
			CoreDesktop.self.lpad.Confirm(new TelvoMex.SAddress(){sSerial=_el.master_uid, nAddress=_el.nAddress}, TelvoMex.ConfirmType.Refuse, out _result);
		} else {
			NeedUpdate ();
			CoreDesktop.self.ConfirmBT (1);
		}
	}

	/// <summary>
	/// Hides the charts container when it is open; HideDebugGraphs does the same.
	/// </summary>
	public void HideGraphs(){

		if (chartsContainer != null) {
			if (chartsContainer.activeInHierarchy) {
				chartsContainer.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Returns the value from MultiChartsDesktop.Show for the item, or 0 for a null item; ShowMulti
	/// must have assigned mcharts first.
	/// </summary>
	internal float DisplayMultiCharts(GadgetElement item){
		if (item != null) {
			return mcharts.Show (item);
		}
		return 0;
	}

	/// <summary>
	/// Marks MultiChartsDesktop as multi, swaps the tabs when needed, and caches the component for
	/// DisplayMultiCharts.
	/// </summary>
	internal void ShowMulti(){
		GetComponent<MultiChartsDesktop> ().isMulti = true;
		if (!multiTab.activeInHierarchy) {
			singleTab.SetActive (false);
			multiTab.SetActive (true);
		}
		if (mcharts == null) {
			mcharts = GetComponent<MultiChartsDesktop> ();
		}
	}

	/// <summary>
	/// Clears the multi flag; when the single tab was hidden it shows it, restores the mark sprite
	/// for raw mode outside Bluetooth, and hides the multi tab.
	/// </summary>
	internal void ShowSingle(){
		GetComponent<MultiChartsDesktop> ().isMulti = false;
		if (!singleTab.activeInHierarchy) {
			singleTab.SetActive (true);

			if (!CoreDesktop.self.isBluetooth) {
				if (DetailsDesktop.isRaw) {
					mark.GetComponent<UISprite> ().alpha = 1;
					mark.transform.localScale = new Vector3 (1, 1, 1);
				} else {
					mark.GetComponent<UISprite> ().alpha = 0;
				}
			}

			multiTab.SetActive (false);
		}
	}

	private void ResetTogglik(){
		if (CoreDesktop.self.isBluetooth) {
		}
	}

	/// <summary>
	/// Converts a device status into the stored test status. Initialization, Maintenance and
	/// FirmwareUpdate become busy, InProgress becomes progress_connected, and Warning or any
	/// unlisted status falls back to available.
	/// </summary>
	internal MainDataStorage.CompletedTests.TestStatus TranslateStatus(TelvoMex.DeviceStatus status){
		MainDataStorage.CompletedTests.TestStatus _status = MainDataStorage.CompletedTests.TestStatus.available;
		switch (status) {
		case TelvoMex.DeviceStatus.Initialization:
			_status = MainDataStorage.CompletedTests.TestStatus.busy;
			break;
		case TelvoMex.DeviceStatus.Available:
			_status = MainDataStorage.CompletedTests.TestStatus.available;
			break;
		case TelvoMex.DeviceStatus.Ready:
			_status = MainDataStorage.CompletedTests.TestStatus.ready;
			break;
		case TelvoMex.DeviceStatus.InProgress:
			_status = MainDataStorage.CompletedTests.TestStatus.progress_connected;
			break;
		case TelvoMex.DeviceStatus.Finished:
			_status = MainDataStorage.CompletedTests.TestStatus.completed;
			break;
		case TelvoMex.DeviceStatus.Error:
			_status = MainDataStorage.CompletedTests.TestStatus.error;
			break;
		case TelvoMex.DeviceStatus.Maintenance:
			_status = MainDataStorage.CompletedTests.TestStatus.busy;
			break;
		case TelvoMex.DeviceStatus.FirmwareUpdate:
			_status = MainDataStorage.CompletedTests.TestStatus.busy;
			break;
		default:
			
			break;
		}
		return _status;
	}

	/// <summary>
	/// Called through Invoke by name from SetData, so renaming it breaks the delayed call.
	/// </summary>
	public void MinigridReposition(){
		grid.Reposition ();
	}

	/// <summary>
	/// Refreshes the remaining time, percent texts, circle target and progress bar. When the device
	/// reports more than two points it also redraws the four channel graphs, legends, the overall
	/// result text, the shared y-axis maximum and, for the photon algorithm, the threshold line. It
	/// returns without change when _el or its CurTest is missing.
	/// </summary>
	internal void UpdateWorkingData()
	{
		if (_el == null) {
			return;
		}

		if (_el.CurTest == null) {
			Debug.Log ("::: UpdateWorkingData _el.curTest = null");
			return;
		}
		// Publishes the test into the shared progress store; the default time estimate below reads
		// it from there.
		MainDataStorage.self.progress.currentTest = _el.CurTest;


		// проставляем время по дефолту
		int t = CoreDesktop.self.GetCurrentUnixTime ();
		// The default remaining time is the test start plus its duration minus now. Start 1000,
		// duration 1800 and now 1600 leave 1200 seconds, shown as "~20".
		int d = MainDataStorage.self.progress.currentTest.timeDateUnix + MainDataStorage.self.progress.currentTest.timeToTest - t;

		// Once points arrive, the estimate assumes two points per minute of ampTime. An ampTime of
		// 1800 gives 30 minutes, which is 60 points; with 20 received, (60 − 20) / 2 = 20 minutes,
		// i.e. 1200 seconds.
		if (_el.deviceStatus.uCntPoints > 1) {
			d = (Mathf.FloorToInt (((Mathf.FloorToInt(_el.CurTest.ampTime / 60f)*2) - _el.deviceStatus.uCntPoints)/2f)) * 60;
		}


		// Rounds down, so a negative remaining time shows a negative minute count.
		int dmin = Mathf.FloorToInt (d / 60f);

		time.text = "~" + dmin.ToString () + " " + Localization.Get ("min left", true);

		// Minute counts 1, 21, 31, 41 and 51 use the separate singular-form key; all others,
		// including 11, use the plural key.
		switch (dmin) {
		case 1:
		case 21:
		case 31:
		case 41:
		case 51: // если только 1 минута осталась, то ставить другое сообщение
			time.text = "~" + dmin.ToString () + " " + Localization.Get ("one minute left", true);
			break;
		}


		if (_el.deviceStatus.status == TelvoMex.DeviceStatus.Finished) {
			time.text = "";
		}

		// uPercentComplete is in tenths of a percent. A value of 250 shows "25% completed", sets
		// the circle target to 0.25, and with maxProgressbar 500 gives a bar width of 125.
		percent.text = (_el.deviceStatus.uPercentComplete / 10f).ToString () + "% " +
		Localization.Get ("completed", true);

		if (circlePercent != null) {
			circlePercent.text = (_el.deviceStatus.uPercentComplete / 10f).ToString () + "% ";
		}
		if (circleFiller != null) {
			this.targetCircle = _el.deviceStatus.uPercentComplete / 1000f;
		}

		progress.width = Mathf.FloorToInt ( maxProgressbar * (_el.deviceStatus.uPercentComplete / 10f ) / 100f);

		// Блок графиков
		if (_el.deviceStatus.uCntPoints > 2) {

			// The time control gets the local point count before the Bluetooth fill below, so it
			// sees 0 on the call that does the fill.
			tcontrol.SetTime (_el.cntPoints);
			// In Bluetooth mode a zero local count is rebuilt from the number of sample rows.
			if (CoreDesktop.self.isBluetooth && _el.cntPoints == 0) {
				if (_el.CurTest.sample != null) {
					if (_el.CurTest.sample.Points != null) {
						_el.cntPoints = _el.CurTest.sample.Points.Length / TelvoMex.Sample.CHANNELS;
					}
				} else {
					Debug.Log (":::deb 5 UWD _el.curTest.sample = null");
				}
			}


			// Drawing needs more than two local points and a sample; otherwise the else branch
			// shows the no-points label and hides the graph panel.
			if (_el.cntPoints > 2 && _el.CurTest.sample != null) {
				// точки

				var type1 = MainDataStorage.self.basicParamsData.type1;
				var type2 = MainDataStorage.self.basicParamsData.type2;
				var type3 = MainDataStorage.self.basicParamsData.type3;
				var type4 = MainDataStorage.self.basicParamsData.type4;


				// Channel types come from basicParamsData. Outside Bluetooth mode, a device whose
				// dictOfType entry is 1 switches to IPC and covid on the first two channels with
				// the last two unused, and the legends are set up for that layout.
				bool isIpcCovid = false;
				if (!CoreDesktop.self.isBluetooth) {
					if (CoreDesktop.self.dictOfType.ContainsKey (_el.uid) && (CoreDesktop.self.dictOfType [_el.uid] == 1)) {
						type1 = MainDataStorage.CompletedTests.AnalizType.IPC;
						type2 = MainDataStorage.CompletedTests.AnalizType.covid;
						type3 = MainDataStorage.CompletedTests.AnalizType.none;
						type4 = MainDataStorage.CompletedTests.AnalizType.none;
						isIpcCovid = true;
					}

					// set data legegnds here

					newLegends.SetupLegends (isIpcCovid);

					// карта действий в зависимости от типов анализа
									if (!CoreDesktop.self.isBluetooth) {

										// Visibility flags are applied only to graphs whose legend
										// is active after SetupLegends, leaving the graphs of
										// hidden legends as they were.
										if (newLegends.leg_red.gameObject.activeInHierarchy) {
											if (isShowRed) {
												redGraph.gameObject.SetActive (true);
											} else {
												redGraph.gameObject.SetActive (false);
											}
										}
										if (newLegends.leg_yellow.gameObject.activeInHierarchy) {
											if (isShowYellow) {
												yellowGraph.gameObject.SetActive (true);
											} else {
												yellowGraph.gameObject.SetActive (false);
											}
										}
										if (newLegends.leg_blue.gameObject.activeInHierarchy) {
											if (isShowBlue) {
												blueGraph.gameObject.SetActive (true);
											} else {
												blueGraph.gameObject.SetActive (false);
											}
										}
										if (newLegends.leg_green.gameObject.activeInHierarchy) {
											if (isShowGreen) {
												greenGraph.gameObject.SetActive (true);
											} else {
												greenGraph.gameObject.SetActive (false);
											}
										}
									}
				}

					// Reverses the no-points layout once enough points exist: the time control,
					// y-axis label and graph container return and the placeholder hides.
					if (LabelNoPointsReceivedProgress != null) {
						// если в процессе теста пришли первые точки
						tcontrol.gameObject.SetActive(true);
						ymax.gameObject.SetActive(true);
						LabelNoPointsReceivedProgress.SetActive (false);
						contGraphToHide.SetActive (true);
						if (CoreDesktop.self.isBluetooth) {
							newLegends.SetupLegends (false);
						}
					}

					if (!graph_panel.activeInHierarchy) {
						graph_panel.SetActive (true);
					}

					// метки - легенды
					TelvoMex.SampleState ipcSampleState = TelvoMex.SampleState.None;
					// Bluetooth legends join the type name and threshold minute with a single
					// space; other legends use " - ".
					string minSpace = " - ";
					if (CoreDesktop.self.isBluetooth) {
						minSpace = " ";
					}

					// Each legend shows the type name, then either the threshold minute for a
					// positive result or a result word from GetResultByEnum.
					// ThresholdTimes[i].Value throws when the entry is empty, and the catch then
					// appends the result word. Only the Minute component (0–59) is shown, so a
					// threshold at 00:23:40 reads "23 min".
					SetTypeNameLabel (type1, legend1);
					string resultSuffix = " - " + GetResultByEnum (_el.CurTest.sample.States [0], ipcSampleState, type1);
					try {
						if (type1 != MainDataStorage.CompletedTests.AnalizType.none) {
							if (_el.CurTest.sample.States [0] == TelvoMex.SampleState.Positive) {
								legend1.text += minSpace + (_el.CurTest.sample.ThresholdTimes [0].Value).Minute.ToString () + " min";
							}
							else {
								legend1.text += resultSuffix;
							}
						} else {
							legend1.text += resultSuffix;
						}
					} catch {
						legend1.text += resultSuffix;
					}

					SetTypeNameLabel (type2, legend2);
					resultSuffix = " - " + GetResultByEnum (_el.CurTest.sample.States [1], ipcSampleState, type2);
					try {
						if (type2 != MainDataStorage.CompletedTests.AnalizType.none) {
							if (_el.CurTest.sample.States [1] == TelvoMex.SampleState.Positive) {
								legend2.text += minSpace + (_el.CurTest.sample.ThresholdTimes [1].Value).Minute.ToString () + " min";
							}
							else {
								legend2.text += resultSuffix;
							}
						} else {
							legend2.text += resultSuffix;
						}
					} catch {
						Debug.Log ("::ERROR - cant display treshhold data");
						legend2.text += resultSuffix;
					}

					SetTypeNameLabel (type3, legend3);
					resultSuffix = " - " + GetResultByEnum (_el.CurTest.sample.States [2], ipcSampleState, type3);
					try {
						if (type3 != MainDataStorage.CompletedTests.AnalizType.none) {
							if (_el.CurTest.sample.States [2] == TelvoMex.SampleState.Positive) {
								legend3.text += minSpace + (_el.CurTest.sample.ThresholdTimes [2].Value).Minute.ToString () + " min";
							}
							else {
								legend3.text += resultSuffix;
							}
						} else {
							legend3.text += resultSuffix;
						}
					} catch {
						Debug.Log ("::ERROR - cant display treshhold data");
						legend3.text += resultSuffix;
					}

					SetTypeNameLabel (type4, legend4);
					resultSuffix = " - " + GetResultByEnum (_el.CurTest.sample.States [3], ipcSampleState, type4);
					try {
						if (type4 != MainDataStorage.CompletedTests.AnalizType.none) {
							if (_el.CurTest.sample.States [3] == TelvoMex.SampleState.Positive) {
								legend4.text += minSpace + (_el.CurTest.sample.ThresholdTimes [3].Value).Minute.ToString () + " min";
							}
							else {
								legend4.text += resultSuffix;
							}
						} else {
							legend4.text += resultSuffix;
						}
					} catch {
						Debug.Log ("::ERROR - cant display treshhold data");
						legend4.text += resultSuffix;
					}

					// In Bluetooth mode the texts just built are replaced with bare type names, so
					// only the type shows there.
					if (CoreDesktop.self.isBluetooth) {
						SetTypeNameLabel (type1, legend1);
						SetTypeNameLabel (type2, legend2);
						SetTypeNameLabel (type3, legend3);
						SetTypeNameLabel (type4, legend4);
					}

					resultText.text = "";

					// проверка на haveIpc + haveT
					bool haveIpc = false;
					// haveIpc becomes true when any channel typed IPC is Positive; it decides
					// between the negative and invalid results below.
					if ((type1 == MainDataStorage.CompletedTests.AnalizType.IPC) && (_el.CurTest.sample.States [0] == TelvoMex.SampleState.Positive))
						haveIpc = true;

					if ((type2 == MainDataStorage.CompletedTests.AnalizType.IPC) && (_el.CurTest.sample.States [1] == TelvoMex.SampleState.Positive))
						haveIpc = true;

					if ((type3 == MainDataStorage.CompletedTests.AnalizType.IPC) && (_el.CurTest.sample.States [2] == TelvoMex.SampleState.Positive))
						haveIpc = true;

					if ((type4 == MainDataStorage.CompletedTests.AnalizType.IPC) && (_el.CurTest.sample.States [3] == TelvoMex.SampleState.Positive))
						haveIpc = true;


					// havet3 becomes true when any three channels share the covid type, or the
					// fluA type, or the fluB type; the four checks per type cover every
					// three-channel combination.
					bool havet3 = false;
					if (type1 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type2 == MainDataStorage.CompletedTests.AnalizType.covid &&
					    type3 == MainDataStorage.CompletedTests.AnalizType.covid)
						havet3 = true;
					
					if (type1 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type2 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type4 == MainDataStorage.CompletedTests.AnalizType.covid)
						havet3 = true;
					
					if (type2 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type3 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type4 == MainDataStorage.CompletedTests.AnalizType.covid)
						havet3 = true;
					
					if (type1 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type3 == MainDataStorage.CompletedTests.AnalizType.covid &&
						type4 == MainDataStorage.CompletedTests.AnalizType.covid)
						havet3 = true;


					if (type1 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type2 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type3 == MainDataStorage.CompletedTests.AnalizType.fluA)
						havet3 = true;

					if (type1 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type2 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type4 == MainDataStorage.CompletedTests.AnalizType.fluA)
						havet3 = true;

					if (type2 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type3 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type4 == MainDataStorage.CompletedTests.AnalizType.fluA)
						havet3 = true;

					if (type1 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type3 == MainDataStorage.CompletedTests.AnalizType.fluA &&
						type4 == MainDataStorage.CompletedTests.AnalizType.fluA)
						havet3 = true;


					if (type1 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type2 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type3 == MainDataStorage.CompletedTests.AnalizType.fluB)
						havet3 = true;

					if (type1 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type2 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type4 == MainDataStorage.CompletedTests.AnalizType.fluB)
						havet3 = true;

					if (type2 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type3 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type4 == MainDataStorage.CompletedTests.AnalizType.fluB)
						havet3 = true;

					if (type1 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type3 == MainDataStorage.CompletedTests.AnalizType.fluB &&
						type4 == MainDataStorage.CompletedTests.AnalizType.fluB)
						havet3 = true;
				
					// Without a three-channel group, a single positive channel that is neither IPC
					// nor none sets haveT. With a group, at least three such positives are needed.
					// For example, covid, covid, covid, IPC with two positives leaves haveT false.
					bool haveT = false;
					if (havet3 == false) {
						if ((type1 != MainDataStorage.CompletedTests.AnalizType.IPC) && (type1 != MainDataStorage.CompletedTests.AnalizType.none) && (_el.CurTest.sample.States [0] == TelvoMex.SampleState.Positive))
							haveT = true;

						if ((type2 != MainDataStorage.CompletedTests.AnalizType.IPC) &&(type2 != MainDataStorage.CompletedTests.AnalizType.none)&& (_el.CurTest.sample.States [1] == TelvoMex.SampleState.Positive))
							haveT = true;

						if ((type3 != MainDataStorage.CompletedTests.AnalizType.IPC)&& (type3 != MainDataStorage.CompletedTests.AnalizType.none) && (_el.CurTest.sample.States [2] == TelvoMex.SampleState.Positive))
							haveT = true;

						if ((type4 != MainDataStorage.CompletedTests.AnalizType.IPC)&& (type4 != MainDataStorage.CompletedTests.AnalizType.none) && (_el.CurTest.sample.States [3] == TelvoMex.SampleState.Positive))
							haveT = true;
					} else {
						// kol counts positives on non-IPC, typed channels; haveT needs more than
						// two.
						int kol = 0;
						if ((type1 != MainDataStorage.CompletedTests.AnalizType.IPC) && (type1 != MainDataStorage.CompletedTests.AnalizType.none) && (_el.CurTest.sample.States [0] == TelvoMex.SampleState.Positive))
							kol++;

						if ((type2 != MainDataStorage.CompletedTests.AnalizType.IPC) &&(type2 != MainDataStorage.CompletedTests.AnalizType.none)&& (_el.CurTest.sample.States [1] == TelvoMex.SampleState.Positive))
							kol++;

						if ((type3 != MainDataStorage.CompletedTests.AnalizType.IPC)&& (type3 != MainDataStorage.CompletedTests.AnalizType.none) && (_el.CurTest.sample.States [2] == TelvoMex.SampleState.Positive))
							kol++;

						if ((type4 != MainDataStorage.CompletedTests.AnalizType.IPC)&& (type4 != MainDataStorage.CompletedTests.AnalizType.none) && (_el.CurTest.sample.States [3] == TelvoMex.SampleState.Positive))
							kol++;

						if (kol > 2) {
							haveT = true;
						}
					}

					// While running, only a positive result is announced early. Once Finished or
					// Error, the result is positive when haveT holds, negative when an IPC channel
					// is positive, and invalid otherwise. The Bluetooth and desktop texts differ
					// only by the extra blank line.
					if (_el.deviceStatus.status == TelvoMex.DeviceStatus.InProgress) {
						if (haveT) {
							resultText.text = Localization.Get ("_result", true) + "\n" + Localization.Get ("covid19plus", true) + "\n" + Localization.Get ("finalPlus", true);

						}
					} else if (_el.deviceStatus.status == TelvoMex.DeviceStatus.Finished || _el.deviceStatus.status == TelvoMex.DeviceStatus.Error) {
						if (CoreDesktop.self.isBluetooth) {
							if (haveT) {
								resultText.text = Localization.Get ("_result", true) + "\n" + Localization.Get ("covid19plus", true) + "\n" + Localization.Get ("finalPlus", true);
							} else {
								if (haveIpc) {
									resultText.text = Localization.Get ("_result", true) + "\n" + Localization.Get ("covid19minus", true) + "\n" + Localization.Get ("finalMinus", true);
								} else {
									resultText.text = Localization.Get ("_result", true) + "\n" + Localization.Get ("covid19invalid", true) + "\n" + Localization.Get ("final Invalid", true);
								}
							}
						} else {
							if (haveT) {
								resultText.text = Localization.Get ("_result", true) + "\n\n" + Localization.Get ("covid19plus", true) + "\n" + Localization.Get ("finalPlus", true);
							} else {
								if (haveIpc) {
									resultText.text = Localization.Get ("_result", true) + "\n\n" + Localization.Get ("covid19minus", true) + "\n" + Localization.Get ("finalMinus", true);
								} else {
									resultText.text = Localization.Get ("_result", true) + "\n\n" + Localization.Get ("covid19invalid", true) + "\n" + Localization.Get ("final Invalid", true);
								}
							}
						}
					}

					// Builds the shared y maximum channel by channel. A type-none channel outside
					// raw mode is cleared and adds nothing, while a drawn channel's height is
					// folded in with Max. A hidden channel rolls res1 back to the previous
					// toplevel, dropping its own height. Example: red hidden with height 80 and
					// yellow shown with 50 give toplevel 50.
					float res1 = 0f;
					float res2 = 0f;
					float res3 = 0f;
					float res4 = 0f;

					float toplevel = 0f;

					// In raw mode, channels whose type is none are drawn too.
					if (type1 == MainDataStorage.CompletedTests.AnalizType.none && !DetailsDesktop.isRaw) {
						redGraph.SetData (null, 0, 0, false, false);
					} else {
						res1 = redGraph.SetData (_el.CurTest.sample.Points, 0, _el.cntPoints, DetailsDesktop.isRaw, false); // red
					}
					if (!isShowRed) {
						res1 = toplevel;
					}
					toplevel = res1;

					if (type2 == MainDataStorage.CompletedTests.AnalizType.none && !DetailsDesktop.isRaw) {
						yellowGraph.SetData (null, 0, 0, false, false);
					} else {
						res2 = yellowGraph.SetData (_el.CurTest.sample.Points, 1, _el.cntPoints, DetailsDesktop.isRaw, false);
						res1 = Mathf.Max (res1, res2);
					}
					if (!isShowYellow) {
						res1 = toplevel;
					}
					toplevel = res1;

					if (type3 == MainDataStorage.CompletedTests.AnalizType.none && !DetailsDesktop.isRaw) {
						blueGraph.SetData (null, 0, 0, false, false);
					} else {
						res3 = blueGraph.SetData (_el.CurTest.sample.Points, 2, _el.cntPoints, DetailsDesktop.isRaw, false);
						res1 = Mathf.Max (res1, res3);
					}
					if (!isShowBlue) {
						res1 = toplevel;
					}
					toplevel = res1;

					if (type4 == MainDataStorage.CompletedTests.AnalizType.none && !DetailsDesktop.isRaw) {
						greenGraph.SetData (null, 0, 0, false, false);
					} else {
						res4 = greenGraph.SetData (_el.CurTest.sample.Points, 3, _el.cntPoints, DetailsDesktop.isRaw, false);
						res1 = Mathf.Max (res1, res4);
					}
					if (!isShowGreen) {
						res1 = toplevel;
					}
					toplevel = res1;


					// график линии
					if (OptionsDesktop.curAlgor == AlgorithmManager.AlgoType.HardwareAlgPhoton) {
						// With the photon algorithm the axis top is at least the threshold value,
						// so the threshold line always fits.
						if (toplevel < MainDataStorage.self.basicParamsData.treshhold) {
							toplevel = MainDataStorage.self.basicParamsData.treshhold;
						}
						if (treshholdGraph != null) {
							treshholdGraph.gameObject.SetActive (true);
							// The threshold line uses a one-row point array in the same
							// rows-by-CHANNELS shape as the sample, with only channel 0 carrying
							// the threshold as Y; it is drawn from channel 0 and finalized with
							// the same top as the channels.
							TelvoMex.Point[,] treshholdPoints = new TelvoMex.Point[1, TelvoMex.Sample.CHANNELS];
							treshholdPoints [0, 0] = new TelvoMex.Point () { X = 0, Y = MainDataStorage.self.basicParamsData.treshhold, RawY = 0 };
							for (int i = 1; i < TelvoMex.Sample.CHANNELS; i++) {
								treshholdPoints [0, i] = new TelvoMex.Point () { X = 0, Y = 0, RawY = 0 };
							}

							treshholdGraph.SetData (treshholdPoints, 0, 20, DetailsDesktop.isRaw, true);
							treshholdGraph.FinalizeData (toplevel);
						}
					} else {
						if (treshholdGraph != null) {
							treshholdGraph.gameObject.SetActive (false);
						}
					}

					// All four graphs are finalized with the same top so they share one vertical
					// scale, which the ymax label shows rounded down.
					redGraph.FinalizeData (toplevel);
					yellowGraph.FinalizeData (toplevel);
					blueGraph.FinalizeData (toplevel);
					greenGraph.FinalizeData (toplevel);

					ymax.text = Mathf.FloorToInt (toplevel).ToString ();

				} else {

					// расторопиться - убираем график
					if (LabelNoPointsReceivedProgress != null) {
						// Too few local points or no sample: the time control and y label are
						// hidden and the no-points placeholder is shown.
						tcontrol.gameObject.SetActive(false);
						ymax.gameObject.SetActive(false);
						LabelNoPointsReceivedProgress.SetActive (true);
						contGraphToHide.SetActive (false);
					}

					if (graph_panel.activeInHierarchy) {
						graph_panel.SetActive (false);
					}

					if (_el.CurTest.sample == null) {
						Debug.Log ("_el.curTest.sample=null");
						return;
					}

				}
		} else {
			// Two or fewer reported points hide the graph panel without touching the graphs.
			if (graph_panel.activeInHierarchy) {
				graph_panel.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Empties all four channel graphs, hides the threshold line, and finalizes each with a top of
	/// 0.
	/// </summary>
	public void ClearGraphs(){
		float res = 0;
		redGraph.SetData(null, 0, 0, false, false);
		yellowGraph.SetData(null, 0, 0, false, false);
		blueGraph.SetData(null, 0, 0, false, false);
		greenGraph.SetData(null, 0, 0, false, false);

		if (treshholdGraph != null) {
			treshholdGraph.gameObject.SetActive (false);
		}

		redGraph.FinalizeData(res);
		yellowGraph.FinalizeData(res);
		blueGraph.FinalizeData(res);
		greenGraph.FinalizeData(res);
	}



	/// <summary>
	/// Bluetooth mode gives a localized word for every listed state, with None reading as unknown.
	/// Desktop mode localizes only Positive and returns "N/A" for everything else. The
	/// ipcSampleState argument does not affect the result.
	/// </summary>
	internal string GetResultByEnum(TelvoMex.SampleState sampleState, TelvoMex.SampleState ipcSampleState, MainDataStorage.CompletedTests.AnalizType anType){
		string retStr;
		if (CoreDesktop.self.isBluetooth) {
			retStr = "";
			switch (sampleState) {
			case TelvoMex.SampleState.Negative:
				retStr = Localization.Get ("negative", true);
				break;
			case TelvoMex.SampleState.Positive:
				retStr = Localization.Get ("positive", true);
				break;
			case TelvoMex.SampleState.Valid:
				retStr = Localization.Get ("Valid", true);
				break;
			case TelvoMex.SampleState.Invalid:
				retStr = Localization.Get ("Invalid", true);
				break;
			case TelvoMex.SampleState.Unknown:
				retStr = Localization.Get ("unknown", true);
				break;
			case TelvoMex.SampleState.None:
				retStr = Localization.Get ("unknown", true);
				break;
			case TelvoMex.SampleState.IPC_Valid:
				retStr = Localization.Get ("IPC_Valid", true);
				break;
			case TelvoMex.SampleState.IPC_Invalid:
				retStr = Localization.Get ("IPC_Invalid", true);
				break;
			case TelvoMex.SampleState.IPC_Unknown:
				retStr = Localization.Get ("IPC_Unknown", true);
				break;
			}
			return retStr;
		} else {
			// для полтишка сократим отображение
			retStr = "";
			switch (sampleState) {
			case TelvoMex.SampleState.Negative:
				retStr = "N/A";
				break;
			case TelvoMex.SampleState.Positive:
				retStr = Localization.Get ("positive", true);
				break;
			default:
				retStr = "N/A";
				break;
			}
			return retStr;
		}
	}

	/// <summary>
	/// Short bracketed symbol for a sample state, localized only for the IPC states; an unlisted
	/// state gives an empty string. Being static, it can be called without an instance.
	/// </summary>
	public static string GetResultByEnumRAW(TelvoMex.SampleState sampleState)
	{
		string p = "";
		switch (sampleState)
		{
		case TelvoMex.SampleState.Negative:
			p = "(-)";
			break;
		case TelvoMex.SampleState.Positive:
			p = "(+)";
			break;
		case TelvoMex.SampleState.Valid:
			p = "(V)";
			break;
		case TelvoMex.SampleState.Invalid:
			p = "(Iv)";
			break;
		case TelvoMex.SampleState.Unknown:
			p = "(?)";
			break;
		case TelvoMex.SampleState.None:
			p = "(?)";
			break;
		case TelvoMex.SampleState.IPC_Valid:
			p = "(" + Localization.Get ("IPC_Valid", true) + ")";
			break;
		case TelvoMex.SampleState.IPC_Invalid:
			p = "(" + Localization.Get ("IPC_Invalid", true) + ")";
			break;
		case TelvoMex.SampleState.IPC_Unknown:
			p = "(" + Localization.Get ("IPC_Unknown", true) + ")";
			break;
		}
		return p;


	}
	// из выборочных типов получаем текст типа анализа
	internal void SetTypeNameLabel(MainDataStorage.CompletedTests.AnalizType type, UILabel myLabel){
		// An unlisted type shows the same localized "none" text as AnalizType.none.
		switch (type) {
		case MainDataStorage.CompletedTests.AnalizType.none:
			myLabel.text = Localization.Get ("none", true);
			break;
		case MainDataStorage.CompletedTests.AnalizType.fluA:
			myLabel.text = Localization.Get ("fluA", true);
			break;
		case MainDataStorage.CompletedTests.AnalizType.fluB:
			myLabel.text = Localization.Get ("fluB", true);
			break;
		case MainDataStorage.CompletedTests.AnalizType.covid:
			myLabel.text = Localization.Get ("covid", true);
			break;
		case MainDataStorage.CompletedTests.AnalizType.IPC:
			myLabel.text = Localization.Get ("ipc", true);
			break;
		default:
			myLabel.text = Localization.Get ("none", true);
			break;
		}
	}

	/// <summary>
	/// UI2DSprite and UISprite are separate types, so the battery colour table exists in two
	/// overloads that must stay identical; an unknown colour name leaves the colour unchanged.
	/// </summary>
	private void SetColorElem(UI2DSprite el, string colorName)
	{ // Установка цветовых кодов для батарейки
		switch (colorName)
		{
		case "green":
			el.color = new Color(0.68627450980f, 0.80392156863f, 0.32941176470f);
			break;
		case "yellow":
			el.color = new Color(0.75294117647f, 1.0f, 0.0f);
			break;
		case "red":
			el.color = new Color(1.0f, 0.32156862745f, 0.0f);
			break;
		}
	}

	private void SetColorElem(UISprite el, string colorName)
	{ // Установка цветовых кодов для батарейки
		switch (colorName)
		{
		case "green":
			el.color = new Color(0.68627450980f, 0.80392156863f, 0.32941176470f);
			break;
		case "yellow":
			el.color = new Color(0.75294117647f, 1.0f, 0.0f);
			break;
		case "red":
			el.color = new Color(1.0f, 0.32156862745f, 0.0f);
			break;
		}
	}

	/// <summary>
	/// Shows the abort confirmation and replays its width tween; StopShowingButton hides it after 4
	/// seconds unless Hide or Show cancel that first.
	/// </summary>
	public void ClickedAbortTest(){
		areYouSureButton.SetActive (true);
		areYouSureButton.GetComponent<TweenWidth> ().PlayForward ();
		areYouSureButton.GetComponent<TweenWidth> ().ResetToBeginning ();

		Invoke ("StopShowingButton", 4.0f);
	}

	/// <summary>
	/// Timeout for the abort confirmation: it hides the confirmation and replays the abort button's
	/// width tween.
	/// </summary>
	public void StopShowingButton(){
		areYouSureButton.SetActive (false);
		AbortButton.GetComponent<TweenWidth> ().PlayForward ();
		AbortButton.GetComponent<TweenWidth> ().ResetToBeginning ();
	}

	/// <summary>
	/// Same behaviour as HideGraphs; SetData's Bluetooth warning branch and ClickedWhatNext call
	/// this one.
	/// </summary>
	public void HideDebugGraphs(){
		if (chartsContainer != null) {
			if (chartsContainer.activeInHierarchy) {
				chartsContainer.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Toggles the charts container, or the details view's charts when details are open. It first
	/// sets the placeholder or the graph widgets from the local point count. Opening from the main
	/// view collects the selection's points, then redraws at once and again 2 s later. _el must be
	/// set, since its point count is read first.
	/// </summary>
	public void ClickedShowCharts() {
		if (chartsContainer != null) {
			
			if (_el.cntPoints > 2 && _el.CurTest.sample != null) {
				if (LabelNoPointsReceivedProgress != null) {
					tcontrol.gameObject.SetActive(true);
					ymax.gameObject.SetActive(true);
					LabelNoPointsReceivedProgress.SetActive (false);
					contGraphToHide.SetActive (true);
					newLegends.SetupLegends (false);
				}
			}
			else
			if (LabelNoPointsReceivedProgress != null) {
				tcontrol.gameObject.SetActive(false);
				ymax.gameObject.SetActive(false);
				LabelNoPointsReceivedProgress.SetActive (true);
				contGraphToHide.SetActive (false);
			}

			// An open container always closes, whichever screen is showing.
			if (chartsContainer.activeInHierarchy) {
				chartsContainer.SetActive (false);
			} else if (!GetComponent<DetailsDesktop> ().mainPanel.gameObject.activeInHierarchy) {
				// The charts do not open over details (whose own charts toggle below), options or
				// a non-basic menu, or with nothing selected.
				if (GetComponent<CoreDesktop>().optionsScreen.activeInHierarchy) {
					return;
				}
				if (!(GetComponent<MainMenuDesktop>().isBasicMenu)) {
					return;
				}
				if (ClusterDesktop.self.GetCurrentSingleSelected () == null) {
					return;
				}
				// Points are collected before the container opens so the immediate
				// UpdateWorkingData has data; the delayed call picks up points that arrive later.
				ClusterDesktop.self.GetCurrentSingleSelected ().CollectPoints ();
				chartsContainer.SetActive (true);

				// UpdateWorkingData is also run through Invoke by name, so renaming it would break
				// the delayed refresh.
				UpdateWorkingData ();
				Invoke ("UpdateWorkingData", 2.0f);
				
			}
		}

		if (GetComponent<DetailsDesktop> ().chartsContainer != null) {
			if (GetComponent<DetailsDesktop> ().mainPanel.gameObject.activeInHierarchy) {
				if (GetComponent<DetailsDesktop> ().chartsContainer.activeInHierarchy) {
					GetComponent<DetailsDesktop> ().chartsContainer.SetActive (false);
				} else {
					GetComponent<DetailsDesktop> ().chartsContainer.SetActive (true);
				}
			}
		}

	}

	/// <summary>
	/// Opens the what-next screen, hides the debug charts, turns off CoreDesktop's gestures, and
	/// subscribes the swipe handler. Each call adds another subscription, so DisableGestures must
	/// run before the next call or swipes are handled twice.
	/// </summary>
	public void ClickedWhatNext()
	{
		Debug.Log ("Display what's next");
		GetComponent<WhatNextDesktop> ().Show ();
		GetComponent<SelectedDeviceDesktop> ().HideDebugGraphs ();

		CoreDesktop.self.DisableAllGestures ();
		SwipeDetector.OnSwipe += SwipeDetector_OnSwipe;
	}


	/// <summary>
	/// Removes the swipe subscription added by ClickedWhatNext.
	/// </summary>
	internal void DisableGestures(){
		SwipeDetector.OnSwipe -= SwipeDetector_OnSwipe;
	}

	/// <summary>
	/// Left swipes go to the next page and right swipes back, and both set canDetect to false. Up
	/// or down closes the screen.
	/// </summary>
	void SwipeDetector_OnSwipe (SwipeData data) {
		if (data.Direction == SwipeDirection.Left) {
			// Тут происходит смена
			SwipeDetector.canDetect = false;
			GetComponent<WhatNextDesktop>().ClickedNext ();
		}
		if (data.Direction == SwipeDirection.Right) {
			// Тут происходит смена
			SwipeDetector.canDetect = false;
			GetComponent<WhatNextDesktop> ().ClickedBack ();
		}
		if (data.Direction == SwipeDirection.Up || data.Direction == SwipeDirection.Down) {
			GetComponent<WhatNextDesktop> ().ClickedClose();
		}
	}

}

/*
 * Shows one of three screens (trying, connected, no device) to match CoreDesktop.self.isConnected,
 * and after Init polls that flag every second. It also watches a drag on myPanel: while a drag is
 * active, Update reads the panel's vertical offset, and once it passes 70 units it ends the drag
 * and asks CoreDesktop to leave the connection tab.
 */
using UnityEngine;

public class DeviceConnectionDesktop : MonoBehaviour {
	public GameObject screen_trying;
	public GameObject screen_connected;
	public GameObject screen_nodevice;

	public void Init () {
		screen_trying.SetActive(false);
		screen_connected.SetActive(false);
		screen_nodevice.SetActive(false);
		if(CoreDesktop.self.isConnected) {
			Connected();
		}else{
			NoDevice();
		}
		// The first check runs one second after Init and then repeats every second until
		// StopCheckingConnection cancels it.
		InvokeRepeating("CheckForConnection", 1f, 1f);
	}

	public void StopCheckingConnection() {
		CancelInvoke("CheckForConnection");
	}

	void CheckForConnection () {
		if(CoreDesktop.self.isConnected){
			Connected();
		}else{
			NoDevice();
		}
	}

	/// <summary>
	/// The trying screen lasts only until the next poll, because CheckForConnection always switches
	/// to either the connected or the no-device screen.
	/// </summary>
	public void StartConnecting () {
		screen_connected.SetActive(false);
		screen_nodevice.SetActive(false);
		screen_trying.SetActive(true);
	}

	public void Connected () {
		screen_trying.SetActive(false);
		screen_connected.SetActive(true);
		screen_nodevice.SetActive(false);
	}

	public void NoDevice () {
		screen_trying.SetActive(false);
		screen_connected.SetActive(false);
		screen_nodevice.SetActive(true);
	}

	bool isDragging;

	void Start () {
		isDragging = false;
	}

	public void StartDrag() {
		Debug.Log("StartDrag");
		isDragging = true;
	}

	public void EndDrag() {
		Debug.Log("EndDrag");
		if(isDragging) {
			isDragging = false;
		}
	}

	void Return() {
		myPanel.GetComponent<TweenPosition>().duration = 0.1f;
   
		myPanel.GetComponent<TweenPosition>().from = new Vector3(0, myPanel.localPosition.y, 0);
		myPanel.GetComponent<TweenPosition>().to = new Vector3(0, 0, 0);

		myPanel.GetComponent<TweenPosition>().PlayForward();
		myPanel.GetComponent<TweenPosition>().ResetToBeginning();
	} 

	public Transform myPanel;

	void CallHidePanel() {
		CoreDesktop.self.BackFromConnectionTab();
	}

	// Update is called once per frame
	void Update () {
		if(isDragging) {
			// The absolute value makes a drag in either direction count, e.g. y = -75 gives 75,
			// which is past the limit.
			var offset = Mathf.Abs(myPanel.localPosition.y);
			Debug.Log(offset);
			if (offset > 70f || offset < -70f) {
				// The flag is cleared before hiding so the panel is hidden only once per drag.
				isDragging = false;
				CallHidePanel();
			}
		}
	}
}

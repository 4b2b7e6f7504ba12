/*
 * When connected, Back shows the sensor panel with a fade and hides it after 5 seconds. Clicking
 * the sensor hides the panel at once.
 */
using UnityEngine;

public class ClickedBackScript : MonoBehaviour
{
    public GameObject sensor;

    public TweenAlpha ta;

    public void ClickedBack() {
        // Cancelling first stops an older timer from hiding a panel that was just shown again.
        CancelInvoke("HideSensor");

        if (CoreDesktop.self.isConnected) {
            
            sensor.SetActive(true);
            ta.PlayForward() ;
            ta.ResetToBeginning();
            Invoke("HideSensor", 5f);
        }
    }

    private void HideSensor() {
        sensor.SetActive(false) ;
    }

    public void ClickedSensor() {
        CancelInvoke("HideSensor");
        sensor.SetActive(false) ;
    }
}

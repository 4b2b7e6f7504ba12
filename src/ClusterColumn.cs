/*
 * A column of gadgets that takes part in manual distribution. Drag press and release are forwarded
 * to OptionsManualDistrib.self. Hovering scales the drop target's height up to 1.1, leaving
 * restores it to 1, and isRovered records which state is current.
 */
using UnityEngine;

public class ClusterColumn : MonoBehaviour
{
		public UILabel columnHeader;
		public GadgetElement[] gadgets;
		public GameObject drop_sensor;
		public bool isRovered = false;

		public UIGrid grid;

		//bottom only
		[Header("only for bottom!")]
		public TweenAlpha sensorButton;

		internal string myParentSerial = "";

		public void PressedDrag() {
				Debug.Log("PressedDrag");
				    OptionsManualDistrib.self.ShowSensors();
		}

		public void ReleasedDrag() {
        Debug.Log("ReleasedDrag");
        OptionsManualDistrib.self.CompletedDrag(this);
		}

		public void RoutedElement() {
				isRovered = false;
                TweenScale tween = drop_sensor.GetComponentInChildren<TweenScale>();
                // The tween starts from the current height, so re-hovering in mid-animation does
                // not jump.
                tween.from = new Vector3(1, tween.transform.localScale.y, 1);
				tween.to = new Vector3(1, 1, 1);
				tween.PlayForward();
				tween.ResetToBeginning();
		}

		public void RoveredElement() {
			OptionsManualDistrib.self.RoveredElement();

				isRovered = true;
                TweenScale tween = drop_sensor.GetComponentInChildren<TweenScale>();
                tween.from = new Vector3(1, tween.transform.localScale.y, 1);
				// Only the Y axis grows, to 1.1 times the normal height.
				tween.to = new Vector3(1, 1.1f, 1);
				tween.PlayForward();
				tween.ResetToBeginning();
		}

		internal void ResetElement() {
				isRovered = false;

        TweenScale tween = drop_sensor.GetComponentInChildren<TweenScale>();
        // Finish stops the tween and the scale is then forced to 1, with no animation.
        tween.Finish();
        tween.transform.localScale = new Vector3(1, 1, 1);
		}

		public void ResetSensorButton() {
				sensorButton.Finish();
				// 0.4 matches the dimmed alpha used elsewhere for idle sprites.
				sensorButton.GetComponent<UISprite>().alpha = 0.4f;
		}

		public void ClickRemoveColumn() {
				// A column with an empty parent serial cannot be removed; the click is ignored.
				if(myParentSerial != "") {
						OptionsManualDistrib.self.RemoveColumn(this);
				}
		}

		internal void EnableButton() {
				sensorButton.gameObject.SetActive(true);
		}

		internal void DisableButton() {
				sensorButton.gameObject.SetActive(false);
		}
}

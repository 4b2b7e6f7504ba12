/*
 * Hides the battery level icons and shows a charge percentage that fades in.
 */
using UnityEngine;

public class BatterySelector : MonoBehaviour
{
		public GameObject[] batteries;

		public TweenAlpha percTween;
		public UILabel percLabel;

		public void HideAll() {
				foreach(GameObject battery in batteries) {
						battery.SetActive(false);
				}
		}

		/// <summary>
		/// The byte is already whole, so flooring leaves it unchanged: 57 shows as "57%".
		/// </summary>
		internal void DisplayPercent(byte uPercentBatteryCharge) {
				float percent = uPercentBatteryCharge;
				     percent = Mathf.FloorToInt(percent);
				percLabel.text = percent + "%";
				percLabel.gameObject.SetActive(true);
				percTween.PlayForward();
				// Resetting after PlayForward restarts the fade from its start on every call.
				percTween.ResetToBeginning();
		}
}

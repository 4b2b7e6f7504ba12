using UnityEngine;

public class BatterySelector : MonoBehaviour
{
		public GameObject[] batteries;

		public TweenAlpha percTween;
		public UILabel percLabel;

		public void HideAll() {
				foreach(GameObject o in batteries) {
						o.SetActive(false);
				}
		}

		internal void DisplayPercent(byte uPercentBatteryCharge) {
				// A byte is already whole, so flooring leaves it unchanged; 87 shows as "87%".
				float per = uPercentBatteryCharge;
				     per = Mathf.FloorToInt(per);
				percLabel.text = per + "%";
				percLabel.gameObject.SetActive(true);
				// Restarting from the beginning after PlayForward makes each call replay the fade
				// from the start.
				percTween.PlayForward();
				percTween.ResetToBeginning();
		}
}

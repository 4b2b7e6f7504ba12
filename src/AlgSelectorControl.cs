using UnityEngine;

public class AlgSelectorControl : MonoBehaviour
{
		public UILabel txt;

		/// <summary>
		/// Cycles between algorithm 0 and 1; any value above 1 wraps back to 0.
		/// </summary>
		public void Clicked() {
				int indx = OptionsDesktop.curAlgor;
				indx++;
				if(indx > 1) {
						indx = 0;
				}

				OptionsDesktop.curAlgor = indx;

				Set(indx);
		}

		/// <summary>
		/// Values other than 0 or 1 leave the label unchanged.
		/// </summary>
		public void Set(int i) {
				if(i == 0) {
						txt.text = Localization.Get("_quest", true);
				}

				if(i == 1) {
						txt.text = Localization.Get("_math", true);
				}
		}
}

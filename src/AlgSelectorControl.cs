/*
 * Cycles the shared algorithm choice between 0 and 1 on each click and shows the localized label
 * for the chosen algorithm.
 */
using UnityEngine;

public class AlgSelectorControl : MonoBehaviour
{
		public UILabel txt;

		public void Clicked() {
				int algor = OptionsDesktop.curAlgor;
				algor++;
				// Wraps 0 → 1 → 0, so only two values are ever stored.
				if(algor > 1) {
						algor = 0;
				}

				OptionsDesktop.curAlgor = algor;

				Set(algor);
		}

		/// <summary>
		/// If i matches neither type, the label keeps its previous text.
		/// </summary>
		public void Set(int i) {
				if(i == AlgorithmManager.AlgoType.HardwareAlgPhoton) {
						txt.text = Localization.Get("_quest", true);
				}

				if(i == AlgorithmManager.AlgoType.MathSmoothing) {
						txt.text = Localization.Get("_math", true);
				}
		}
}

/*
 * Hover handlers show the sprite fully opaque, and dim it to 0.4 alpha on exit or reset.
 */
using UnityEngine;

public class AlphaChanger : MonoBehaviour
{
		public void Rovered() {
				this.GetComponent<UISprite>().alpha = 1;
		}

		public void Routed() {
				this.GetComponent<UISprite>().alpha = 0.4f;
		}

		public void ResetSprite() {
				Routed();
		}
}

/*
 * Each frame sets the Light's intensity from two position-offset sine waves, always between 1.5
 * and 1.85.
 */
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
	void Update ()
	{
		float perlin = Mathf.Sin(transform.position.x + 15.58213f * Time.time) + Mathf.Sin(transform.position.y + 6.4624f * Time.time);
		// Each sine term lies in [-1, 1], so the sum of two lies in [-2, 2]; scaled by 0.25 and
		// shifted by 0.5 it becomes [0, 1].
		perlin *= 0.25f;
		perlin += 0.5f;
		GetComponent<Light>().intensity = 1.5f + 0.35f * perlin;
	}
}

/*
 * Subscribes to the static swipe event while the object exists and logs the direction of each
 * swipe.
 */
using UnityEngine;

public class GesturesController : MonoBehaviour {

	private void Awake()
	{
		SwipeDetector.OnSwipe += SwipeDetector_OnSwipe;
	}

	private void OnDestroy()
	{
		SwipeDetector.OnSwipe -= SwipeDetector_OnSwipe;
	}

	private void SwipeDetector_OnSwipe(SwipeData data)
	{
		Debug.Log("Swipe in Direction: " + data.Direction.ToString());
	}

}

/*
 * Reads the device position once through Unity's location service and stores it in coords as text
 * with a map link. If the service is disabled, fails or times out, coords stays empty.
 */
using UnityEngine;
using System.Collections;

public class CoordinatesLocator : MonoBehaviour
{
    private bool startedLocation;

    internal string coords = "";

    public void StartGettingCoords()
	{
		// startedLocation is never cleared, so later calls do nothing, even after a failed
		// attempt.
		if (!startedLocation)
		{
			Debug.Log("Location... Initing location");
			startedLocation = true;
			StartCoroutine(GetCoords());
		}
	}

	private IEnumerator GetCoords()
	{
		if (!Input.location.isEnabledByUser)
		{
			Debug.Log("Location... !Input.location.isEnabledByUser");
			yield break;
		}
		Input.location.Start();
		Debug.Log("Location... Started location service");
		// Allows up to 20 one-second polls while the service is still initializing.
		int maxWait = 20;
		while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)
		{
			maxWait--;
			Debug.Log("Location... maxWait = " + maxWait);
			yield return new WaitForSeconds(1f);
		}
		Debug.Log("Location... Something changed...");
		// maxWait reaching 0 means the service was still initializing after about 20 seconds.
		if (maxWait < 1)
		{
			Debug.Log("Location... Timed out");
			Input.location.Stop();
			yield break;
		}
		if (Input.location.status == LocationServiceStatus.Failed)
		{
			Debug.Log("Location... Unable to determine device location");
			Input.location.Stop();
			yield break;
		}
		Debug.Log("Location... Got location!");
		// Replacing commas keeps a decimal point under cultures that write decimals with a comma,
		// turning 55,75 into 55.75.
		string latitude = Input.location.lastData.latitude.ToString().Replace(",", ".");
		string longitude = Input.location.lastData.longitude.ToString().Replace(",", ".");
		coords = "Location: " + latitude + " " + longitude + "    https://www.google.ru/maps/place/" + latitude + "," + longitude;
		Debug.Log(coords);
		Debug.Log("Location... Stopping");
		Input.location.Stop();
	}
}

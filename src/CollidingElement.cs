/*
 * Passes the entry and exit of any collider tagged "drag" to the ClusterColumn above this object.
 */
using UnityEngine;

public class CollidingElement : MonoBehaviour
{
	private void OnTriggerEnter(Collider other)
	{
		if (other.tag == "drag")
		{
			GetComponentInParent<ClusterColumn>().RoveredElement();
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if (other.tag == "drag")
		{
			GetComponentInParent<ClusterColumn>().RoutedElement();
		}
	}
}

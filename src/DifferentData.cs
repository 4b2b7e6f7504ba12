using UnityEngine;

/// <summary>
/// Holds the objects of a panel for scripts that fill them, e.g. the info panel's label.
/// </summary>
public class DifferentData : MonoBehaviour
{
    public GameObject[] objectsArray = new GameObject[0];
}

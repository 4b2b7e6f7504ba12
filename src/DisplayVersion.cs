/*
 * Writes "V " plus the application version into this object's UILabel at start.
 */
using UnityEngine;

public class DisplayVersion : MonoBehaviour{
    void Start()
    {
       GetComponent<UILabel>().text = "V " + Application.version;
    }
}

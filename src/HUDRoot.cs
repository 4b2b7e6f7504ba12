using UnityEngine;

/// <summary>
/// Rarely used utility script that finds the active instance of this HUD
/// and ensures that it's always active in the scene.
/// </summary>

[AddComponentMenu("NGUI/Examples/HUD Root")]
public class HUDRoot : MonoBehaviour
{
    static public GameObject go;

    /// <summary>
    /// The last HUDRoot to wake overwrites go. ChatParticipant.Start reads it.
    /// </summary>
    void Awake() { go = gameObject; }
}

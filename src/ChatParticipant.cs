using UnityEngine;

/// <summary>
/// Simple example script showing how the chat window system can be customized.
/// </summary>

[AddComponentMenu("NGUI/Examples/Chat Participant")]
public class ChatParticipant : MonoBehaviour
{
    public GameObject prefab;
    public Transform lookAt;

    HUDText mText;

    /// <summary>
    /// Access to the spawned chat window's script.
    /// </summary>

    public HUDText hudText { get { return mText; } }

    void Start()
    {
        // HUDRoot.go is set in HUDRoot.Awake. If no HUD root exists, this component removes itself
        // and never registers with the chat manager.
        if (HUDRoot.go == null)
        {
            Destroy(this);
        }
        else
        {
            // Spawn the floating text label
            GameObject go = NGUITools.AddChild(HUDRoot.go, prefab);
            // If the prefab has no HUDText, mText stays null and hudText returns null.
            mText = go.GetComponentInChildren<HUDText>();

            // Make the floating label follow the object
            go.AddComponent<UIFollowTarget>().target = transform;

            // Register the object as a chat participant
            if (ChatManager.instance != null) ChatManager.instance.AddParticipant(this);
        }
    }
}

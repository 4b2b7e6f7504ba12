/*
 * Hide deactivates this component's GameObject, and with it all its children.
 */
using UnityEngine;

public class HideMe : MonoBehaviour
{

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}

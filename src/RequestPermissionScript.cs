/*
 * Asks Android for microphone permission when ClickedPermission runs and only logs the outcome.
 * Each click builds a fresh PermissionCallbacks with the three handlers subscribed, and Unity
 * calls one of them with the permission name once the user answers.
 */
using UnityEngine;
using UnityEngine.Android;

public class RequestPermissionScript : MonoBehaviour
{

    internal void PermissionCallbacks_PermissionDeniedAndDontAskAgain(string permissionName)
    {
        Debug.Log(permissionName + " PermissionDeniedAndDontAskAgain");
    }

    internal void PermissionCallbacks_PermissionGranted(string permissionName)
    {
        Debug.Log(permissionName + " PermissionCallbacks_PermissionGranted");
    }

    internal void PermissionCallbacks_PermissionDenied(string permissionName)
    {
        Debug.Log(permissionName + " PermissionCallbacks_PermissionDenied");
    }

    public void ClickedPermission()
    {
        var callbacks = new PermissionCallbacks();
        callbacks.PermissionDenied += PermissionCallbacks_PermissionDenied;
        callbacks.PermissionGranted += PermissionCallbacks_PermissionGranted;
        callbacks.PermissionDeniedAndDontAskAgain += PermissionCallbacks_PermissionDeniedAndDontAskAgain;
        Permission.RequestUserPermission(Permission.Microphone, callbacks);
    }
}

// Stand-in for the AndroidRuntimePermissions plug-in (Android runtime not available here): answers from the stand-in Android's permission state.
public static class AndroidRuntimePermissions
{
    public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }

    // Permissions that the stand-in Android level does not know yet count as granted, as on a real older system.
    public static Permission CheckPermission(string permission)
    {
        if (!com.CylafenMedicine.Telvomex.CylafenPlugin.IsRuntimePermission(permission))
            return Permission.Granted;
        return UnityEngine.Android.Permission.HasUserAuthorizedPermission(permission) ? Permission.Granted : Permission.ShouldAsk;
    }
}

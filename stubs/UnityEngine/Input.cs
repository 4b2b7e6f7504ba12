// Stand-in for UnityEngine.Input, KeyCode and the location service (Unity engine, not available here): the host sets keys, mouse and location.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }
        public static LocationService location { get; } = new LocationService();

        /// <summary>Host: presses or releases a key.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) held.Add(key); else held.Remove(key);
        }

        /// <summary>Host: moves the mouse (screen pixels) and sets the left button.</summary>
        public static void SetMouse(Vector3 position, bool down)
        {
            mousePosition = position;
            SetKey(KeyCode.Mouse0, down);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }

    public struct LocationInfo
    {
        public float latitude { get; internal set; }
        public float longitude { get; internal set; }
    }

    /// <summary>The device's location, as the host sets it; a started service runs from the next frame.</summary>
    public class LocationService
    {
        private bool enabled, started;
        private int startFrame;
        private LocationInfo data;

        public bool isEnabledByUser => enabled;
        public LocationInfo lastData => data;

        public LocationServiceStatus status =>
            !started ? LocationServiceStatus.Stopped
            : !enabled ? LocationServiceStatus.Failed
            : Time.frameCount > startFrame ? LocationServiceStatus.Running : LocationServiceStatus.Initializing;

        public void Start()
        {
            started = true;
            startFrame = Time.frameCount;
        }

        public void Stop() => started = false;

        /// <summary>Host: whether location is on, and the position reported.</summary>
        public void SetHost(bool enabled, float latitude, float longitude)
        {
            this.enabled = enabled;
            data = new LocationInfo { latitude = latitude, longitude = longitude };
        }
    }
}

// Stand-in for UnityEngine's Application, SystemInfo, Screen, QualitySettings, Time and Debug (Unity engine, not available here).
using System;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The build's version (the assembly's informational version).</summary>
        public static string version
        {
            get
            {
                var asm = typeof(Application).Assembly;
                var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version.ToString();
                int plus = v.IndexOf('+');
                return plus < 0 ? v : v.Substring(0, plus);
            }
        }

        public static string persistentDataPath => EngineHost.SubFolder("persistent");
        public static string temporaryCachePath => EngineHost.SubFolder("cache");
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Unity gives the hardware model here, while this stub gives the machine name and the OS
        /// description.
        /// </summary>
        public static string deviceModel => Environment.MachineName + " (" + System.Runtime.InteropServices.RuntimeInformation.OSDescription + ")";
    }

    public static class Screen
    {
        /// <summary>
        /// The size is always 1920 by 1080, whatever the display.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    /// <summary>Game time, advanced by EngineHost.Frame(dt).</summary>
    public static class Time
    {
        internal static double now, levelLoadedAt;

        public static float time => (float)now;
        public static float deltaTime { get; private set; }
        /// <summary>
        /// This equals game time here, while Unity's realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)now;
        public static float timeSinceLevelLoad => (float)(now - levelLoadedAt);
        public static int frameCount { get; private set; }

        // A new simulated world starts its clock at 0, as a fresh process does.
        internal static void Restart() => now = levelLoadedAt = 0;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            now += dt;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e);

        private static void Write(string prefix, object message) => Console.Error.WriteLine(prefix + (message ?? "Null"));
    }
}

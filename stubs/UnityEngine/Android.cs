// Stand-in for UnityEngine.Android.Permission and UnityEngine.AndroidJavaClass (Unity engine's Android bridge, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Android
{
    public class PermissionCallbacks
    {
        public event Action<string> PermissionGranted;
#pragma warning disable CS0067 // the stand-in user never refuses
        public event Action<string> PermissionDenied;
        public event Action<string> PermissionDeniedAndDontAskAgain;
#pragma warning restore CS0067

        internal void Granted(string permission) => PermissionGranted?.Invoke(permission);
    }

    public struct Permission
    {
        public const string Microphone = "android.permission.RECORD_AUDIO";

        private static readonly HashSet<string> granted = new HashSet<string>();

        public static bool HasUserAuthorizedPermission(string permission) => granted.Contains(permission);

        public static void RequestUserPermission(string permission) => RequestUserPermission(permission, null);

        /// <summary>The stand-in user grants the request; the answer arrives at the next frame, through the callbacks.</summary>
        public static void RequestUserPermission(string permission, PermissionCallbacks callbacks)
        {
            // The permission counts as granted at once, before the callback runs, while on a
            // device HasUserAuthorizedPermission stays false until the user answers.
            granted.Add(permission);
            EngineHost.Post(() => callbacks?.Granted(permission));
        }
    }
}

namespace UnityEngine
{
    /// <summary>Reaches the C# class whose full name is the Java class name; CallStatic invokes its public static methods.</summary>
    public class AndroidJavaClass
    {
        private readonly Type type;

        public AndroidJavaClass(string className)
        {
            type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null)
                ?? throw new Exception("java.lang.ClassNotFoundException: " + className);
        }

        public void CallStatic(string methodName, params object[] args) => Call(methodName, args);
        public T CallStatic<T>(string methodName, params object[] args) => (T)Call(methodName, args);

        private object Call(string methodName, object[] args)
        {
            // Overloads are told apart only by argument count, with the first match winning, not
            // by argument types as JNI method signatures are.
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length)
                ?? throw new Exception("java.lang.NoSuchMethodError: " + type.FullName + "." + methodName);
            try { return method.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}

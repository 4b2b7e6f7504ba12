// Stand-in for the Unity engine's player loop and scene handling (Unity engine, not available here): the host drives frames in game time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class EngineHost
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private sealed class Timer
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
            public float rate;
        }

        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Timer> timers = new List<Timer>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<AsyncOperation> sceneLoads = new List<AsyncOperation>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static string dataFolder;

        // ---- host API ----

        /// <summary>Root of Application.persistentDataPath (DataFolder/persistent) and temporaryCachePath (DataFolder/cache).</summary>
        public static string DataFolder
        {
            // The folder is a fresh temp folder per process id, so nothing under
            // persistentDataPath reaches a later process unless DataFolder is set, unlike Unity's
            // fixed folder per app.
            get => dataFolder ??= Path.Combine(Path.GetTempPath(), "telvomex-data-" + Environment.ProcessId);
            set => dataFolder = value;
        }

        internal static string SubFolder(string name)
        {
            var path = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>Destroys the current scene's roots and builds the named scene.</summary>
        public static void LoadScene(string name)
        {
            if (!scenes.TryGetValue(name, out var build))
                throw new ArgumentException("Scene '" + name + "' is not registered");
            foreach (var root in roots.ToArray()) DestroyNow(root);
            Time.levelLoadedAt = Time.now;
            build();
        }

        public static IEnumerable<GameObject> Roots => roots.Where(r => r).ToArray();

        /// <summary>The first scene object (active or not) whose name is path, or whose path a/b/c ends with path.</summary>
        public static GameObject Find(string path)
        {
            foreach (var root in roots.ToArray())
            {
                var found = Find(root.transform, "", path);
                if (found != null) return found;
            }
            return null;
        }

        private static GameObject Find(Transform t, string prefix, string path)
        {
            string full = prefix + t.name;
            if (t.name == path || full == path || full.EndsWith("/" + path)) return t.go;
            foreach (var child in t.children)
            {
                var found = Find(child, full + "/", path);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A prefab: outside the scene, never awake or updated; Instantiate makes scene objects of it.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name, true);

        /// <summary>Queues work from any thread; it runs on the frame loop's thread at the next Frame.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>Runs frames of 0.05 s game time (the last one shorter) for the given seconds.</summary>
        public static void Run(float seconds)
        {
            // Frames are a fixed 0.05 s of game time, independent of the wall clock: for example,
            // Run(0.12f) runs frames of 0.05, 0.05 and about 0.02 seconds.
            for (double left = seconds; left > 1e-6; left -= 0.05)
                Frame((float)Math.Min(0.05, left));
        }

        /// <summary>One frame: posted work, scene loads, Start, Update, animators, Invoke timers, coroutines, destroys.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            while (posted.TryDequeue(out var action)) Guard(action);
            FlushDestroys();
            foreach (var op in sceneLoads.ToArray()) StepSceneLoad(op);
            foreach (var mb in behaviours.ToArray())
                if (!mb.started && mb.awoken && mb.isActiveAndEnabled && !mb.destroyed)
                {
                    mb.started = true;
                    Message(mb, "Start");
                }
            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled && !mb.destroyed) Message(mb, "Update");
            Animator.playing.RemoveAll(a => a.destroyed);
            foreach (var animator in Animator.playing.ToArray()) animator.Tick(Time.deltaTime);
            RunTimers();
            RunCoroutines();
            FlushDestroys();
        }

        public static T AddScripted<T>(GameObject go) where T : Component => (T)AddScripted(go, typeof(T));

        /// <summary>AddComponent with the scene references a saved scene would hold: each unset public GameObject,
        /// Transform or component field gets a child object named after the field (carrying that component,
        /// itself filled the same way when it is a project type) before Awake runs.</summary>
        public static Component AddScripted(GameObject go, Type type) => AddScripted(go, type, new HashSet<Type>());

        private static Component AddScripted(GameObject go, Type type, HashSet<Type> path)
        {
            var c = AddComponent(go, type, false);
            path.Add(type);
            if (!IsStandIn(type))
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    var ft = f.FieldType;
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(HideInInspector)) || f.GetValue(c) is Object o && o) continue;
                    if (ft == typeof(GameObject))
                        f.SetValue(c, NewChild(go, f.Name));
                    else if (ft == typeof(Transform))
                        f.SetValue(c, NewChild(go, f.Name).transform);
                    else if (typeof(Component).IsAssignableFrom(ft) && !ft.IsAbstract && !path.Contains(ft) && !IsBase(ft))
                        f.SetValue(c, AddScripted(NewChild(go, f.Name), ft, path));
                }
            path.Remove(type);
            if (c is MonoBehaviour mb && go.activeInHierarchy) Activated(mb);
            return c;
        }

        private static GameObject NewChild(GameObject parent, string name)
        {
            var child = new GameObject(name);
            Reparent(child.transform, parent.transform, false);
            return child;
        }

        // ---- components and activation ----

        private static bool IsBase(Type t) => t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        private static bool IsStandIn(Type t) => (t.Namespace ?? "").StartsWith("UnityEngine") || t.IsDefined(typeof(StandInAttribute), true);

        internal static bool IsAutoAdded(Type t) => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && !IsBase(t) && IsStandIn(t);

        internal static Component AddComponent(GameObject go, Type type, bool awake)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a component type");
            if (type == typeof(Transform)) return go.transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go;
            go.components.Add(c);
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (awake && go.activeInHierarchy) Activated(mb);
            }
            return c;
        }

        /// <summary>Awake, the first time the script is in an active hierarchy.</summary>
        private static void Activated(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Message(mb, "Awake");
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.isActive == value || go.destroyed) return;
            bool was = go.activeInHierarchy;
            go.isActive = value;
            if (was != go.activeInHierarchy) Propagate(go, !was);
        }

        /// <summary>The object's hierarchy became active (Awake) or inactive (its coroutines and invokes stop).</summary>
        private static void Propagate(GameObject go, bool active)
        {
            var objects = new List<GameObject>();
            CollectSubtree(go, objects, true);
            foreach (var g in objects)
                foreach (var c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (active)
                    {
                        if (g.activeInHierarchy) Activated(mb);
                    }
                    else
                    {
                        StopCoroutines(mb);
                        CancelTimers(mb, null);
                    }
                }
        }

        private static void CollectSubtree(GameObject g, List<GameObject> list, bool onlySelfActive)
        {
            list.Add(g);
            foreach (var child in g.transform.children.ToArray())
                if (!onlySelfActive || child.go.isActive) CollectSubtree(child.go, list, onlySelfActive);
        }

        internal static void Reparent(Transform t, Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(t.parentT, parent)) return;
            for (var p = parent; p != null; p = p.parentT)
                if (ReferenceEquals(p, t)) throw new InvalidOperationException("A transform cannot be its own ancestor");
            var go = t.go;
            bool was = go.activeInHierarchy;
            Vector3 pos = t.position, scale = t.lossyScale;
            Quaternion rot = t.rotation;
            if (t.parentT != null) t.parentT.children.Remove(t); else roots.Remove(go);
            t.parentT = parent;
            if (parent != null) parent.children.Add(t);
            else if (!go.isAsset && !go.destroyed) roots.Add(go);
            if (worldPositionStays)
            {
                t.position = pos;
                t.rotation = rot;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                t.localScale = new Vector3(Transform.Div(scale.x, ps.x), Transform.Div(scale.y, ps.y), Transform.Div(scale.z, ps.z));
            }
            if (was != go.activeInHierarchy) Propagate(go, !was);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj)
        {
            if (obj && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                CollectSubtree(go, all, false);
                foreach (var mb in all.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray())
                    if (mb.awoken) Message(mb, "OnDestroy");
                foreach (var g in all)
                {
                    foreach (var c in g.components) Kill(c);
                    g.destroyed = true;
                }
                if (go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
                roots.Remove(go);
            }
            else if (obj is Transform)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken) Message(mb, "OnDestroy");
                c.go.components.Remove(c);
                Kill(c);
            }
            else
                obj.destroyed = true;
        }

        private static void Kill(Component c)
        {
            c.destroyed = true;
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Remove(mb);
            StopCoroutines(mb);
            CancelTimers(mb, null);
        }

        // ---- Instantiate ----

        internal static GameObject Clone(GameObject src)
        {
            if (!src) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(src, map);
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform))
                    CopyFields(sc, pair.Value, sc.GetType(), map, 0);
            copy.name = src.name + "(Clone)";
            var nodes = new List<GameObject>();
            CollectSubtree(copy, nodes, false);
            foreach (var g in nodes) g.isAsset = false;
            roots.Add(copy);
            if (copy.activeInHierarchy) Propagate(copy, true);
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, true) { tag = src.tag };
            g.isActive = src.isActive;
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var n = AddComponent(g, c.GetType(), false);
                if (c is Behaviour b) ((Behaviour)n).isEnabled = b.isEnabled;
                map[c] = n;
            }
            foreach (var child in src.transform.children)
            {
                var cg = CloneTree(child.go, map);
                cg.transform.parentT = g.transform;
                g.transform.children.Add(cg.transform);
            }
            return g;
        }

        /// <summary>Copies the fields Unity would serialize (public or [SerializeField]; for stand-in types every
        /// field not marked [NonSerialized]): lists, arrays and [Serializable] classes are copied deeply, and references
        /// to objects inside the copied hierarchy point to their copies.</summary>
        private static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (var k = type; k != null && k != typeof(object) && k != typeof(Object) && !IsBase(k); k = k.BaseType)
            {
                bool standIn = IsStandIn(k);
                foreach (var f in k.GetFields(AnyInstance))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !Serializable(f.FieldType)) continue;
                    if (f.IsPublic || standIn || f.IsDefined(typeof(SerializeField)))
                        f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
                }
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                // A null value stays null in the copy, while Unity's serializer gives a null field
                // of a plain [Serializable] class a new instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return arr;
                case IList list:
                    var l = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) l.Add(CopyValue(item, map, depth));
                    return l;
            }
            var t = v.GetType();
            if (t.IsValueType) return v;
            // Serializable objects nested deeper than seven levels come out null, while Unity's
            // serialization depth limit is ten levels.
            if (depth >= 7) return null;
            var n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, n, t, map, depth + 1);
            return n;
        }

        // ---- messages, Invoke ----

        private static MethodInfo FindMethod(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var k = type; k != null && found == null && k != typeof(MonoBehaviour); k = k.BaseType)
                    found = k.GetMethods(AnyInstance).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                return methods[(type, name)] = found;
            }
        }

        /// <summary>Calls a parameterless message method if the script has one; exceptions are logged, as Unity does.</summary>
        private static void Message(MonoBehaviour mb, string name)
        {
            var m = FindMethod(mb.GetType(), name);
            if (m == null) return;
            try
            {
                if (m.Invoke(mb, null) is IEnumerator routine && !mb.destroyed) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>An animation event: the named method of each script on the object.</summary>
        internal static void SendMessage(GameObject go, string name)
        {
            // Only parameterless methods are called, and a missing method is skipped silently,
            // while Unity logs an error for an animation event that has no receiver.
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) Message(mb, name);
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void AddTimer(MonoBehaviour mb, string method, float time, float rate)
        {
            if (FindMethod(mb.GetType(), method) == null)
            {
                Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            timers.Add(new Timer { owner = mb, method = method, due = Time.now + Math.Max(0f, time), rate = rate });
        }

        internal static void CancelTimers(MonoBehaviour mb, string method) =>
            timers.RemoveAll(t => ReferenceEquals(t.owner, mb) && (method == null || t.method == method));

        /// <summary>Due timers in due order, each at most once a frame; a repeating one is due again rate seconds later.</summary>
        private static void RunTimers()
        {
            foreach (var t in timers.Where(t => t.due <= Time.now).OrderBy(t => t.due).ToArray())
            {
                if (!timers.Contains(t)) continue;
                if (t.rate > 0) t.due += t.rate; else timers.Remove(t);
                if (!t.owner.destroyed && t.owner.go.activeInHierarchy) Message(t.owner, t.method);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!mb.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because its game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var co in coroutines.ToArray())
                if (ReferenceEquals(co.owner, mb))
                {
                    co.done = true;
                    coroutines.Remove(co);
                }
        }

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && Ready(co)) Step(co);
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.waitFor)
            {
                case WaitForSeconds _: return Time.now >= co.resumeAt;
                case Coroutine inner: return inner.done;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount > co.yieldFrame;
            }
        }

        /// <summary>Advances the innermost enumerator to its next yield; nested IEnumerators run as part of the coroutine.</summary>
        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed || co.stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested && !(current is Coroutine))
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitFor = current;
                co.yieldFrame = Time.frameCount;
                if (current is WaitForSeconds w) co.resumeAt = Time.now + w.seconds;
                return;
            }
        }

        internal static void Finish(Coroutine co)
        {
            co.done = true;
            coroutines.Remove(co);
        }

        // ---- scene loading ----

        internal static AsyncOperation QueueSceneLoad(string name)
        {
            if (!scenes.ContainsKey(name)) throw new ArgumentException("Scene '" + name + "' is not registered");
            var op = new AsyncOperation { sceneName = name };
            sceneLoads.Add(op);
            return op;
        }

        private static void StepSceneLoad(AsyncOperation op)
        {
            // Loading takes no time: the first frame sets progress to 0.9, and the next frame on
            // which activation is allowed builds the scene whole, where Unity raises progress as
            // the scene's data loads.
            if (op.progress < 0.9f)
                op.progress = 0.9f;
            else if (op.allowSceneActivation)
            {
                sceneLoads.Remove(op);
                LoadScene(op.sceneName);
                op.progress = 1f;
                op.isDone = true;
            }
        }
    }
}

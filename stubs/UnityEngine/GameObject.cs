// Stand-in for UnityEngine.GameObject (Unity engine, not available here): active state through parents, components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isActive = true;
        /// <summary>Prefab (asset) objects are outside the scene: never active in hierarchy, never updated.</summary>
        internal bool isAsset;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transform = new Transform { go = this };
            components.Add(transform);
            if (!asset) EngineHost.roots.Add(this);
        }

        public bool activeSelf => isActive;
        public bool activeInHierarchy => isActive && !isAsset && !destroyed
            && (transform.parentT == null || transform.parentT.go.activeInHierarchy);

        public void SetActive(bool value) => EngineHost.SetActive(this, value);

        public T AddComponent<T>() where T : Component => (T)EngineHost.AddComponent(this, typeof(T), true);
        public Component AddComponent(Type t) => EngineHost.AddComponent(this, t, true);

        /// <summary>An engine or stand-in UI component the object lacks is added, as the saved scene carries it.</summary>
        public Component GetComponent(Type t)
        {
            foreach (var c in components)
                if (t.IsInstanceOfType(c)) return c;
            // When no component matches and the type is one EngineHost adds on demand, this stub
            // adds it to an object that is not destroyed and returns it; Unity's GetComponent
            // never adds a component and returns null.
            return EngineHost.IsAutoAdded(t) && !destroyed ? AddComponent(t) : null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, true);
            return list.ToArray();
        }

        // The object it is called on is searched even when inactive, as Unity does.
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> list, bool self = false)
        {
            if (!self && !includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components)
                if (c is T t) list.Add(t);
            foreach (var child in g.transform.children)
                Collect(child.go, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (var c in t.go.components)
                    if (c is T found) return found;
            }
            return default;
        }
    }
}

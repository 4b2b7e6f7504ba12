// Stand-in for UnityEngine's inspector attributes (Unity engine, not available here), plus the StandIn marker of stand-in components.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class SpaceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    /// <summary>Marks a stand-in component class (outside namespace UnityEngine) that a scene object carries:
    /// GetComponent adds it when missing, and Instantiate copies all of its fields.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class StandInAttribute : Attribute { }
}

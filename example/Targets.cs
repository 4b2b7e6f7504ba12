/*
 * Resolves console targets to objects and members by reflection and carries out the command verbs
 * on them. Parse splits a target into a type and a member chain, trying the longest dotted prefix
 * that names a known type first, and picks the instance from PATH or FirstActive unless the first
 * member is static. Owner then walks every member but the last, and each command reads, sets or
 * calls that last one. Argument text is turned into values by Convert and results back into text
 * by Format; the type table is built once and then reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// TARGETs of the console: `Type.member` (the scene's first active component of that type) or
/// `PATH:Type.member` (the component on the object named PATH, or whose path ends in PATH). The
/// member may go on through fields and properties (`a.b[0].c`); a static member needs no object.
/// </summary>
public static class Targets
{
    /// <summary>
    /// Every member, public or not, instance or static; lookups add DeclaredOnly or
    /// FlattenHierarchy to it.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Built on the first FindType call and never rebuilt; keys are full names with the nested-type
    /// + written as a dot, plus short names.
    /// </summary>
    static Dictionary<string, Type> typeCache;

    public static Type FindType(string name)
    {
        if (typeCache == null)
        {
            typeCache = new Dictionary<string, Type>();
            // The program, its stand-ins and the engine are one assembly, as Unity builds them.
            foreach (Type t in typeof(StarterScript).Assembly.GetTypes())
            {
                // Open generic types and compiler-generated types, whose names begin with <, are
                // skipped.
                if (t.IsGenericTypeDefinition || t.Name.StartsWith("<"))
                {
                    continue;
                }
                typeCache[t.FullName.Replace('+', '.')] = t;
                // A short name names the component type first when several types share it.
                if (!typeCache.TryGetValue(t.Name, out Type old) || (!typeof(Component).IsAssignableFrom(old) && typeof(Component).IsAssignableFrom(t)))
                {
                    typeCache[t.Name] = t;
                }
            }
        }
        // An unknown name gives null rather than an exception.
        typeCache.TryGetValue(name, out Type res);
        return res;
    }

    /// <summary>Objects of the scene, depth first, parents before children.</summary>
    public static IEnumerable<GameObject> AllObjects()
    {
        // Roots are pushed in reverse and children last-first, so popping yields them in stored
        // order: roots R1, R2 where R1 has children a and b yield R1, a, b, R2.
        Stack<Transform> stack = new Stack<Transform>();
        foreach (GameObject root in EngineHost.Roots.Reverse())
        {
            stack.Push(root.transform);
        }
        while (stack.Count > 0)
        {
            Transform t = stack.Pop();
            yield return t.gameObject;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                stack.Push(t.GetChild(i));
            }
        }
    }

    /// <summary>The first active component of the type; if none is active, the first at all.</summary>
    public static Component FirstActive(Type type)
    {
        // any keeps the first inactive match in walk order and is returned only if no active one
        // turns up.
        Component any = null;
        // ToList finishes the walk before any component is examined or returned.
        foreach (GameObject go in AllObjects().ToList())
        {
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c != null && type.IsInstanceOfType(c))
                {
                    if (go.activeInHierarchy)
                    {
                        return c;
                    }
                    any = any ?? c;
                }
            }
        }
        return any;
    }

    public static string PathOf(GameObject go)
    {
        // Names are joined with / from the root down: child b of root a gives a/b.
        string p = go.name;
        for (Transform t = go.transform.parent; t != null; t = t.parent)
        {
            p = t.gameObject.name + "/" + p;
        }
        return p;
    }

    public static GameObject FindObject(string path)
    {
        // Turns a null from EngineHost.Find into an ArgumentException naming the path, which
        // Execute prints as an error line.
        GameObject go = EngineHost.Find(path);
        if (go == null)
        {
            throw new ArgumentException("no object " + path);
        }
        return go;
    }

    /// <summary>A parsed target: the object the member chain starts on and the chain.</summary>
    class Ref
    {
        public Type Type;
        /// <summary>
        /// Stays null when the first member is static.
        /// </summary>
        public object Instance;
        public List<string> Members;
    }

    static Ref Parse(string target)
    {
        string path = null;
        // Only the first colon splits off the path.
        int colon = target.IndexOf(':');
        if (colon >= 0)
        {
            path = target.Substring(0, colon);
            target = target.Substring(colon + 1);
        }
        string[] parts = target.Split('.');
        // Tries the longest prefix first and always leaves at least one member: for Core.a.b it
        // tries Core.a, then Core.
        for (int i = parts.Length - 1; i >= 1; i--)
        {
            Type t = FindType(string.Join(".", parts, 0, i));
            if (t == null)
            {
                continue;
            }
            Ref r = new Ref { Type = t, Members = parts.Skip(i).ToList() };
            // A static first member needs no object, so the path is not even looked up.
            if (IsStatic(t, r.Members[0]))
            {
                return r;
            }
            if (path != null)
            {
                GameObject go = FindObject(path);
                // GameObject is not a Component, so PATH:GameObject.member works on the object
                // itself.
                if (t == typeof(GameObject))
                {
                    r.Instance = go;
                }
                else
                {
                    // Only components on that one object are searched, and the first of the type
                    // wins.
                    r.Instance = go.GetComponents<Component>().FirstOrDefault(c => c != null && t.IsInstanceOfType(c));
                    if (r.Instance == null)
                    {
                        throw new ArgumentException("no " + t.Name + " on " + path);
                    }
                }
            }
            else
            {
                r.Instance = FirstActive(t);
                if (r.Instance == null)
                {
                    throw new ArgumentException("no " + t.Name + " in the scene");
                }
            }
            return r;
        }
        // Reached when no prefix names a type, including a target with no dot at all.
        throw new ArgumentException("unknown target " + target + " (Type.member or PATH:Type.member)");
    }

    static bool IsStatic(Type t, string member)
    {
        // The first member found with that name decides; a name not found counts as an instance
        // member.
        string name = StripIndex(member, out _);
        foreach (MemberInfo m in t.GetMember(name, All | BindingFlags.FlattenHierarchy))
        {
            if (m is FieldInfo f) return f.IsStatic;
            if (m is PropertyInfo p) return (p.GetGetMethod(true) ?? p.GetSetMethod(true)).IsStatic;
            if (m is MethodInfo mi) return mi.IsStatic;
        }
        return false;
    }

    static string StripIndex(string member, out int index)
    {
        index = -1;
        int b = member.IndexOf('[');
        if (b < 0)
        {
            return member;
        }
        // name[3] gives name and 3; only the first bracket pair is read, and no bracket gives -1.
        index = int.Parse(member.Substring(b + 1, member.IndexOf(']') - b - 1), CultureInfo.InvariantCulture);
        return member.Substring(0, b);
    }

    static MemberInfo FindMember(Type t, string name)
    {
        // Walks from the type through its bases, a field before a property at each level, so a
        // derived member hides a base one of the same name; indexers are skipped.
        for (Type cur = t; cur != null; cur = cur.BaseType)
        {
            FieldInfo f = cur.GetField(name, All | BindingFlags.DeclaredOnly);
            if (f != null) return f;
            PropertyInfo p = cur.GetProperty(name, All | BindingFlags.DeclaredOnly);
            if (p != null && p.GetIndexParameters().Length == 0) return p;
        }
        throw new ArgumentException(t.Name + " has no field or property " + name);
    }

    static object GetMember(object obj, Type t, string member)
    {
        string name = StripIndex(member, out int index);
        MemberInfo m = FindMember(t, name);
        object v = m is FieldInfo f ? f.GetValue(obj) : ((PropertyInfo)m).GetValue(obj);
        if (index >= 0)
        {
            // An index reads element n of the value through IList, which covers arrays and
            // List<T>.
            v = ((IList)v)[index];
        }
        return v;
    }

    /// <summary>Walks the chain up to (not including) the last member.</summary>
    static object Owner(Ref r, out Type ownerType)
    {
        // For Core.a.b[1].c the owner is element 1 of b on a; each step looks members up on the
        // runtime type of the previous value, not its declared type.
        object cur = r.Instance;
        ownerType = r.Type;
        for (int i = 0; i < r.Members.Count - 1; i++)
        {
            cur = GetMember(cur, ownerType, r.Members[i]);
            if (cur == null)
            {
                throw new ArgumentException(r.Members[i] + " is null");
            }
            ownerType = cur.GetType();
        }
        return cur;
    }

    static object Value(string target)
    {
        Ref r = Parse(target);
        object owner = Owner(r, out Type ot);
        return GetMember(owner, ot, r.Members[r.Members.Count - 1]);
    }

    // ---- commands ----

    public static string Click(string target, List<string> args)
    {
        // Collects every method with the last member's name from the owner's runtime type upward,
        // derived ones first, and calls the first whose argument count fits and whose arguments
        // convert.
        Ref r = Parse(target);
        object owner = Owner(r, out Type ot);
        string name = r.Members[r.Members.Count - 1];
        List<MethodInfo> methods = new List<MethodInfo>();
        for (Type cur = ot; cur != null; cur = cur.BaseType)
        {
            methods.AddRange(cur.GetMethods(All | BindingFlags.DeclaredOnly).Where(m => m.Name == name));
        }
        if (methods.Count == 0)
        {
            throw new ArgumentException(ot.Name + " has no method " + name);
        }
        Exception convError = null;
        foreach (MethodInfo m in methods)
        {
            ParameterInfo[] ps = m.GetParameters();
            int required = ps.Count(p => !p.IsOptional);
            // Trailing optional parameters may be left out and take their default values.
            if (args.Count < required || args.Count > ps.Length)
            {
                continue;
            }
            object[] values = new object[ps.Length];
            try
            {
                for (int i = 0; i < ps.Length; i++)
                {
                    values[i] = i < args.Count ? Convert(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
                }
            }
            catch (Exception e)
            {
                // A failed conversion only moves on to the next candidate; it is rethrown if none
                // succeeds, else a generic arguments error.
                convError = e;
                continue;
            }
            // Static methods are invoked without a target; an exception inside the method arrives
            // wrapped, and Execute unwraps it.
            object res = m.Invoke(m.IsStatic ? null : owner, values);
            return m.ReturnType == typeof(void) ? "" : Format(res);
        }
        throw convError ?? new ArgumentException(name + " takes other arguments");
    }

    public static string TypeText(string target, string text)
    {
        object v = Value(target);
        // When the member holds a UIInput, the text goes to its value; otherwise the member itself
        // is assigned through Set.
        if (v is UIInput input)
        {
            input.value = text;
            return "";
        }
        return Set(target, text);
    }

    public static string Toggle(string target, bool on)
    {
        object v = Value(target);
        // When the member holds a UIToggle, its value is switched; otherwise the member is set to
        // true or false through Set.
        if (v is UIToggle toggle)
        {
            toggle.value = on;
            return "";
        }
        return Set(target, on ? "true" : "false");
    }

    public static string Set(string target, string text)
    {
        Ref r = Parse(target);
        object owner = Owner(r, out Type ot);
        // The text is converted to the declared type of the field or property and assigned by
        // reflection, so private fields can be set too.
        MemberInfo m = FindMember(ot, r.Members[r.Members.Count - 1]);
        if (m is FieldInfo f)
        {
            f.SetValue(owner, Convert(text, f.FieldType));
        }
        else
        {
            PropertyInfo p = (PropertyInfo)m;
            p.SetValue(owner, Convert(text, p.PropertyType));
        }
        return "";
    }

    public static string Add(string typeName, string objectName)
    {
        Type t = FindType(typeName);
        if (t == null || !typeof(Component).IsAssignableFrom(t))
        {
            throw new ArgumentException("unknown component type " + typeName);
        }
        // NAME may be PARENT/NAME: the new object goes under an existing one.
        int slash = objectName.LastIndexOf('/');
        // add Foo Main/extra makes a new object named extra under Main; a name without a slash
        // makes a new root object.
        GameObject go = new GameObject(slash < 0 ? objectName : objectName.Substring(slash + 1));
        if (slash >= 0)
        {
            go.transform.SetParent(FindObject(objectName.Substring(0, slash)).transform, false);
        }
        EngineHost.AddScripted(go, t);
        return "";
    }

    public static string Print(string target)
    {
        return Format(Value(target));
    }

    /// <summary>Calls OnTriggerEnter/OnTriggerExit on PATH's scripts with OTHER's collider.</summary>
    public static string Trigger(string what, string path, string other)
    {
        string method;
        if (what == "enter") method = "OnTriggerEnter";
        else if (what == "exit") method = "OnTriggerExit";
        else throw new ArgumentException("trigger enter|exit PATH OTHER");
        GameObject go = FindObject(path);
        // OTHER supplies its Collider, which becomes the single argument of the trigger method.
        Collider col = FindObject(other).GetComponent<Collider>();
        if (Send(go, method, col) == 0)
        {
            throw new ArgumentException("nothing on " + path + " receives " + method);
        }
        return "";
    }

    /// <summary>An animation event: the named method on every script of the animated object.</summary>
    public static string SendEvent(string path, string evt)
    {
        if (Send(FindObject(path), evt, null) == 0)
        {
            throw new ArgumentException("nothing on " + path + " receives " + evt);
        }
        return "";
    }

    /// <summary>
    /// Each component gets at most one call: its type and bases, nearest first and stopping before
    /// MonoBehaviour, are searched for a method of that name taking one argument, or none when arg
    /// is null. Returns how many components were called, and callers treat 0 as an error.
    /// </summary>
    static int Send(GameObject go, string method, object arg)
    {
        int n = 0;
        foreach (Component c in go.GetComponents<Component>())
        {
            if (c == null) continue;
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(All | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == (arg == null ? 0 : 1));
                if (m != null)
                {
                    m.Invoke(c, arg == null ? null : new[] { arg });
                    n++;
                    break;
                }
            }
        }
        return n;
    }

    public static string Show(string filter)
    {
        StringBuilder sb = new StringBuilder();
        // Lists enabled, non-empty labels on active objects as path = JSON-quoted text in scene
        // order; the filter is a substring of that whole line, so it may match the path or the
        // text.
        foreach (GameObject go in AllObjects())
        {
            if (!go.activeInHierarchy)
            {
                continue;
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is UILabel label && label.enabled && label.text.Length > 0)
                {
                    string line = PathOf(go) + " = " + JsonConvert.ToString(label.text);
                    if (filter == null || line.Contains(filter))
                    {
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(line);
                    }
                }
            }
        }
        return sb.ToString();
    }

    // ---- values ----

    public static float ParseFloat(string s)
    {
        // Always the invariant culture: 1.5 parses, while 1,5 throws.
        return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>ARG and VALUE forms: number, true/false, text, comma list, @PATH.</summary>
    public static object Convert(string s, Type t)
    {
        Type under = Nullable.GetUnderlyingType(t);
        if (under != null)
        {
            // The word null gives null; anything else converts to the underlying type.
            return s == "null" ? null : Convert(s, under);
        }
        // @PATH gives the object, its transform or its first component of type t; for a string
        // member the @ stays plain text.
        if (s.StartsWith("@") && !(t == typeof(string)))
        {
            GameObject go = FindObject(s.Substring(1));
            if (t == typeof(GameObject)) return go;
            if (t == typeof(Transform)) return go.transform;
            Component c = go.GetComponents<Component>().FirstOrDefault(x => x != null && t.IsInstanceOfType(x));
            if (c == null)
            {
                throw new ArgumentException("no " + t.Name + " on " + s.Substring(1));
            }
            return c;
        }
        if (t == typeof(string) || t == typeof(object)) return s;
        if (s == "null" && !t.IsValueType) return null; // a field the inspector leaves unassigned
        // Text starting with [ or { is read as JSON for the member's type.
        if (s.StartsWith("[") || s.StartsWith("{"))
        {
            // A serialized class or a list of them, as the inspector edits them: JSON.
            return JsonConvert.DeserializeObject(s, t);
        }
        if (t == typeof(bool)) return bool.Parse(s);
        if (t.IsEnum)
        {
            // An enum accepts a number or a name, ignoring case.
            return long.TryParse(s, out long n) ? Enum.ToObject(t, n) : Enum.Parse(t, s, true);
        }
        if (t.IsPrimitive || t == typeof(decimal))
        {
            // Numbers parse as double first, so an int member accepts 3.0, and 2.5 becomes 2
            // because the conversion rounds halves to even.
            return System.Convert.ChangeType(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
        }
        if (t == typeof(Vector3))
        {
            float[] v = s.Split(',').Select(ParseFloat).ToArray();
            // Two or three comma-separated numbers; a missing z is 0.
            return new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0f);
        }
        if (t.IsArray)
        {
            // Empty text gives an empty array; items are split on commas, trimmed and converted
            // one by one, so an item cannot contain a comma.
            string[] items = s.Length == 0 ? new string[0] : s.Split(',');
            Array arr = Array.CreateInstance(t.GetElementType(), items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                arr.SetValue(Convert(items[i].Trim(), t.GetElementType()), i);
            }
            return arr;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            IList list = (IList)Activator.CreateInstance(t);
            foreach (string item in s.Length == 0 ? new string[0] : s.Split(','))
            {
                list.Add(Convert(item.Trim(), t.GetGenericArguments()[0]));
            }
            return list;
        }
        throw new ArgumentException("cannot make a " + t.Name + " of '" + s + "'");
    }

    public static string Format(object v)
    {
        if (v == null) return "null";
        // An empty string prints as two quotes so it stays visible.
        if (v is string s) return s.Length == 0 ? "\"\"" : s;
        if (v is bool b) return b ? "true" : "false";
        // Numbers print in the invariant culture, matching what ParseFloat and Convert read.
        if (v is IFormattable f && (v.GetType().IsPrimitive || v is decimal)) return f.ToString(null, CultureInfo.InvariantCulture);
        if (v is Enum) return v.ToString();
        if (v is UnityEngine.Object uo) return UnityName(uo);
        if (v.GetType().IsValueType && v.GetType().Namespace == "UnityEngine") return v.ToString();
        // Everything else becomes one-line JSON; reference loops are skipped, and an error on any
        // member is marked handled so that member is left out instead of failing the print.
        return JsonConvert.SerializeObject(v, Formatting.None, new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new UnityConverter(), new Newtonsoft.Json.Converters.StringEnumConverter() },
            Error = (o, e) => e.ErrorContext.Handled = true
        });
    }

    static string UnityName(UnityEngine.Object o)
    {
        // A destroyed Unity object compares equal to null through Unity's overloaded ==, so it
        // prints null.
        if (o == null) return "null";
        if (o is GameObject go) return PathOf(go);
        if (o is Component c) return PathOf(c.gameObject) + ":" + c.GetType().Name;
        return o.name;
    }

    /// <summary>Scene objects print as their paths, engine structs as their text.</summary>
    class UnityConverter : JsonConverter
    {
        public override bool CanConvert(Type t)
        {
            // Delegates are claimed too and written as null, so callbacks held in fields are never
            // serialized.
            return typeof(UnityEngine.Object).IsAssignableFrom(t) || (t.IsValueType && t.Namespace == "UnityEngine") || typeof(Delegate).IsAssignableFrom(t);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is Delegate) writer.WriteNull();
            else if (value is UnityEngine.Object o) writer.WriteValue(UnityName(o));
            else writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            // Write-only: Format never reads JSON through this converter.
            throw new NotSupportedException();
        }
    }
}

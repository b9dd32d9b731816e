// Stand-in for the Unity engine: objects, game objects, components, transforms and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int s_nextId;
    private static readonly List<Object> s_pending = new List<Object>();
    private readonly int m_id = ++s_nextId;
    private string m_name = "";
    internal bool m_destroyed, m_dying;

    public virtual string name { get { return m_name; } set { m_name = value; } }
    public int GetInstanceID() { return m_id; }

    // A destroyed object compares equal to null.
    private static bool IsNull(Object o) { return o is null || o.m_destroyed; }
    public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) { return !(a == b); }
    public static implicit operator bool(Object o) { return !IsNull(o); }
    public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && m_destroyed; }
    public override int GetHashCode() { return m_id; }
    public override string ToString() { return name + " (" + GetType().Name + ")"; }

    // Destroyed at the end of the frame.
    public static void Destroy(Object obj)
    {
        if (!(obj is null) && !s_pending.Contains(obj)) s_pending.Add(obj);
    }

    internal static void FlushDestroyed()
    {
        // OnDestroy may queue more; they are destroyed too.
        for (int i = 0; i < s_pending.Count; i++) DestroyImmediate(s_pending[i]);
        s_pending.Clear();
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj.m_destroyed) return;
        if (obj is GameObject) ((GameObject)obj).DestroyTree(true);
        else if (obj is Component) { if (!(obj is Transform)) ((Component)obj).DestroyComponent(true); }
        else obj.m_destroyed = true;
    }

    public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, Vector3.zero, Quaternion.identity); }
    public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, Vector3.zero, Quaternion.identity); }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, true, position, rotation); }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Clone(original, parent, true, position, rotation); }

    private static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is Mesh) return ((Mesh)original).Copy(original.name + "(Clone)");
        if (original is Material) return new Material((Material)original) { name = original.name + "(Clone)" };
        GameObject src = original is Component ? ((Component)original).gameObject : (GameObject)original;

        // The copy is built asleep, its references remapped, then it wakes.
        Dictionary<Object, Object> map = new Dictionary<Object, Object>();
        List<Component> sources = new List<Component>();
        Transform t = CloneTree(src, map, sources).transform;
        t.name = src.name + "(Clone)";
        foreach (Component s in sources) CopyFields(s, (Component)map[s], map);
        if (parent != null)
        {
            t.Attach(parent);
        }
        else
        {
            t.localPosition = src.transform.position;
            t.localRotation = src.transform.rotation;
        }
        if (placed)
        {
            t.position = position;
            t.rotation = rotation;
        }
        EngineLoop.Wake(t.gameObject);
        return map[original];
    }

    private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<Component> sources)
    {
        GameObject go = new GameObject(src.name);
        go.m_activeSelf = src.m_activeSelf;
        go.layer = src.layer;
        Transform t = go.transform, st = src.transform;
        map[src] = go;
        map[st] = t;
        t.localPosition = st.localPosition;
        t.localRotation = st.localRotation;
        t.localScale = st.localScale;
        foreach (Component c in src.m_components)
        {
            if (c is Transform) continue;
            map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true), false);
            sources.Add(c);
        }
        foreach (Transform child in st.m_children) CloneTree(child.gameObject, map, sources).transform.Attach(t);
        return go;
    }

    // Copies every instance field below Component, pointing references into the copy.
    private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
    {
        // Unlike Unity, which copies only serialized fields (public ones or those marked
        // SerializeField) and leaves the rest at their defaults, this stub copies every instance
        // field, including private and non-serialized ones. A clone therefore carries over runtime
        // state and shares any reference that Remap hands back unchanged, such as a dictionary.
        for (Type type = src.GetType(); type != typeof(Component); type = type.BaseType)
        {
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                f.SetValue(dst, Remap(f.GetValue(src), map));
            }
        }
    }

    // Objects of the copied hierarchy become their copies; arrays and lists are copied too.
    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        Object found;
        if (value is Object && map.TryGetValue((Object)value, out found)) return found;
        Array array = value as Array;
        if (array != null)
        {
            Array copy = (Array)array.Clone();
            if (!array.GetType().GetElementType().IsValueType)
            {
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
            }
            return copy;
        }
        if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
        {
            IList list = (IList)Activator.CreateInstance(value.GetType());
            foreach (object item in (IList)value) list.Add(Remap(item, map));
            return list;
        }
        return value;
    }
}

public class GameObject : Object
{
    private static readonly List<GameObject> s_all = new List<GameObject>();
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true;
    private readonly Transform m_transform = new Transform();

    public int layer;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        Attach(m_transform, false);
        s_all.Add(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type type in components) AddComponent(type);
    }

    // Stub-only: every live GameObject, prefabs under inactive parents included.
    public static IEnumerable<GameObject> All { get { return s_all.ToArray(); } }

    public Transform transform { get { return m_transform; } }
    public bool activeSelf { get { return m_activeSelf; } }
    public bool activeInHierarchy { get { return m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.gameObject.activeInHierarchy); } }

    /// <summary>
    /// SetActive here only sets the flag and runs Awake on components not yet awoken. Unity also
    /// calls OnEnable and OnDisable, and this stub calls neither anywhere.
    /// </summary>
    public void SetActive(bool value)
    {
        m_activeSelf = value;
        EngineLoop.Wake(this);
    }

    internal Component Attach(Component c, bool wake)
    {
        c.m_gameObject = this;
        m_components.Add(c);
        Component.s_live.Add(c);
        if (wake && activeInHierarchy) EngineLoop.WakeOne(c);
        return c;
    }

    public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
    public Component AddComponent(Type type) { return Attach((Component)Activator.CreateInstance(type, true), true); }

    public T GetComponent<T>()
    {
        foreach (Component c in m_components)
        {
            if (c is T) return (T)(object)c;
        }
        return default(T);
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components)
        {
            if (type.IsInstanceOfType(c)) return c;
        }
        return null;
    }

    public T[] GetComponents<T>() { return Collect(new List<T>(), true, false).ToArray(); }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default(T);
    }

    // Depth first, this object first; inactive objects only when asked.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Collect(new List<T>(), includeInactive, true).ToArray(); }

    private List<T> Collect<T>(List<T> list, bool includeInactive, bool children)
    {
        if (!includeInactive && !activeInHierarchy) return list;
        foreach (Component c in m_components)
        {
            if (c is T) list.Add((T)(object)c);
        }
        foreach (Transform child in m_transform.m_children)
        {
            if (children) child.gameObject.Collect(list, includeInactive, true);
        }
        return list;
    }

    // This object, then its parents; inactive ones only when asked.
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = m_transform; !(t is null); t = t.m_parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null && (includeInactive || t.gameObject.activeInHierarchy)) return found;
        }
        return default(T);
    }

    // Children first, then components (OnDestroy for awoken ones), then the link to the parent.
    internal void DestroyTree(bool top)
    {
        if (m_dying) return;
        m_dying = true;
        foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyTree(false);
        foreach (Component c in m_components.ToArray())
        {
            if (c != m_transform) c.DestroyComponent(false);
        }
        if (top) m_transform.Detach();
        Component.s_live.Remove(m_transform);
        s_all.Remove(this);
        m_transform.m_destroyed = m_destroyed = true;
    }
}

public class Component : Object
{
    internal static readonly List<Component> s_live = new List<Component>();
    internal GameObject m_gameObject;
    internal bool m_awoken;

    public GameObject gameObject { get { return m_gameObject; } }
    public Transform transform { get { return m_gameObject.transform; } }
    public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

    public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
    public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
    public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
    public T GetComponentInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentInParent<T>(includeInactive); }

    internal void DestroyComponent(bool detach)
    {
        if (m_dying) return;
        m_dying = true;
        if (m_awoken) EngineLoop.Call(this, "OnDestroy");
        if (detach) m_gameObject.m_components.Remove(this);
        s_live.Remove(this);
        m_destroyed = true;
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// In this stub this is a plain field, so setting it calls neither OnEnable nor OnDisable as
    /// Unity's enabled property does. The frame loop only reads it to skip the behaviour's
    /// per-frame methods.
    /// </summary>
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
}

// Keeps the local pose; world values are worked out through the parents.
public class Transform : Component
{
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

    public Vector3 position
    {
        get { return m_parent is null ? localPosition : m_parent.TransformPoint(localPosition); }
        set { localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value); }
    }

    public Quaternion rotation
    {
        get { return m_parent is null ? localRotation : m_parent.rotation * localRotation; }
        set { localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
    }

    public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
    public Vector3 lossyScale { get { return m_parent is null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale); } }
    public Vector3 forward { get { return rotation * Vector3.forward; } }
    public Vector3 right { get { return rotation * Vector3.right; } }
    public Vector3 up { get { return rotation * Vector3.up; } }
    public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
    public Transform root { get { return m_parent is null ? this : m_parent.root; } }
    public int childCount { get { return m_children.Count; } }
    public Transform GetChild(int index) { return m_children[index]; }

    // A direct child by name.
    public Transform Find(string childName) { return m_children.Find(c => c.name == childName); }

    public void SetParent(Transform p) { SetParent(p, true); }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        Detach();
        if (p != null) Attach(p);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            localScale = p == null ? scale : Divide(scale, p.lossyScale);
        }
        EngineLoop.Wake(gameObject);
    }

    internal void Attach(Transform p)
    {
        m_parent = p;
        p.m_children.Add(this);
    }

    internal void Detach()
    {
        if (!(m_parent is null)) m_parent.m_children.Remove(this);
        m_parent = null;
    }

    // Local point to world: scale, rotate, move, then the same for each parent.
    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 w = localPosition + localRotation * Vector3.Scale(localScale, p);
        return m_parent is null ? w : m_parent.TransformPoint(w);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 local = m_parent is null ? p : m_parent.InverseTransformPoint(p);
        return Divide(Quaternion.Inverse(localRotation) * (local - localPosition), localScale);
    }

    private static Vector3 Divide(Vector3 a, Vector3 b)
    {
        return new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}

// Stub-only: runs frames for the host.
public static class EngineLoop
{
    private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

    public static void Frame(float dt)
    {
        Time.deltaTime = Time.fixedDeltaTime = dt;
        List<Component> live = Component.s_live.FindAll(c => c.m_awoken && c is MonoBehaviour);
        // Unlike Unity, this stub never calls Start, runs FixedUpdate once per frame after
        // LateUpdate rather than on its own fixed step before Update, and calls OnGUI once per
        // frame where Unity may call it several times for layout and events.
        foreach (string method in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
        {
            if (method == "OnGUI") GUI.LastLabel = null;
            foreach (Component c in live)
            {
                if (!c.m_destroyed && ((Behaviour)c).enabled && c.gameObject.activeInHierarchy) Call(c, method);
            }
        }
        Object.FlushDestroyed();
        Input.EndFrame();
    }

    // Awake for each component under go not yet awoken, while it is active in the hierarchy.
    internal static void Wake(GameObject go)
    {
        foreach (Component c in go.m_components.ToArray())
        {
            if (go.activeInHierarchy) WakeOne(c);
        }
        foreach (Transform child in go.transform.m_children.ToArray())
        {
            if (go.activeInHierarchy) Wake(child.gameObject);
        }
    }

    internal static void WakeOne(Component c)
    {
        if (c.m_awoken || c.m_destroyed) return;
        c.m_awoken = true;
        Call(c, "Awake");
    }

    // Calls a parameterless lifecycle method, public or private, declared on the type or a base.
    internal static void Call(Component c, string name)
    {
        MethodInfo m;
        Type type = c.GetType();
        if (!s_methods.TryGetValue((type, name), out m))
        {
            for (Type t = type; m == null && t.IsSubclassOf(typeof(MonoBehaviour)); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            s_methods[(type, name)] = m;
        }
        try
        {
            if (m != null) m.Invoke(c, null);
        }
        catch (TargetInvocationException e)
        {
            Exception inner = e.InnerException ?? e;
            System.Console.Out.WriteLine("[Error  :Unity] " + inner.GetType().Name + ": " + inner.Message + " in " + type.Name + "." + name);
        }
    }
}

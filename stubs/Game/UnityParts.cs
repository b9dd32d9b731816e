// Stand-in for the Unity engine: colliders, bodies, meshes, renderers, lights, materials, camera, physics, input, GUI and time.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    // World bounds; a plain collider is a point at its position.
    public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

    // The world box around a local box put through the transform.
    internal static Bounds ToWorld(Transform t, Bounds local)
    {
        Vector3 lo = local.min, hi = local.max;
        Bounds b = new Bounds(t.TransformPoint(lo), Vector3.zero);
        for (int i = 1; i < 8; i++)
        {
            b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
        }
        return b;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds { get { return ToWorld(transform, new Bounds(center, size)); } }
}

public class Collision
{
    public Collider collider { get; set; }
}

// Keeps its settings only: nothing is simulated.
public class Rigidbody : Component
{
    public bool isKinematic;
    public bool useGravity = true;
    public float sleepThreshold = 0.005f;

    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

    public void WakeUp() { }
}

// The arrays are copied in and out, as the engine does.
public class Mesh : Object
{
    private Vector3[] m_vertices = new Vector3[0];
    private int[] m_triangles = new int[0];

    public Bounds bounds { get; set; }
    public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
    public int[] triangles { get { return (int[])m_triangles.Clone(); } set { m_triangles = (int[])value.Clone(); } }

    public void RecalculateBounds()
    {
        Bounds b = new Bounds(m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero, Vector3.zero);
        foreach (Vector3 v in m_vertices) b.Encapsulate(v);
        bounds = b;
    }

    // The arrays are never changed in place, so the copy may share them.
    internal Mesh Copy(string newName)
    {
        Mesh m = new Mesh { name = newName, bounds = bounds };
        m.m_vertices = m_vertices;
        m.m_triangles = m_triangles;
        return m;
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material sharedMaterial;

    // World box of the MeshFilter's mesh, or an empty box at the position.
    public Bounds bounds
    {
        get
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            return mf == null || mf.sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Collider.ToWorld(transform, mf.sharedMesh.bounds);
        }
    }
}

public class MeshRenderer : Renderer
{
}

public class LineRenderer : Renderer
{
    private Vector3[] m_points = new Vector3[0];

    public bool useWorldSpace = true;
    public float startWidth = 1f, endWidth = 1f;

    public int positionCount { get { return m_points.Length; } set { Array.Resize(ref m_points, Math.Max(0, value)); } }
    public void SetPosition(int index, Vector3 position) { m_points[index] = position; }
    public Vector3 GetPosition(int index) { return m_points[index]; }
}

public enum LightType { Spot, Directional, Point }

public enum LightShadows { None, Hard, Soft }

public class Light : Behaviour
{
    public LightType type = LightType.Point;
    public float range = 10f, intensity = 1f;
    public LightShadows shadows;

    public Color color { get; set; } = Color.white;
}

public class Material : Object
{
    private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

    public Shader shader;

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        m_colors = new Dictionary<string, Color>(source.m_colors);
    }

    public bool HasProperty(string property) { return property == "_Color" || property == "_MainTex"; }
    public void SetColor(string property, Color value) { m_colors[property] = value; }
}

public class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_known = new Dictionary<string, Shader>();

    private Shader() { }

    // One Shader per known name; null for others.
    public static Shader Find(string shaderName)
    {
        if (s_known.Count == 0)
        {
            foreach (string n in new[] { "Standard", "Custom/Piece", "Custom/Creature", "Sprites/Default", "Unlit/Color", "Legacy Shaders/Diffuse" })
            {
                s_known[n] = new Shader { name = n };
            }
        }
        return s_known.TryGetValue(shaderName, out Shader s) ? s : null;
    }
}

public class Sprite : Object
{
}

public class Camera : Behaviour
{
    // The first enabled camera on an active object.
    public static Camera main
    {
        get
        {
            return (Camera)Component.s_live.Find(c => c is Camera && ((Camera)c).enabled && c.gameObject.activeInHierarchy);
        }
    }

    // Every viewport point is taken as the centre: a ray along the camera's forward.
    public Ray ViewportPointToRay(Vector3 point) { return new Ray(transform.position, transform.forward); }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Collider collider { get; set; }
    public float distance { get; set; }
    public Vector3 point { get; set; }
    public Transform transform { get { return collider != null ? collider.transform : null; } }
}

// Ray queries against colliders' world bounds.
public static class Physics
{
    private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

    // Every enabled collider on an active object that the ray enters within maxDistance, unsorted.
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        List<RaycastHit> hits = new List<RaycastHit>();
        foreach (Component c in Component.s_live)
        {
            Collider col = c as Collider;
            if (col == null || !col.enabled || !col.gameObject.activeInHierarchy || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
            if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
            Bounds b = col.bounds;
            float d;
            // A ray that starts inside a collider does not hit it.
            if (!b.Contains(ray.origin) && b.IntersectRay(ray, out d) && d <= maxDistance)
            {
                hits.Add(new RaycastHit { collider = col, distance = d, point = ray.GetPoint(d) });
            }
        }
        return hits.ToArray();
    }

    private static (int, int) Pair(Collider a, Collider b)
    {
        int i = a.GetInstanceID(), j = b.GetInstanceID();
        return i < j ? (i, j) : (j, i);
    }

    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
    {
        if (ignore) s_ignored.Add(Pair(a, b));
        else s_ignored.Remove(Pair(a, b));
    }

    public static bool GetIgnoreCollision(Collider a, Collider b) { return s_ignored.Contains(Pair(a, b)); }
}

public enum KeyCode
{
    None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftControl, Space, Escape, Return,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}

// Keys fed by the host.
public static class Input
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_pressed = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key) { return s_held.Contains(key) || s_pressed.Contains(key); }
    public static bool GetKeyDown(KeyCode key) { return s_pressed.Contains(key); }

    // Stub-only: down and held during the next frame.
    public static void Press(KeyCode key) { s_pressed.Add(key); }

    // Stub-only: held or released until changed.
    public static void Hold(KeyCode key, bool held)
    {
        if (held) s_held.Add(key);
        else s_held.Remove(key);
    }

    internal static void EndFrame() { s_pressed.Clear(); }
}

public static class GUI
{
    public static Color color { get; set; } = Color.white;

    // Stub-only: the last label drawn this frame, for the host to print.
    public static string LastLabel;

    public static void Label(Rect position, string text) { LastLabel = text; }
}

public static class Time
{
    public static float deltaTime { get; internal set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
}


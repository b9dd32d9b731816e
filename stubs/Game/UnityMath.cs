// Stand-in for the Unity engine: vectors, quaternions, Mathf, bounds, rays, colours, rects and Random.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) : this(x, y, 0f) { }

    public static readonly Vector3 zero = new Vector3(0f, 0f, 0f), one = new Vector3(1f, 1f, 1f);
    public static readonly Vector3 up = new Vector3(0f, 1f, 0f), down = new Vector3(0f, -1f, 0f);
    public static readonly Vector3 forward = new Vector3(0f, 0f, 1f), back = new Vector3(0f, 0f, -1f);
    public static readonly Vector3 right = new Vector3(1f, 0f, 0f), left = new Vector3(-1f, 0f, 0f);

    public float sqrMagnitude { get { return x * x + y * y + z * z; } }
    public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

    // Zero for a vector too short to scale.
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public void Normalize() { this = normalized; }

    public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
    public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }
    public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
    public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
    public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }

    // Steps toward target by at most maxDelta, never past it.
    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
    {
        Vector3 diff = target - current;
        float dist = diff.magnitude;
        return dist <= maxDelta || dist == 0f ? target : current + diff / dist * maxDelta;
    }

    // Degrees between two directions, 0..180.
    internal float Axis(int i) { return i == 0 ? x : (i == 1 ? y : z); }

    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public static Vector3 operator *(float d, Vector3 a) { return a * d; }
    public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

    // Equal when closer than 1e-5.
    public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
    public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
    public override bool Equals(object o) { return o is Vector3 && this == (Vector3)o; }
    public override int GetHashCode() { return HashCode.Combine(x, y, z); }
    public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z); }
}

// A unit quaternion; Euler angles turn about Z, then X, then Y.
public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized;
        double half = angle * Mathf.Deg2Rad * 0.5;
        float s = (float)Math.Sin(half);
        return n == Vector3.zero ? identity : new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
    }

    public static Quaternion Euler(float x, float y, float z)
    {
        return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    }

    public static Quaternion Euler(Vector3 e) { return Euler(e.x, e.y, e.z); }

    // Degrees, each 0..360, read from the matrix R = Ry Rx Rz.
    public Vector3 eulerAngles
    {
        get
        {
            Quaternion q = Normalize(this);
            float sx = Mathf.Clamp(2f * (q.w * q.x - q.y * q.z), -1f, 1f);
            double ay = Math.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));
            double az = Math.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z));
            if (Math.Abs(sx) > 0.99999f)
            {
                // Straight up or down: the roll folds into the yaw.
                az = 0.0;
                ay = Math.Atan2(2f * (q.w * q.y - q.x * q.z), 1f - 2f * (q.y * q.y + q.z * q.z));
            }
            return new Vector3(Wrap(Math.Asin(sx)), Wrap(ay), Wrap(az));
        }
    }

    private static float Wrap(double rad)
    {
        float r = Mathf.Repeat((float)(rad * Mathf.Rad2Deg), 360f);
        return r >= 360f ? 0f : r;
    }

    // Yaw and pitch put forward along forward, then a roll about it brings up as near to up as it can be.
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        if (forward.sqrMagnitude < 1e-12f) return identity;
        Vector3 f = forward.normalized;
        Quaternion q = Euler(-(float)Math.Asin(f.y) * Mathf.Rad2Deg, (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        Vector3 r = Vector3.Cross(up, f);
        if (r.sqrMagnitude < 1e-12f) return q;
        Vector3 have = q * Vector3.up;
        Vector3 want = Vector3.Cross(f, r.normalized);
        float roll = (float)Math.Atan2(Vector3.Dot(Vector3.Cross(have, want), f), Vector3.Dot(have, want)) * Mathf.Rad2Deg;
        return q * AngleAxis(roll, Vector3.forward);
    }

    public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

    public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
        return d > 0.999999f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float n = Dot(q, q);
        return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }

    private static Quaternion Normalize(Quaternion q)
    {
        float n = (float)Math.Sqrt(Dot(q, q));
        return n > 1e-9f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : identity;
    }

    // Along the shorter arc, t clamped to 0..1.
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        t = Mathf.Clamp01(t);
        float d = Dot(a, b);
        float sign = d < 0f ? -1f : 1f;
        double th = Math.Acos(Math.Min(Math.Abs(d), 1f));
        double s = Math.Sin(th);
        float wa = 1f - t;
        float wb = t * sign;
        if (s > 1e-3)
        {
            wa = (float)(Math.Sin((1f - t) * th) / s);
            wb = (float)(Math.Sin(t * th) / s) * sign;
        }
        return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }

    // Turns from toward to by at most maxDegrees.
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegrees)
    {
        float angle = Angle(from, to);
        return angle == 0f ? to : Slerp(from, to, Math.Min(1f, maxDegrees / angle));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b)
    {
        return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    // v + w t + u x t, with t = 2 u x v.
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public static bool operator ==(Quaternion a, Quaternion b) { return Dot(a, b) > 0.999999f; }
    public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }
    public override bool Equals(object o) { return o is Quaternion && this == (Quaternion)o; }
    public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
}

public static class Mathf
{
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Epsilon = float.Epsilon;

    public static float Abs(float f) { return Math.Abs(f); }
    public static float Min(float a, float b) { return Math.Min(a, b); }
    public static int Min(int a, int b) { return Math.Min(a, b); }
    public static float Max(float a, float b) { return Math.Max(a, b); }
    public static int Max(int a, int b) { return Math.Max(a, b); }
    /// <summary>
    /// An empty argument list throws IndexOutOfRangeException here, whereas Unity's Mathf.Min
    /// returns 0 for it.
    /// </summary>
    public static float Min(params float[] v) { float m = v[0]; foreach (float f in v) m = Math.Min(m, f); return m; }
    /// <summary>
    /// An empty argument list throws IndexOutOfRangeException here, whereas Unity's Mathf.Max
    /// returns 0 for it.
    /// </summary>
    public static float Max(params float[] v) { float m = v[0]; foreach (float f in v) m = Math.Max(m, f); return m; }
    public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
    public static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
    public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
    public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    public static float InverseLerp(float a, float b, float v) { return a != b ? Clamp01((v - a) / (b - a)) : 0f; }
    public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }

    public static float MoveTowards(float current, float target, float maxDelta)
    {
        return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    // MoveTowards the short way round the circle.
    public static float MoveTowardsAngle(float current, float target, float maxDelta)
    {
        float delta = DeltaAngle(current, target);
        return -maxDelta < delta && delta < maxDelta ? target : MoveTowards(current, current + delta, maxDelta);
    }

    // Shortest signed difference, -180..180 degrees.
    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        return d > 180f ? d - 360f : d;
    }

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }

    public static bool Approximately(float a, float b) { return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f); }
    public static float Sin(float f) { return (float)Math.Sin(f); }
    public static float Cos(float f) { return (float)Math.Cos(f); }
    public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
    public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
    public static float Exp(float f) { return (float)Math.Exp(f); }
    public static int RoundToInt(float f) { return (int)Math.Round(f); }
    public static int FloorToInt(float f) { return (int)Math.Floor(f); }
}

// An axis-aligned box.
public struct Bounds
{
    public Vector3 center { get; set; }
    public Vector3 extents { get; set; }

    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

    public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
    public Vector3 min { get { return center - extents; } }
    public Vector3 max { get { return center + extents; } }

    private void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
    public void Encapsulate(Vector3 p) { SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p)); }
    public void Encapsulate(Bounds b) { SetMinMax(Vector3.Min(min, b.min), Vector3.Max(max, b.max)); }

    public bool Contains(Vector3 p)
    {
        Vector3 lo = min, hi = max;
        return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
    }

    // Slab test; distance is where the ray enters (0 when it starts inside).
    public bool IntersectRay(Ray ray, out float distance)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float o = ray.origin.Axis(i), d = ray.direction.Axis(i), lo = min.Axis(i), hi = max.Axis(i);
            if (Math.Abs(d) < 1e-9f)
            {
                if (o < lo || o > hi) far = float.NegativeInfinity;
                continue;
            }
            near = Math.Max(near, Math.Min((lo - o) / d, (hi - o) / d));
            far = Math.Min(far, Math.Max((lo - o) / d, (hi - o) / d));
        }
        distance = Math.Max(near, 0f);
        return near <= far && far >= 0f;
    }
}

public struct Ray
{
    public Vector3 origin, direction;

    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    public Vector3 GetPoint(float distance) { return origin + direction * distance; }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static readonly Color white = new Color(1f, 1f, 1f);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

// Seeded, so runs repeat.
public static class Random
{
    /// <summary>
    /// Unity seeds its generator differently on each run unless Random.InitState is called; this
    /// stub starts from the same fixed seed every time.
    /// </summary>
    private static System.Random s_rng = new System.Random(12345);


    // Max is exclusive; an empty range gives min.
    public static int Range(int min, int max) { return max > min ? s_rng.Next(min, max) : min; }
    /// <summary>
    /// The result never reaches max here, because NextDouble stays below 1, while Unity's float
    /// Range treats max as inclusive.
    /// </summary>
    public static float Range(float min, float max) { return min + (max - min) * (float)s_rng.NextDouble(); }
}

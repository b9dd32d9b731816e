// Stand-in for the game's network objects: ZNetView, ZDO, ZDOID, ZDOMan (world save) and ZNetScene (prefabs).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object obj) { return obj is ZDOID && (ZDOID)obj == this; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

// A key-value store with a prefab name, a position and a rotation.
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    public string m_prefab = "";
    public Quaternion m_rotation = Quaternion.identity;
    private Vector3 m_position;
    // Values by key; the type letter (s, f, i, b) is kept for the save file.
    internal readonly SortedDictionary<string, object> m_values = new SortedDictionary<string, object>(System.StringComparer.Ordinal);

    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Vector3 GetPosition() { return m_position; }
    public void Set(string key, string value) { m_values[key] = value ?? ""; }
    public void Set(string key, float value) { m_values[key] = value; }
    public void Set(string key, int value) { m_values[key] = value; }
    public void Set(string key, bool value) { m_values[key] = value; }

    private T Get<T>(string key, T def)
    {
        object v;
        return m_values.TryGetValue(key, out v) && v is T ? (T)v : def;
    }

    public string GetString(string key, string def = "") { return Get(key, def); }
    public float GetFloat(string key, float def = 0f) { return Get(key, def); }
    public int GetInt(string key, int def = 0) { return Get(key, def); }
    public bool GetBool(string key, bool def = false) { return Get(key, def); }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID = 1L;
    private uint m_nextId = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
    internal readonly List<ZNetView> m_views = new List<ZNetView>();

    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextId++), m_prefab = prefab };
        zdo.SetPosition(position);
        m_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null)
        {
            m_zdos.Remove(zdo.m_uid);
        }
    }

    // Format, one ZDO a block: "zdo<TAB>user<TAB>id<TAB>prefab<TAB>px py pz<TAB>rx ry rz rw", then
    // one "s|f|i|b<TAB>key<TAB>value" line a value, then "end". Only persistent ZDOs are written.
    public void Save(string path)
    {
        foreach (ZNetView view in m_views)
        {
            if (view != null && view.GetZDO() != null)
            {
                view.GetZDO().SetPosition(view.transform.position);
                view.GetZDO().m_rotation = view.transform.rotation;
            }
        }
        using (StreamWriter w = new StreamWriter(path))
        {
            foreach (ZDO zdo in m_zdos.Values)
            {
                if (!zdo.Persistent)
                {
                    continue;
                }
                Vector3 p = zdo.GetPosition();
                Quaternion r = zdo.m_rotation;
                w.WriteLine(string.Join("\t", "zdo", zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture),
                    zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture), zdo.m_prefab, Num(p.x, p.y, p.z), Num(r.x, r.y, r.z, r.w)));
                foreach (KeyValuePair<string, object> kv in zdo.m_values)
                {
                    object v = kv.Value;
                    string type = v is string ? "s" : v is float ? "f" : v is int ? "i" : "b";
                    string text = v is float ? ((float)v).ToString("R", CultureInfo.InvariantCulture) : v.ToString();
                    w.WriteLine(type + "\t" + kv.Key + "\t" + text.Replace("\\", "\\\\").Replace("\n", "\\n"));
                }
                w.WriteLine("end");
            }
        }
    }

    private static string Num(params float[] values)
    {
        string[] parts = new string[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            parts[i] = values[i].ToString("R", CultureInfo.InvariantCulture);
        }
        return string.Join(" ", parts);
    }

    private static float[] Floats(string text)
    {
        string[] parts = text.Split(' ');
        float[] values = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            values[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
        }
        return values;
    }

    // Reads the ZDOs back and has each prefab instantiated where it was; its ZNetView adopts the ZDO.
    public void Load(string path)
    {
        List<ZDO> loaded = new List<ZDO>();
        ZDO zdo = null;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] f = line.Split('\t');
            if (f[0] == "zdo" && f.Length >= 6)
            {
                zdo = new ZDO { m_uid = new ZDOID(long.Parse(f[1], CultureInfo.InvariantCulture), uint.Parse(f[2], CultureInfo.InvariantCulture)), m_prefab = f[3] };
                float[] p = Floats(f[4]);
                float[] r = Floats(f[5]);
                zdo.SetPosition(new Vector3(p[0], p[1], p[2]));
                zdo.m_rotation = new Quaternion(r[0], r[1], r[2], r[3]);
                loaded.Add(zdo);
                m_nextId = System.Math.Max(m_nextId, zdo.m_uid.ID + 1u);
            }
            else if (zdo != null && f.Length >= 3)
            {
                string v = f[2].Replace("\\n", "\n").Replace("\\\\", "\\");
                if (f[0] == "s") zdo.Set(f[1], v);
                else if (f[0] == "f") zdo.Set(f[1], float.Parse(v, CultureInfo.InvariantCulture));
                else if (f[0] == "i") zdo.Set(f[1], int.Parse(v, CultureInfo.InvariantCulture));
                else if (f[0] == "b") zdo.Set(f[1], bool.Parse(v));
            }
        }
        foreach (ZDO item in loaded)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item.m_prefab) : null;
            if (prefab == null)
            {
                System.Console.Out.WriteLine("[Warning:ZDOMan] no prefab " + item.m_prefab + " for a saved object");
                continue;
            }
            m_zdos[item.m_uid] = item;
            ZNetView.s_adopt = item;
            Object.Instantiate(prefab, item.GetPosition(), item.m_rotation);
            ZNetView.s_adopt = null;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    // A loaded ZDO waiting for the view of the object made from it.
    internal static ZDO s_adopt;
    // False on objects the world save must skip, such as players.
    public bool m_persistent = true;
    private ZDO m_zdo;

    private void Awake()
    {
        Init();
    }

    // Runs on Awake, or earlier when another component asks for the ZDO first.
    private void Init()
    {
        if (m_zdo != null || ZDOMan.instance == null || !gameObject.activeInHierarchy)
        {
            return;
        }
        string prefab = gameObject.name.Replace("(Clone)", "").Trim();
        if (s_adopt != null && s_adopt.m_prefab == prefab)
        {
            m_zdo = s_adopt;
            s_adopt = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.m_rotation = transform.rotation;
            m_zdo.Persistent = m_persistent;
        }
        ZDOMan.instance.m_views.Add(this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
            ZDOMan.instance.m_views.Remove(this);
        }
    }

    public bool IsValid()
    {
        Init();
        return m_zdo != null;
    }

    /// <summary>
    /// Always true in this stub, while the game gives true only on the peer that owns the ZDO, so
    /// code meant for the owner runs on every instance here.
    /// </summary>
    public bool IsOwner() { return true; }

    public ZDO GetZDO()
    {
        Init();
        return m_zdo;
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    public void AddPrefab(GameObject prefab) { m_namedPrefabs[prefab.name] = prefab; }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return name != null && m_namedPrefabs.TryGetValue(name, out prefab) ? prefab : null;
    }
}

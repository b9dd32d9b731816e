// Stand-in for the game program: one world with the plug-in loaded, driven by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

public class HostSession
{
    public const float FrameTime = 1f / 30f;
    public readonly string GameDir;
    public readonly string WorldPath;
    public Camera Camera;
    public GameObject PluginObject;
    public bool Quit;
    private string m_label;

    public Player Player
    {
        get { return Player.m_localPlayer; }
    }

    // World, then the plug-in (its Awake runs), then the vanilla-prefabs event, the saved world,
    // the local player with the camera, and about a second of frames.
    public HostSession(string gameDir)
    {
        GameDir = Path.GetFullPath(gameDir);
        WorldPath = Path.Combine(GameDir, "world.zdo");
        Paths.ConfigPath = Path.Combine(GameDir, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        GameWorld.Create();

        // As BepInEx does: the BaseUnityPlugin type carrying [BepInPlugin], added to a GameObject.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Skyherd.dll"));
        Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent(type);

        PrefabManager.RaiseVanillaPrefabsAvailable();
        if (File.Exists(WorldPath))
        {
            ZDOMan.instance.Load(WorldPath);
        }

        Player.m_localPlayer = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Ground(0f, 0f), Quaternion.identity).GetComponent<Player>();
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        PlaceCamera(Player.transform.forward);
        Frames(1f);
    }

    public static Vector3 Ground(float x, float z)
    {
        float y;
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out y);
        return new Vector3(x, y, z);
    }

    public static string Pos(Vector3 p)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
    }

    // Frames at 30 a second; the screen line is printed whenever it changes.
    public void Frames(float seconds)
    {
        int count = Mathf.Max(1, Mathf.RoundToInt(seconds * 30f));
        for (int i = 0; i < count; i++)
        {
            EngineLoop.Frame(FrameTime);
            if (GUI.LastLabel != m_label)
            {
                m_label = GUI.LastLabel;
                System.Console.Out.WriteLine(m_label == null ? "[Screen]" : "[Screen] " + m_label);
            }
        }
    }

    // Destroys the plug-in (its OnDestroy stops the web page) and every object.
    public void Close()
    {
        foreach (GameObject go in GameObject.All)
        {
            if (go != null && go.transform.parent == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
        Player.m_localPlayer = null;
    }

    // One command, echoed as "> command", then one frame.
    public void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#"))
        {
            return;
        }
        System.Console.Out.WriteLine("> " + line);
        string[] a = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            Execute(a[0].ToLowerInvariant(), a);
        }
        catch (Exception e)
        {
            System.Console.Out.WriteLine("[Error  :Host] " + e.Message);
        }
        if (!Quit)
        {
            Frames(0f);
        }
        Input.Hold(KeyCode.LeftShift, false);
        Input.Hold(KeyCode.LeftAlt, false);
    }

    private static float F(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    private void Execute(string cmd, string[] a)
    {
        switch (cmd)
        {
            case "spawn":
                Spawn(a[1], F(a[2]), F(a[3]), a.Length > 4 && a[4] == "tame");
                break;
            case "build":
                Build(a[1], F(a[2]), F(a[3]));
                break;
            case "goto":
                Goto(F(a[1]), F(a[2]));
                break;
            case "run":
                Player.m_running = !Player.m_running;
                System.Console.Out.WriteLine(Player.m_running ? "Running." : "Walking.");
                break;
            case "look":
                Look(a[1]);
                break;
            case "press":
                Press(a);
                break;
            case "use":
                Use(a.Length > 1 && a[1] == "alt");
                break;
            case "hover":
                Hover();
                break;
            case "give":
                Give(a[1], int.Parse(a[2], CultureInfo.InvariantCulture));
                break;
            case "wait":
                Frames(F(a[1]));
                break;
            case "where":
                GameObject found = Nearest(a[1]);
                System.Console.Out.WriteLine(found == null ? a[1] + " not found" : a[1] + " at " + Pos(found.transform.position));
                break;
            case "save":
                ZDOMan.instance.Save(WorldPath);
                System.Console.Out.WriteLine("World saved.");
                break;
            case "quit":
                Quit = true;
                break;
            case "pieces":
                Pieces();
                break;
            default:
                System.Console.Out.WriteLine("Unknown command: " + cmd);
                break;
        }
    }

    private void Spawn(string name, float x, float z, bool tame)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null)
        {
            System.Console.Out.WriteLine("Unknown prefab " + name);
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(x, z), Quaternion.identity);
        Tameable tameable = go.GetComponent<Tameable>();
        if (tame && tameable != null)
        {
            tameable.Tame();
        }
        System.Console.Out.WriteLine("Spawned " + name + (tame ? " (tame)" : "") + " at " + Pos(go.transform.position));
    }

    private static PieceTable Hammer
    {
        get { return PieceManager.Instance.GetPieceTable("Hammer"); }
    }

    // Only what the hammer's table lists, placed on the ground.
    private void Build(string name, float x, float z)
    {
        GameObject prefab = Hammer.m_pieces.FirstOrDefault(p => p != null && p.name == name);
        if (prefab == null)
        {
            System.Console.Out.WriteLine(name + " is not in the Hammer table.");
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(x, z), Quaternion.identity);
        System.Console.Out.WriteLine("Built " + name + " at " + Pos(go.transform.position));
    }

    // Onto the ground there, facing the way the player moved; the camera goes along.
    private void Goto(float x, float z)
    {
        Vector3 to = Ground(x, z);
        Vector3 dir = to - Player.transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f)
        {
            Player.transform.rotation = Quaternion.LookRotation(dir.normalized);
        }
        Player.transform.position = to;
        PlaceCamera(Player.transform.forward);
        System.Console.Out.WriteLine("Player at " + Pos(to));
    }

    private void PlaceCamera(Vector3 forward)
    {
        Camera.transform.position = Player.transform.position + Vector3.up * 1.6f;
        Camera.transform.rotation = Quaternion.LookRotation(forward);
    }

    // The nearest live object named NAME or NAME(Clone); "Player" is the local player.
    public GameObject Nearest(string name)
    {
        if (name == "Player")
        {
            return Player.gameObject;
        }
        Vector3 from = Player.transform.position;
        return GameObject.All.Where(g => g != null && g.activeInHierarchy && (g.name == name || g.name == name + "(Clone)"))
            .OrderBy(g => Vector3.Distance(g.transform.position, from)).FirstOrDefault();
    }

    // Aims the camera, placed at the player's eyes, at the middle of the object's colliders.
    private void Look(string name)
    {
        GameObject target = Nearest(name);
        if (target == null)
        {
            System.Console.Out.WriteLine(name + " not found");
            return;
        }
        Vector3 aim = target.transform.position;
        Collider collider = target.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled);
        if (collider != null)
        {
            aim = collider.bounds.center;
        }
        PlaceCamera(Vector3.up);
        Camera.transform.rotation = Quaternion.LookRotation((aim - Camera.transform.position).normalized);
        System.Console.Out.WriteLine("Looking at " + target.name + " " + Pos(aim));
    }

    // KEY is a KeyCode name; shift and alt are held during the command's frame.
    private void Press(string[] a)
    {
        KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
        bool shift = a.Contains("shift");
        bool alt = a.Contains("alt");
        Input.Hold(KeyCode.LeftShift, shift);
        Input.Hold(KeyCode.LeftAlt, alt);
        Input.Press(key);
    }

    // The first collider the camera's centre ray hits, the player's own skipped.
    public Collider Aimed()
    {
        Ray ray = Camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        return Physics.RaycastAll(ray, 100f, ~0, QueryTriggerInteraction.Collide)
            .Where(h => h.collider != null && h.collider.GetComponentInParent<Player>() != Player)
            .OrderBy(h => h.distance).Select(h => h.collider).FirstOrDefault();
    }

    private void Use(bool alt)
    {
        Collider hit = Aimed();
        Interactable target = hit != null ? hit.GetComponentInParent<Interactable>() : null;
        if (target == null)
        {
            System.Console.Out.WriteLine("Nothing to use.");
            return;
        }
        target.Interact(Player, false, alt);
    }

    private void Hover()
    {
        Collider hit = Aimed();
        Hoverable target = hit != null ? hit.GetComponentInParent<Hoverable>() : null;
        if (target == null)
        {
            System.Console.Out.WriteLine("[Hover] nothing");
            return;
        }
        foreach (string text in target.GetHoverText().Split('\n'))
        {
            System.Console.Out.WriteLine("[Hover] " + target.GetHoverName() + ": " + text);
        }
    }

    private void Give(string item, int amount)
    {
        if (ObjectDB.instance.GetItemPrefab(item) == null)
        {
            System.Console.Out.WriteLine("Unknown item " + item);
            return;
        }
        Player.GetInventory().AddItem(item, amount);
        System.Console.Out.WriteLine("Gave " + amount + " " + item + ", now " + Player.GetInventory().CountItems(item) + ".");
    }

    // One line a piece: category, piece name, prefab name, cost.
    private void Pieces()
    {
        foreach (GameObject prefab in Hammer.m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            IEnumerable<string> cost = piece.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name + " x" + r.m_amount);
            System.Console.Out.WriteLine("[Piece] " + PieceManager.Instance.GetCategoryName(piece.m_category) + " | " + piece.m_name + " | " + prefab.name + " | " + string.Join(", ", cost));
        }
    }
}

// Stand-in for the game's creatures: Character, Humanoid, Player, Inventory and Tameable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    // Base health of the prefab; the live value sits in the ZDO when there is one.
    public float m_health = 50f;
    protected float m_maxAirAltitude;
    private float m_localHealth = -1f;
    private float m_localMaxHealth = -1f;
    private int m_localLevel = 1;

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return new List<Character>(s_characters);
    }

    private void Awake()
    {
        s_characters.Add(this);
        m_maxAirAltitude = transform.position.y;
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        UpdateMotion();
    }

    // Settles the character onto the highest support below it (the ground, or the top of a
    // solid collider that is not its own) at up to 20 m/s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion()
    {
        Vector3 pos = transform.position;
        float support;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(pos, out support))
        {
            return;
        }
        RaycastHit[] hits = Physics.RaycastAll(new Ray(pos + Vector3.up * 2f, Vector3.down), 200f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i].collider;
            if (c == null || c.GetComponentInParent<Character>() == this)
            {
                continue;
            }
            float top = c.bounds.max.y;
            if (top <= pos.y + 0.6f && top > support)
            {
                support = top;
            }
        }
        pos.y = Mathf.MoveTowards(pos.y, support, 20f * Time.fixedDeltaTime);
        transform.position = pos;
    }

    private ZDO Zdo
    {
        get
        {
            ZNetView view = GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }

    public bool IsPlayer() { return this is Player; }

    public bool IsDead() { return GetHealth() <= 0f; }

    public bool IsTamed()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null && tame.IsTamed();
    }

    public float GetMaxHealth()
    {
        float local = m_localMaxHealth < 0f ? m_health : m_localMaxHealth;
        return Zdo != null ? Zdo.GetFloat("max_health", local) : local;
    }

    public void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        if (Zdo != null) Zdo.Set("max_health", health);
    }

    public float GetHealth()
    {
        float local = m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
        return Zdo != null ? Zdo.GetFloat("health", local) : local;
    }

    // Zero or below is dead.
    public void SetHealth(float health)
    {
        m_localHealth = Mathf.Max(health, 0f);
        if (Zdo != null) Zdo.Set("health", m_localHealth);
    }

    public int GetLevel()
    {
        return Zdo != null ? Zdo.GetInt("level", m_localLevel) : m_localLevel;
    }

    public void SetLevel(int level)
    {
        m_localLevel = level;
        if (Zdo != null) Zdo.Set("level", level);
    }

    // The tame name when set, else the creature's name.
    public string GetHoverName()
    {
        Tameable tame = GetComponent<Tameable>();
        string text = tame != null ? tame.GetText() : "";
        return string.IsNullOrEmpty(text) ? m_name : text;
    }
}

public class Humanoid : Character
{
    private Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory ?? (m_inventory = new Inventory());
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Toggled by the host's "run" command.
    public bool m_running;
    private HashSet<string> m_knownPieces;

    private HashSet<string> Known
    {
        get { return m_knownPieces ?? (m_knownPieces = new HashSet<string>()); }
    }

    /// <summary>
    /// Only printed to standard output in this stub, while the game shows the message on its
    /// on-screen HUD for the local player.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notify = true)
    {
        System.Console.Out.WriteLine("[" + type + "] " + msg);
    }

    public bool IsRecipeKnown(string name) { return Known.Contains(name); }

    private void AddKnownPiece(Piece piece)
    {
        if (Known.Add(piece.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "New piece: " + piece.m_name);
        }
    }

    /// <summary>
    /// Empty in this stub, while the game rebuilds here the list of pieces the player can place.
    /// </summary>
    private void UpdateAvailablePiecesList() { }

    public void StopMovement()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
        }
    }

    public bool IsRunning() { return m_running; }
}

// Items by prefab name and count.
public class Inventory
{
    private readonly Dictionary<string, int> m_items = new Dictionary<string, int>();

    public int CountItems(string name)
    {
        int count;
        return m_items.TryGetValue(name, out count) ? count : 0;
    }

    /// <summary>
    /// Never refuses in this stub, while the game's inventory returns false when the item does not
    /// fit.
    /// </summary>
    public bool AddItem(string name, int amount)
    {
        m_items[name] = CountItems(name) + amount;
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        m_items[name] = Mathf.Max(0, CountItems(name) - amount);
    }
}

// Tame state and pet name, kept in the ZDO when there is one.
public class Tameable : MonoBehaviour
{
    private bool m_tamed;
    private string m_text = "";

    private ZDO Zdo
    {
        get
        {
            ZNetView view = GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }

    public void Tame()
    {
        m_tamed = true;
        if (Zdo != null) Zdo.Set("tamed", true);
    }

    public bool IsTamed() { return Zdo != null ? Zdo.GetBool("tamed", m_tamed) : m_tamed; }

    public string GetText() { return Zdo != null ? Zdo.GetString("TamedName", m_text) : m_text; }

    public void SetText(string text)
    {
        m_text = text ?? "";
        if (Zdo != null) Zdo.Set("TamedName", m_text);
    }
}

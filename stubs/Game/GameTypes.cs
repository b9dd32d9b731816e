// Stand-in for the game's pieces, items, ships, carts, databases, ground, chat and menus.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_waterPiece;
}

public class CraftingStation : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public bool m_staticPosition = true;
    public bool m_supports = true;
    public float m_health = 100f;
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Ship : MonoBehaviour
{
    // Ships whose own Awake ran; the plug-in's patch skips it on a ship without a ZNetView.
    public static int AwakeCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        AwakeCount++;
    }
}

public class Vagon : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = -5f;

    // Ground everywhere, rising gently to the east.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0.05f * p.x;
        return true;
    }
}

public class Chat
{
    public static Chat instance;

    /// <summary>
    /// Only printed in this stub, while the game shows the text as a floating bubble above the
    /// talker.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        System.Console.Out.WriteLine("[Chat] " + topic + ": " + text);
    }

    public bool IsChatDialogWindowVisible() { return false; }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Menu
{
    public static bool IsVisible() { return false; }
}

public class Console
{
    public static bool IsVisible() { return false; }
}

public class InventoryGui
{
    public static bool IsVisible() { return false; }
}

public class TextInput
{
    public static bool IsVisible() { return false; }
}

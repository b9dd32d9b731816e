// Stand-in for the game's world start: the scene, item and ground singletons, the hammer table and the vanilla prefabs.
using UnityEngine;

public static class GameWorld
{
    // Holds every prefab; it stays inactive so no prefab ever wakes.
    public static GameObject Prefabs;

    private static readonly string[] Items = { "Coal", "Wood", "RoundLog", "FineWood", "BronzeNails", "DeerHide", "SurtlingCore", "Iron", "ElderBark" };

    public static void Create()
    {
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        ZoneSystem.instance = new ZoneSystem();
        ZDOMan.instance = new ZDOMan();
        Chat.instance = new Chat();
        Prefabs = new GameObject("_GamePrefabs");
        Prefabs.SetActive(false);

        foreach (string name in Items)
        {
            GameObject item = Make(name, new Vector3(0.3f, 0.3f, 0.3f));
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
            ObjectDB.instance.m_items.Add(item);
        }

        GameObject chest = MakePiece("piece_chest_wood", "Chest", new Vector3(1.6f, 0.9f, 0.9f));
        chest.AddComponent<Container>();
        chest.GetComponent<Piece>().m_category = Piece.PieceCategory.Furniture;
        chest.GetComponent<Piece>().m_resources = new Piece.Requirement[] { Cost("Wood", 10) };

        foreach (string name in new[] { "piece_cart", "Cart" })
        {
            GameObject cart = MakePiece(name, "Cart", new Vector3(2f, 1.2f, 3f));
            cart.AddComponent<Vagon>();
            cart.AddComponent<Container>();
            cart.AddComponent<Rigidbody>();
        }

        GameObject ship = MakePiece("VikingShip", "Longship", new Vector3(4.5f, 2f, 18f));
        ship.AddComponent<Rigidbody>();
        ship.AddComponent<Ship>();

        MakeAnimal("Boar", 20f, new Vector3(0.6f, 0.7f, 1.1f));
        MakeAnimal("Wolf", 80f, new Vector3(0.6f, 0.9f, 1.4f));
        MakeAnimal("Lox", 1000f, new Vector3(2.2f, 2.8f, 4f));

        GameObject player = Make("Player", new Vector3(0.6f, 1.8f, 0.6f));
        player.AddComponent<ZNetView>().m_persistent = false;
        player.AddComponent<Player>().m_name = "Player";
        player.AddComponent<Rigidbody>();

        // In the game the build table is reached through the Hammer item's shared data; here it is
        // a bare prefab found by name through ZNetScene.
        GameObject hammer = new GameObject("_HammerPieceTable");
        hammer.transform.SetParent(Prefabs.transform, false);
        hammer.AddComponent<PieceTable>().m_pieces.Add(chest);
        ZNetScene.instance.AddPrefab(hammer);
    }

    // A prefab under the container, registered by name, with a box look and a box collider of
    // the given size standing on its pivot.
    private static GameObject Make(string name, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static GameObject MakePiece(string name, string display, Vector3 size)
    {
        GameObject go = Make(name, size);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = display;
        go.AddComponent<WearNTear>();
        return go;
    }

    private static void MakeAnimal(string name, float health, Vector3 size)
    {
        GameObject go = Make(name, size);
        go.AddComponent<ZNetView>();
        Character c = go.AddComponent<Character>();
        c.m_name = name;
        c.m_health = health;
        go.AddComponent<Tameable>();
        go.AddComponent<Rigidbody>();
    }

    private static Piece.Requirement Cost(string item, int amount)
    {
        return new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };
    }

    // A box from (-x/2, 0, -z/2) to (x/2, y, z/2).
    private static Mesh BoxMesh(string name, Vector3 s)
    {
        float x = s.x * 0.5f, z = s.z * 0.5f, y = s.y;
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.vertices = new Vector3[]
        {
            new Vector3(-x, 0f, -z), new Vector3(x, 0f, -z), new Vector3(x, 0f, z), new Vector3(-x, 0f, z),
            new Vector3(-x, y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(-x, y, z)
        };
        mesh.triangles = new int[]
        {
            0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1,
            1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0
        };
        mesh.RecalculateBounds();
        return mesh;
    }
}

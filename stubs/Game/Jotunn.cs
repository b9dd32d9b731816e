// Stand-in for the Jotunn library: cloned prefabs, the vanilla-prefabs event, piece categories and tables.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public bool Enabled = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public PieceConfig Config;

        /// <summary>
        /// The fixReference argument is ignored in this stub; in Jotunn, true marks the piece so
        /// the mock references in its prefab are swapped for the vanilla assets they name.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Config = config;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static readonly PrefabManager Instance = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        // The host raises the event once the game's prefabs exist.
        public static void RaiseVanillaPrefabsAvailable()
        {
            if (OnVanillaPrefabsAvailable != null)
            {
                OnVanillaPrefabsAvailable();
            }
        }

        // The clone sits under one inactive container, so it never wakes as a prefab, and is
        // registered here and with ZNetScene so saved copies can be respawned.
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (source == null)
            {
                return null;
            }
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnClonedPrefabs");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, m_container.transform);
            clone.name = name;
            m_prefabs[name] = clone;
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.AddPrefab(clone);
            }
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            GameObject prefab;
            if (m_prefabs.TryGetValue(name, out prefab) && prefab != null)
            {
                return prefab;
            }
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }
    }

    public class PieceManager
    {
        public static readonly PieceManager Instance = new PieceManager();

        private readonly List<string> m_categories = new List<string>();
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        // A new category gets the next value past the vanilla ones; the same name gives the same value.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.Contains(name))
            {
                m_categories.Add(name);
            }
            return Piece.PieceCategory.Max + m_categories.IndexOf(name);
        }

        public string GetCategoryName(Piece.PieceCategory category)
        {
            int index = category - Piece.PieceCategory.Max;
            return index >= 0 && index < m_categories.Count ? m_categories[index] : category.ToString();
        }

        public void AddPiece(CustomPiece piece)
        {
            if (piece != null && !Pieces.Contains(piece))
            {
                Pieces.Add(piece);
            }
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string table, string category)
        {
            PieceTable pieceTable = GetPieceTable(table);
            if (prefab == null || pieceTable == null)
            {
                return;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(category))
            {
                piece.m_category = AddPieceCategory(category);
            }
            if (!pieceTable.m_pieces.Contains(prefab))
            {
                pieceTable.m_pieces.Add(prefab);
            }
        }

        // "Hammer" names the table prefab "_HammerPieceTable".
        public PieceTable GetPieceTable(string name)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(name) ?? ZNetScene.instance.GetPrefab("_" + name + "PieceTable");
            return prefab != null ? prefab.GetComponent<PieceTable>() : null;
        }
    }
}

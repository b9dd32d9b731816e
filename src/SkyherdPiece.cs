/*
 * Turns vanilla prefabs into two buildable herd pieces, a wagon and a drakkar, then puts them in
 * the Hammer's ELVOTIA tab with build costs and unlocks them for the local player. Update drives
 * everything on a one-second timer and runs three steps in a fixed order: clone and configure
 * prefabs, add them to the hammer once every spec is cloned, then unlock them once the table is
 * ready. OnVanillaPrefabsAvailable zeroes the timer and tries cloning early. The Registered,
 * InTable and Unlocked flags on the shared static Specs array let repeated ticks skip finished
 * work and retry only what failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Skyherd
{
    public static class SkyherdPiece
    {
        /// <summary>
        /// One buildable piece: static definition data plus three progress flags that are changed
        /// at runtime and never reset.
        /// </summary>
        private sealed class PieceSpec
        {
            public string PrefabName;
            /// <summary>
            /// Names are tried in order and the first prefab found is cloned, so later entries are
            /// only fallbacks.
            /// </summary>
            public string[] Sources;
            public string Display;
            public string Description;
            public HerdKind Kind;
            /// <summary>
            /// When set, Vagon and Container components are removed from the clone before it is
            /// activated.
            /// </summary>
            public bool StripCart;
            public Cost[] Requirements;
            public bool Registered;
            public bool InTable;
            public bool Unlocked;
        }

        /// <summary>
        /// An item prefab name and amount, turned into a Piece.Requirement through ObjectDB only
        /// when the hammer entry is built.
        /// </summary>
        private struct Cost
        {
            public string Item;
            public int Amount;

            public Cost(string item, int amount)
            {
                Item = item;
                Amount = amount;
            }
        }

        private static readonly PieceSpec[] Specs = new PieceSpec[]
        {
            new PieceSpec
            {
                PrefabName = "ELVOTIA_HerdWagon",
                Sources = new string[] { "piece_cart", "Cart", "piece_chest_wood" },
                Display = "Herd Wagon",
                Description = "A mule-drawn pen with four cages and a helicopter. It lifts tamed animals aboard and burns coal or wood while flying.",
                Kind = HerdKind.Wagon,
                StripCart = true,
                Requirements = new Cost[]
                {
                    new Cost("FineWood", 20),
                    new Cost("BronzeNails", 10),
                    new Cost("DeerHide", 6),
                    new Cost("SurtlingCore", 1)
                }
            },
            new PieceSpec
            {
                PrefabName = "ELVOTIA_HerdDrakkar",
                Sources = new string[] { "VikingShip" },
                Display = "Herd Drakkar",
                Description = "A longship pen with twenty-four cages and its own helicopter. Sail it, or take cages from a wagon.",
                Kind = HerdKind.Drakkar,
                Requirements = new Cost[]
                {
                    new Cost("FineWood", 40),
                    new Cost("Iron", 20),
                    new Cost("ElderBark", 20),
                    new Cost("DeerHide", 10)
                }
            }
        };

        /// <summary>
        /// Set only after every spec is in the hammer table without an exception; until then
        /// unlocking is skipped and table setup is retried.
        /// </summary>
        private static bool s_tableReady;
        /// <summary>
        /// Becomes true at the end of the first registration pass, so "still waiting" warnings
        /// appear only on that first pass.
        /// </summary>
        private static bool s_warned;
        /// <summary>
        /// Counts down in seconds; at or below zero the three steps run and it is reset to one
        /// second.
        /// </summary>
        private static float s_timer;
        /// <summary>
        /// Reflection lookups are cached after the first search; they stay null if the method is
        /// not found, and the search is repeated on later ticks.
        /// </summary>
        private static MethodInfo s_addKnownPiece;
        private static MethodInfo s_updatePieces;
        /// <summary>
        /// Item prefab name to ItemDrop, filled by ResolveItem.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_items = new Dictionary<string, ItemDrop>();

        public static void Initialize()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        public static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        }

        public static void Update()
        {
            // The config entry may not be bound yet, so a null entry is treated as disabled.
            if (SkyherdPlugin.Enabled == null || !SkyherdPlugin.Enabled.Value)
            {
                return;
            }

            // The timer starts at zero, so the first enabled frame runs all steps; after that it
            // is, for example, 1.0 minus about 0.016 per frame at 60 fps, reaching zero after
            // about 60 frames.
            s_timer -= Time.deltaTime;
            if (s_timer > 0f)
            {
                return;
            }

            s_timer = 1f;
            TryRegisterPrefabs();
            TryAddToHammer();
            UnlockForLocalPlayer();
        }

        private static void OnVanillaPrefabsAvailable()
        {
            // Zeroing the timer makes the next Update run the hammer and unlock steps at once
            // instead of up to a second later.
            s_timer = 0f;
            TryRegisterPrefabs();
        }

        private static void TryRegisterPrefabs()
        {
            for (int i = 0; i < Specs.Length; i++)
            {
                PieceSpec spec = Specs[i];
                if (spec.Registered)
                {
                    continue;
                }

                GameObject source = FindSource(spec);
                if (source == null)
                {
                    if (!s_warned)
                    {
                        SkyherdPlugin.Log.LogWarning("Skyherd: still waiting for " + spec.Display + " source prefab.");
                    }
                    continue;
                }

                // The source is deactivated so the clone is produced inactive and none of its
                // components wake up before they are configured below; the source's own state is
                // restored right after.
                bool wasActive = source.activeSelf;
                if (wasActive)
                {
                    source.SetActive(false);
                }

                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(spec.PrefabName, source);
                if (wasActive)
                {
                    source.SetActive(true);
                }

                if (clone == null)
                {
                    SkyherdPlugin.Log.LogError("Skyherd: failed to clone " + source.name + " for " + spec.Display + ".");
                    continue;
                }

                if (spec.StripCart)
                {
                    StripCartParts(clone);
                }

                Piece piece = clone.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = spec.Display;
                    piece.m_description = spec.Description;
                    piece.m_canBeRemoved = true;
                    piece.m_craftingStation = null;
                    piece.m_groundOnly = false;
                    piece.m_groundPiece = false;
                    piece.m_clipGround = false;
                    piece.m_noInWater = false;
                    // Only the wagon is a land piece; every other kind is flagged as a water
                    // piece.
                    piece.m_waterPiece = spec.Kind != HerdKind.Wagon;
                }

                WearNTear wear = clone.GetComponent<WearNTear>();
                // Wagon only: structural wear and support checks are turned off and the component
                // itself is disabled, so the 2500 health is set but not driven by WearNTear
                // updates.
                if (wear != null && spec.Kind == HerdKind.Wagon)
                {
                    wear.m_noSupportWear = true;
                    wear.m_noRoofWear = true;
                    wear.m_staticPosition = false;
                    wear.m_supports = false;
                    wear.m_health = 2500f;
                    wear.enabled = false;
                }

                HerdTransport transport = clone.AddComponent<HerdTransport>();
                transport.Kind = spec.Kind;
                // Cage count is fixed here, once per clone, so config or model-file changes after
                // registration do not affect it.
                transport.CageCount = CageCount(spec.Kind);
                if (spec.Kind == HerdKind.Wagon)
                {
                    HerdConsole console = clone.AddComponent<HerdConsole>();
                    console.Transport = transport;
                }

                // Components added to an inactive object do not wake until activation, so Kind,
                // CageCount and Transport are already set when they first run.
                spec.Registered = true;
                clone.SetActive(true);
                SkyherdPlugin.Log.LogInfo("Skyherd: cloned " + spec.Display + " from " + source.name + " with " + transport.CageCount + " cages.");
            }

            s_warned = true;
        }

        private static void TryAddToHammer()
        {
            if (s_tableReady || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                return;
            }

            // The hammer step waits until every spec is cloned; returning here retries on the next
            // tick.
            for (int i = 0; i < Specs.Length; i++)
            {
                if (!Specs[i].Registered)
                {
                    return;
                }
            }

            try
            {
                Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory("ELVOTIA");
                for (int i = 0; i < Specs.Length; i++)
                {
                    PieceSpec spec = Specs[i];
                    GameObject prefab = PrefabManager.Instance.GetPrefab(spec.PrefabName);
                    if (prefab == null)
                    {
                        // Leaving here keeps s_tableReady false so the whole step repeats next
                        // tick; InTable stops an earlier spec being added twice.
                        return;
                    }

                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.m_name = spec.Display;
                        piece.m_description = spec.Description;
                        piece.m_category = category;
                        piece.m_craftingStation = null;
                        // Costs are rebuilt on every attempt, because ObjectDB items may be
                        // missing on earlier ones.
                        piece.m_resources = BuildRequirements(spec);
                    }

                    if (!spec.InTable)
                    {
                        PieceConfig pieceConfig = new PieceConfig();
                        pieceConfig.Name = spec.Display;
                        pieceConfig.Description = spec.Description;
                        pieceConfig.PieceTable = "Hammer";
                        pieceConfig.Category = "ELVOTIA";
                        pieceConfig.Enabled = true;

                        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, pieceConfig));
                        PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "ELVOTIA");
                        spec.InTable = true;
                    }
                }

                // A failed refresh only logs a warning, so the table is still marked ready
                // afterwards.
                RefreshCategories();
                s_tableReady = true;
                SkyherdPlugin.Log.LogInfo("Skyherd: Herd Wagon and Herd Drakkar are in the ELVOTIA hammer tab.");
            }
            catch (Exception e)
            {
                // Any exception leaves s_tableReady false, so registration is tried again a second
                // later.
                SkyherdPlugin.Log.LogError("Skyherd: hammer registration failed: " + e);
            }
        }

        private static void UnlockForLocalPlayer()
        {
            if (!s_tableReady || Player.m_localPlayer == null)
            {
                return;
            }

            for (int i = 0; i < Specs.Length; i++)
            {
                PieceSpec spec = Specs[i];
                // The recipe is checked by the display name, which matches the m_name set on the
                // Piece.
                if (spec.Unlocked || Player.m_localPlayer.IsRecipeKnown(spec.Display))
                {
                    spec.Unlocked = true;
                    continue;
                }

                GameObject prefab = PrefabManager.Instance.GetPrefab(spec.PrefabName);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }

                // If a method is not found its call is skipped, and the spec is still marked
                // unlocked when nothing throws.
                if (s_addKnownPiece == null)
                {
                    s_addKnownPiece = typeof(Player).GetMethod("AddKnownPiece", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                if (s_updatePieces == null)
                {
                    s_updatePieces = typeof(Player).GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                try
                {
                    if (s_addKnownPiece != null)
                    {
                        // The piece is added to the player's known pieces, then the
                        // available-piece list is rebuilt so it shows up in the hammer.
                        s_addKnownPiece.Invoke(Player.m_localPlayer, new object[] { piece });
                    }
                    if (s_updatePieces != null)
                    {
                        s_updatePieces.Invoke(Player.m_localPlayer, null);
                    }
                    spec.Unlocked = true;
                }
                catch (Exception e)
                {
                    // A thrown call leaves Unlocked false, so the unlock is retried on the next
                    // tick.
                    SkyherdPlugin.Log.LogWarning("Skyherd: could not unlock " + spec.Display + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Knarr cages are clamped to 2..24. Drakkar gets a fixed 8 when either listed model file
        /// sits in the plugin folder, otherwise DrakkarCages clamped to 4..36. All other kinds,
        /// including Wagon, get 4 for simple_wagon.glb, else 3 for wagon_2.glb, else WagonCages
        /// clamped to 1..8, so a setting of 12 gives 8 and 0 gives 1.
        /// </summary>
        private static int CageCount(HerdKind kind)
        {
            switch (kind)
            {
                case HerdKind.Knarr:
                    return Mathf.Clamp(SkyherdPlugin.KnarrCages.Value, 2, 24);
                case HerdKind.Drakkar:
                    if (File.Exists(Path.Combine(SkyherdPlugin.PluginDir, "falt_ship.glb")) || File.Exists(Path.Combine(SkyherdPlugin.PluginDir, "ship_nocage.glb")))
                    {
                        return 8;
                    }
                    return Mathf.Clamp(SkyherdPlugin.DrakkarCages.Value, 4, 36);
                default:
                    if (File.Exists(Path.Combine(SkyherdPlugin.PluginDir, "simple_wagon.glb")))
                    {
                        return 4;
                    }
                    if (File.Exists(Path.Combine(SkyherdPlugin.PluginDir, "wagon_2.glb")))
                    {
                        return 3;
                    }
                    return Mathf.Clamp(SkyherdPlugin.WagonCages.Value, 1, 8);
            }
        }

        /// <summary>
        /// Each name is looked up through Jotunn first and then, if a scene exists, through
        /// ZNetScene; the result is null when no name resolves.
        /// </summary>
        private static GameObject FindSource(PieceSpec spec)
        {
            for (int i = 0; i < spec.Sources.Length; i++)
            {
                string source = spec.Sources[i];
                GameObject prefab = PrefabManager.Instance.GetPrefab(source);
                if (prefab == null && ZNetScene.instance != null)
                {
                    prefab = ZNetScene.instance.GetPrefab(source);
                }

                if (prefab != null)
                {
                    return prefab;
                }
            }

            return null;
        }

        private static void StripCartParts(GameObject clone)
        {
            // Inactive children are included because the clone is still inactive at this point.
            MonoBehaviour[] parts = clone.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                MonoBehaviour part = parts[i];
                if (part == null)
                {
                    continue;
                }

                // Components are matched by type name alone, so any MonoBehaviour class named
                // Vagon or Container is removed, whatever its namespace.
                string name = part.GetType().Name;
                if (name == "Vagon" || name == "Container")
                {
                    // Immediate destruction removes the components before the clone is activated,
                    // where a deferred destroy would let them run first.
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }
        }

        /// <summary>
        /// Unresolved items are logged and skipped, so the returned array can be shorter than the
        /// spec's list, or empty. Resources are marked as recovered when the piece is removed.
        /// </summary>
        private static Piece.Requirement[] BuildRequirements(PieceSpec spec)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            for (int i = 0; i < spec.Requirements.Length; i++)
            {
                Cost cost = spec.Requirements[i];
                ItemDrop item = ResolveItem(cost.Item);
                if (item == null)
                {
                    SkyherdPlugin.Log.LogWarning("Skyherd: missing build item " + cost.Item + " for " + spec.Display + ".");
                    continue;
                }

                list.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = cost.Amount,
                    m_recover = true
                });
            }

            return list.ToArray();
        }

        private static ItemDrop ResolveItem(string prefabName)
        {
            ItemDrop cached;
            // A cached entry whose Unity object was destroyed compares equal to null, so it is
            // looked up again instead of being returned.
            if (s_items.TryGetValue(prefabName, out cached) && cached != null && cached.m_itemData != null)
            {
                return cached;
            }

            if (ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Only items with item data and shared data are cached and returned, so a
                // half-loaded ObjectDB entry gives null and the cost is skipped.
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
                {
                    s_items[prefabName] = item;
                    return item;
                }
            }

            return null;
        }

        private static void RefreshCategories()
        {
            try
            {
                // The refresh method is found by name among non-public instance methods; if it is
                // absent nothing happens.
                MethodInfo method = typeof(PieceManager).GetMethod("RefreshCategories", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(PieceManager.Instance, null);
                }
            }
            catch (Exception e)
            {
                SkyherdPlugin.Log.LogWarning("Skyherd: could not refresh hammer categories: " + e.Message);
            }
        }
    }
}

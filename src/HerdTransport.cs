/*
 * Runs a placed herd pen, either a wagon or one of two ship kinds, and keeps a static list of
 * every live pen so that pens can find and check each other. Awake builds the parts, reads the
 * layout settings, places everything, readies the helicopter and then loads the caged records and
 * fuel from the pen's ZDO, in that order. Each Update re-reads the settings, re-shows any cage
 * whose copy is missing, moves a following wagon and hands the next marked animal to the docked
 * helicopter. The helicopter calls back through BeginCarry, CarryCagePoint, StowCarry,
 * ClaimWagonLift and CancelWagonLift. Those calls move an animal from the world or a wagon's cage
 * into a cage here as a HerdRecord, with a shown copy of its prefab in the cage.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Skyherd
{
    // The kinds of pen: the mule-drawn wagon and the two herd ships.
    public enum HerdKind { Wagon, Knarr, Drakkar }

    // Where the helicopter is in its flight; a new chopper is docked.
    public enum HeliState { Docked, LiftOff, FlyOut, Hoist, Carry, Lower, Return, Land }

    // The answer to a lift attempt: not yet, taken, or impossible.
    public enum CarryResult { Pending, Done, Failed }

    // A placed herd pen (wagon or ship). It builds its cages, helicopter and puller or deck,
    // keeps the caged animals and the fuel in its ZDO, sends the helicopter after marked
    // animals and settles what the helicopter brings back.
    public class HerdTransport : MonoBehaviour
    {
        /// <summary>
        /// Awake uses Kind to choose the default cage count and which models to load.
        /// </summary>
        public HerdKind Kind;
        /// <summary>
        /// When this is zero or less, Awake sets 4 cages for a wagon and 24 for a ship, and sizes
        /// every per-slot array from it.
        /// </summary>
        public int CageCount;

        /// <summary>
        /// The base of the per-slot ZDO keys; Save and LoadSlots append the slot index, so slot 3
        /// is stored under "skyherd_slot3".
        /// </summary>
        const string SlotKey = "skyherd_slot";
        const string FuelKey = "skyherd_fuel";
        /// <summary>
        /// Every pen, added in Awake and removed in OnDestroy; all cross-pen lookups (nearest pen,
        /// queued, carried, locked by a ship) scan this list.
        /// </summary>
        static readonly List<HerdTransport> s_pens = new List<HerdTransport>();

        ZNetView m_view;
        /// <summary>
        /// The ZDO the slots were last read from, or null; Update compares it with the current one
        /// to notice a ZDO that arrives after Awake.
        /// </summary>
        ZDO m_loadedZdo;
        /// <summary>
        /// One record per cage, indexed by slot; a record whose Occupied is false is an empty cage.
        /// </summary>
        HerdRecord[] m_slots;
        float m_fuel;
        /// <summary>
        /// Animals marked for lifting, in launch order; Dispatch takes them from the front.
        /// </summary>
        List<Character> m_line;
        Character m_launched;          // the animal the helicopter is out for
        bool m_liftPending;            // a lift into this pen is under way
        /// <summary>
        /// Seconds left before Dispatch repeats the low-fuel warning; Marked sets it to 10 after it
        /// has shown the warning itself.
        /// </summary>
        float m_nag;
        /// <summary>
        /// Countdown for a ship's automatic wagon fetch; each launch sets it back to 3 seconds.
        /// </summary>
        float m_autoTimer;

        // Layout
        Renderer[] m_lookRenderers;    // the source prefab's own look
        /// <summary>
        /// Bounds of the source prefab's meshes in pen space, valid only when m_hasLook is true.
        /// </summary>
        Bounds m_look;
        bool m_hasLook;
        Bounds m_solid;                // the source prefab's solid box colliders
        bool m_hasSolid;
        GameObject m_model;            // wagon or hull model, when one lies beside the DLL
        Bounds m_modelRaw;
        Bounds m_body;
        float m_floorY;
        Transform[] m_cages;
        GameObject[] m_shown;
        Bounds m_cageRaw;
        /// <summary>
        /// Cage size after CageScale; ApplyLayout sets it, and PinShown, CarryCagePoint and the pad
        /// height all read it.
        /// </summary>
        Vector3 m_cageSize = Vector3.one;
        Transform m_deck;
        Transform m_pad;
        HerdHeli m_heli;
        Bounds m_heliRaw;
        Transform m_hitch;
        Transform m_harness;
        /// <summary>
        /// Starts at 0, which matches neither +1 nor -1, so the first ApplyPuller always adds a
        /// HitchPivot.
        /// </summary>
        float m_hitchSign;
        GameObject m_mule;
        GameObject m_lox;
        Bounds m_pullerRaw;
        /// <summary>
        /// The 24 layout values in force; ReadLayout fills 23 float settings and UseLox as 1 or 0
        /// at index 23.
        /// </summary>
        float[] m_applied;
        /// <summary>
        /// Scratch buffer that Update fills every frame and compares with m_applied.
        /// </summary>
        float[] m_probe;

        // Carrying
        Character m_carried;
        /// <summary>
        /// The HerdCarry component on m_carried; the Carry offset properties read it.
        /// </summary>
        HerdCarry m_carry;
        HerdRecord m_carryRecord;
        /// <summary>
        /// The cage reserved for the load in BeginCarry, or -1; CarrySlot falls back to the first
        /// free cage when this one has filled.
        /// </summary>
        int m_carrySlot = -1;
        HerdTransport m_fetchWagon;    // the wagon a ship's lift is taking from
        /// <summary>
        /// The wagon slot being fetched, or -1; while set, that wagon's LockedByShip reports the
        /// slot as taken.
        /// </summary>
        int m_fetchSlot = -1;

        // Following
        Player m_lead;
        /// <summary>
        /// Ground speed in metres per second from the last Follow step; it is 0 whenever the wagon
        /// did not move that frame.
        /// </summary>
        float m_travel;
        float m_leadYaw;

        // ---- Lookups ---------------------------------------------------------------

        public static HerdTransport FindNearest(Vector3 pos, float range)
        {
            // Filter 0 accepts pens of every kind.
            return Nearest(pos, range, 0);
        }

        public static HerdTransport FindNearestWagon(Vector3 pos, float range)
        {
            // Filter 1 accepts wagons only.
            return Nearest(pos, range, 1);
        }

        public static HerdTransport FindNearestShip(Vector3 pos, float range)
        {
            // Filter 2 accepts every kind except Wagon, which means both ship kinds.
            return Nearest(pos, range, 2);
        }

        // The nearest live pen within range: filter 0 any kind, 1 wagons, 2 ships.
        static HerdTransport Nearest(Vector3 pos, float range, int filter)
        {
            // The search starts with range as the best distance, so a pen exactly at range still
            // counts. Because the test is <=, a later pen at an equal distance replaces an earlier
            // one.
            HerdTransport best = null;
            float bestDistance = range;
            for (int i = 0; i < s_pens.Count; i++)
            {
                HerdTransport pen = s_pens[i];
                // Pens that are destroyed or inactive in the hierarchy are skipped.
                if (pen == null || !pen.gameObject.activeInHierarchy) continue;
                bool wagon = pen.Kind == HerdKind.Wagon;
                if ((filter == 1 && !wagon) || (filter == 2 && wagon)) continue;
                float d = Vector3.Distance(pos, pen.transform.position);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = pen;
                }
            }
            return best;
        }

        // A live, tamed, non-player character that no pen carries or cages.
        public static bool IsTransportable(Character c)
        {
            // Players, the dead and untamed characters are refused first. The later checks exclude
            // anything a pen already holds.
            if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed()) return false;
            // A HerdCarry component means the animal is already hanging under a helicopter.
            // Characters with a HerdMark are refused as well.
            if (c.GetComponent<HerdMark>() != null || c.GetComponent<HerdCarry>() != null) return false;
            for (int i = 0; i < s_pens.Count; i++)
            {
                // A pen's carried animal is also refused by reference, in case its HerdCarry is
                // gone.
                if (s_pens[i] != null && s_pens[i].m_carried == c) return false;
            }
            return true;
        }

        // True when any pen has the animal in line or has its helicopter out for it.
        static bool Queued(Character c)
        {
            for (int i = 0; i < s_pens.Count; i++)
            {
                HerdTransport pen = s_pens[i];
                if (pen == null || pen.m_line == null) continue;
                // An animal the helicopter is already out for counts as queued, even though it has
                // left the line.
                if (pen.m_line.Contains(c) || pen.m_launched == c) return true;
            }
            return false;
        }

        // ---- Life cycle ------------------------------------------------------------

        void Awake()
        {
            // Registering first lets the lookups and other pens find this one at once.
            s_pens.Add(this);
            // The default must be set before the arrays below are sized from CageCount.
            if (CageCount <= 0) CageCount = Kind == HerdKind.Wagon ? 4 : 24;
            m_line = new List<Character>();
            m_slots = new HerdRecord[CageCount];
            m_cages = new Transform[CageCount];
            m_shown = new GameObject[CageCount];
            m_applied = new float[24];
            m_probe = new float[24];
            m_view = GetComponent<ZNetView>();
            // Build creates the cages, pad and helicopter. ApplyLayout places them, and
            // m_heli.Initialize runs after that, once ParkPosition and ParkScale have been set.
            Build();
            // The values read here become the baseline that Update compares against each frame.
            ReadLayout(m_applied);
            ApplyLayout();
            m_heli.Initialize();
            // Slots are loaded last because ShowSlot and PinShown need cages that ApplyLayout has
            // already placed and sized.
            LoadSlots();
        }

        void OnDestroy()
        {
            // Removing the pen from the list keeps other pens' scans from reaching it.
            s_pens.Remove(this);
            // A flying helicopter and its load are not under the pen: they go with it.
            if (m_heli != null && m_heli.transform.parent == null) Destroy(m_heli.gameObject);
            // The carried animal is a live object hanging under the helicopter; it goes with the
            // pen rather than being left loose.
            if (m_carried != null) Destroy(m_carried.gameObject);
        }

        void Update()
        {
            // A guard for a pen whose slot array has not been created.
            if (m_slots == null) return;
            float dt = Time.deltaTime;
            // A world load may hand the view its ZDO after Awake: read the slots again then.
            if (Zdo() != m_loadedZdo) LoadSlots();
            // A setting changed at run time shows on the standing pen.
            ReadLayout(m_probe);
            // Any single difference copies the whole probe into m_applied and applies the layout
            // once, then stops comparing.
            for (int i = 0; i < m_probe.Length; i++)
            {
                if (m_probe[i] != m_applied[i])
                {
                    System.Array.Copy(m_probe, m_applied, m_probe.Length);
                    ApplyLayout();
                    break;
                }
            }
            // A caged animal whose shown copy went missing is shown again.
            for (int i = 0; i < CageCount; i++)
            {
                // This re-show also catches cages whose prefab was not yet available when
                // LoadSlots ran, because ShowSlot leaves the copy null then.
                if (m_slots[i].Occupied && m_shown[i] == null) ShowSlot(i);
            }
            // Follow runs before Dispatch, so a following wagon moves before any launch is
            // decided.
            Follow(dt);
            Dispatch(dt);
        }

        // Drops dead or taken animals from the line and launches the docked helicopter at the next.
        void Dispatch(float dt)
        {
            // The loop walks backwards so RemoveAt does not skip the element that follows a
            // removed one.
            for (int i = m_line.Count - 1; i >= 0; i--)
            {
                if (!IsTransportable(m_line[i])) m_line.RemoveAt(i);
            }
            // Launching needs a docked helicopter. While it is out, only the pruning above runs.
            if (m_heli == null || !m_heli.IsDocked) return;
            if (m_carried == null)
            {
                // A docked helicopter with nothing on its sling means any lift has ended, so the
                // pending flag, the launched animal and the fetch target are cleared.
                m_liftPending = false;
                m_launched = null;
                m_fetchWagon = null;
            }
            if (m_line.Count > 0)
            {
                // With every cage full the whole line is dropped, not just its head.
                if (FreeSlot() < 0)
                {
                    m_line.Clear();
                    Say("No free cage in the " + DisplayName + ".");
                    return;
                }
                // Below the launch threshold nothing launches. The warning shows at once when
                // m_nag is 0 and then every 10 seconds; for example, with m_nag at 0 the first
                // frame speaks and sets it to 10.
                if (m_fuel < SkyherdPlugin.MinFuelToLaunch.Value)
                {
                    // The fuel warning repeats every ten seconds while animals wait.
                    m_nag -= dt;
                    if (m_nag <= 0f)
                    {
                        m_nag = 10f;
                        Say(FuelLine());
                    }
                    return;
                }
                // The head of the line is launched. m_liftPending reserves a cage for it in Room.
                Character next = m_line[0];
                m_line.RemoveAt(0);
                m_launched = next;
                m_liftPending = true;
                // The fetch countdown restarts, so an idle ship waits 3 seconds after the
                // helicopter docks again before fetching on its own.
                m_autoTimer = 3f;
                m_heli.Launch(next);
                return;
            }
            // An idle ship fetches caged animals from a nearby wagon by itself.
            if (Kind != HerdKind.Wagon && SkyherdPlugin.FetchWagonCages.Value)
            {
                // This countdown only runs while the helicopter is docked and the line is empty,
                // and only on ships with FetchWagonCages enabled.
                m_autoTimer -= dt;
                if (m_autoTimer <= 0f)
                {
                    m_autoTimer = 3f;
                    // The fetch is quiet, so a failed automatic attempt shows no message.
                    TryFetch(true);
                }
            }
        }

        // ---- Layout ----------------------------------------------------------------

        // Builds the parts once: model, deck, cages, pad with helicopter, hitch with puller.
        void Build()
        {
            // Build runs once, from Awake; ApplyLayout does all later placing and scaling.
            bool wagon = Kind == HerdKind.Wagon;
            // The source's own look and solid colliders, measured before anything is added.
            m_lookRenderers = GetComponentsInChildren<Renderer>(true);
            m_hasLook = Measure(transform, gameObject, true, false, ref m_look);
            // The second Measure takes only solid (non-trigger) box colliders. ApplyLayout uses
            // their top as the least floor height.
            m_hasSolid = Measure(transform, gameObject, false, true, ref m_solid);

            string[] models = wagon
                ? new string[] { "simple_wagon.glb", "wagon_2.glb", "wagon.glb" }
                : new string[] { Kind == HerdKind.Knarr ? "knarr.glb" : "drakkar.glb", "ship.glb" };
            // LoadFirst tries the names in order and keeps the first that exists and loads, so a
            // wagon falls back through three names and a ship through two.
            m_model = LoadFirst(models);
            if (m_model != null)
            {
                m_model.name = wagon ? "WagonModel" : "Hull";
                // The raw bounds are measured before parenting, in the model's own space. The
                // one-metre cube is used only when it has no mesh or solid box.
                m_modelRaw = Raw(m_model, new Bounds(Vector3.zero, Vector3.one));
                m_model.transform.SetParent(transform, false);
                // The model replaces the source's look.
                for (int i = 0; i < m_lookRenderers.Length; i++)
                {
                    // The source renderers are only disabled, and only when a model loaded; their
                    // colliders stay.
                    if (m_lookRenderers[i] != null) m_lookRenderers[i].enabled = false;
                }
            }

            if (!wagon)
            {
                // Only ships get a deck. It carries a gravity-free rigidbody and a box collider
                // that ApplyLayout sizes.
                GameObject deck = new GameObject("Deck");
                deck.transform.SetParent(transform, false);
                deck.AddComponent<BoxCollider>();
                Rigidbody body = deck.AddComponent<Rigidbody>();
                body.useGravity = false;
                m_deck = deck.transform;
            }

            // Cages: cage.glb when it is there, else a blank box of one metre.
            GameObject template = LoadFirst(new string[] { "cage.glb" });
            // The raw cage size drives m_cageSize; without a cage model every cage is a one-metre
            // collider with nothing to show.
            m_cageRaw = template != null ? Raw(template, new Bounds(Vector3.zero, Vector3.one)) : new Bounds(Vector3.zero, Vector3.one);
            for (int i = 0; i < CageCount; i++)
            {
                GameObject cage = new GameObject("Cage");
                cage.transform.SetParent(transform, false);
                if (template != null)
                {
                    // Cage 0 takes the loaded template itself and the others take copies, so there
                    // is no spare object left over.
                    GameObject model = i == 0 ? template : Instantiate(template);
                    model.name = "CageModel";
                    model.transform.SetParent(cage.transform, false);
                }
                cage.AddComponent<BoxCollider>();
                // The latch records the pen and the slot index so that it can refer back to its
                // cage.
                HerdCageLatch latch = cage.AddComponent<HerdCageLatch>();
                latch.Transport = this;
                latch.Slot = i;
                m_cages[i] = cage.transform;
            }

            // The pad and its helicopter: helicopter.glb, else a blank box facing -X.
            GameObject pad = new GameObject("Pad");
            pad.transform.SetParent(transform, false);
            m_pad = pad.transform;
            GameObject heli = LoadFirst(new string[] { "helicopter.glb" });
            if (heli != null)
            {
                // The raw helicopter bounds feed the park scale in ApplyLayout.
                m_heliRaw = Raw(heli, new Bounds(Vector3.zero, Vector3.one));
            }
            else
            {
                heli = new GameObject("Helicopter");
                BoxCollider box = heli.AddComponent<BoxCollider>();
                // The fallback box is a trigger, so it has no physical contact, and Measure's
                // solid-box pass ignores it.
                box.isTrigger = true;
                box.center = new Vector3(0f, 0.21f, 0f);
                box.size = new Vector3(1f, 0.42f, 0.3f);
                // The raw bounds are set by hand to match the box, with its bottom at y 0 and its
                // longest side, 1 m, on X.
                m_heliRaw = new Bounds(box.center, box.size);
            }
            heli.name = "Helicopter";
            heli.transform.SetParent(m_pad, false);
            // HerdHeli is added after parenting, so it starts as a child of the pad.
            m_heli = heli.AddComponent<HerdHeli>();
            m_heli.Transport = this;
            m_heli.Pad = m_pad;

            // Ships stop here; only a wagon gets a hitch, a harness and a puller.
            if (!wagon) return;
            // The hitch at the drawn end, its harness holding mule.glb or a quieted lox.
            GameObject hitch = new GameObject("HitchPivot");
            hitch.transform.SetParent(transform, false);
            m_hitch = hitch.transform;
            GameObject harness = new GameObject("Harness");
            harness.transform.SetParent(m_hitch, false);
            m_harness = harness.transform;
            m_mule = LoadFirst(new string[] { "mule.glb" });
            if (m_mule != null)
            {
                m_mule.name = "Mule";
                // The mule's fallback bounds are a one-metre cube with its bottom at y 0.
                // ApplyPuller uses them to stand the mule on the ground and to space it from the
                // hitch.
                m_pullerRaw = Raw(m_mule, new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one));
                m_mule.transform.SetParent(m_harness, false);
                // No lox is made here; ApplyPuller spawns one only when there is no mule model and
                // UseLox is on.
                m_mule.AddComponent<MuleGait>();
            }
        }

        // Every setting the layout reads, so a change can be seen by comparing.
        static void ReadLayout(float[] v)
        {
            // The order of this array fixes each setting's index in m_applied. The 23 entries plus
            // UseLox fill the 24-slot buffers exactly.
            ConfigEntry<float>[] entries = new ConfigEntry<float>[]
            {
                SkyherdPlugin.WagonScale, SkyherdPlugin.WagonYaw, SkyherdPlugin.CageScale, SkyherdPlugin.CageSlide,
                SkyherdPlugin.CageForward, SkyherdPlugin.CageLift, SkyherdPlugin.ShipCageScale, SkyherdPlugin.ShipCageSlide,
                SkyherdPlugin.ShipCageForward, SkyherdPlugin.ShipCageLift, SkyherdPlugin.KnarrLength, SkyherdPlugin.DrakkarLength,
                SkyherdPlugin.ShipYaw, SkyherdPlugin.MuleScale, SkyherdPlugin.MuleYaw, SkyherdPlugin.MuleGap, SkyherdPlugin.MuleSide,
                SkyherdPlugin.LoxForwardSign, SkyherdPlugin.HelicopterLength, SkyherdPlugin.HelicopterYaw, SkyherdPlugin.HeliHeight,
                SkyherdPlugin.CaptiveScale, SkyherdPlugin.CaptiveLift
            };
            for (int i = 0; i < entries.Length; i++) v[i] = entries[i].Value;
            // The boolean is stored as 1 or 0 after the floats, so a UseLox toggle also counts as
            // a layout change.
            v[entries.Length] = SkyherdPlugin.UseLox.Value ? 1f : 0f;
        }

        // Places and scales every part from the current settings.
        void ApplyLayout()
        {
            bool wagon = Kind == HerdKind.Wagon;

            // The model: the wagon by WagonScale, a hull by its length; centred, sitting on the ground
            // (a hull sinks a third of its height).
            if (m_model != null)
            {
                // The wagon scales by WagonScale. A hull scales so that its longest raw side
                // matches the ship length; for example, a length of 12 over a longest side of 4
                // gives a scale of 3.
                float yaw = wagon ? SkyherdPlugin.WagonYaw.Value : SkyherdPlugin.ShipYaw.Value;
                float scale = wagon ? SkyherdPlugin.WagonScale.Value
                    : (Kind == HerdKind.Knarr ? SkyherdPlugin.KnarrLength.Value : SkyherdPlugin.DrakkarLength.Value) / Longest(m_modelRaw);
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                // The raw centre is scaled and rotated first, so that negating it lands the
                // model's centre on the pen origin in X and Z.
                Vector3 centre = rot * (m_modelRaw.center * scale);
                // A hull sinks 0.3 of its scaled height; for example, a raw height of 2 at scale 3
                // sinks 1.8 m.
                float sink = wagon ? 0f : 0.3f * m_modelRaw.size.y * scale;
                m_model.transform.localRotation = rot;
                m_model.transform.localScale = Vector3.one * scale;
                // Lifting by -min.y times the scale puts the model's lowest point at pen height 0
                // before any sink.
                m_model.transform.localPosition = new Vector3(-centre.x, -m_modelRaw.min.y * scale - sink, -centre.z);
            }

            // The body the parts sit on, and its floor: the model's bed, or the top of the source's
            // solid colliders, whichever is higher.
            Bounds body = new Bounds(new Vector3(0f, 0.6f, 0f), new Vector3(1.6f, 1.2f, 3f));
            bool measured = false;
            // The body starts as a 1.6 × 1.2 × 3 m box resting on y 0. A loaded model replaces it
            // with its measured bounds in pen space, taken after it was placed above. Without a
            // model, the source's look and solid boxes are combined into the body.
            if (m_model != null) measured = Measure(transform, m_model, true, false, ref body);
            else
            {
                if (m_hasLook) { body = m_look; measured = true; }
                if (m_hasSolid)
                {
                    if (measured) body.Encapsulate(m_solid);
                    else body = m_solid;
                    measured = true;
                }
            }
            // An unmeasured ship gets a box as long as its length setting, 0.22 of that wide and
            // 1.6 m high. An unmeasured wagon keeps the default box.
            if (!measured && !wagon)
            {
                float length = Kind == HerdKind.Knarr ? SkyherdPlugin.KnarrLength.Value : SkyherdPlugin.DrakkarLength.Value;
                body = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(length * 0.22f, 1.6f, length));
            }
            m_body = body;
            // With a model, the floor sits at 0.4 of the body's height. With neither a model nor
            // solid boxes it is the body's top. Otherwise it is the solid boxes' top; for example,
            // a body from y 0 to 2.5 gives 1.0.
            m_floorY = m_model != null || !m_hasSolid ? body.min.y + (m_model != null ? 0.4f : 1f) * body.size.y : m_solid.max.y;
            // The floor is never lower than the solid colliders' top, so for example a floor of
            // 1.0 over solids reaching 1.2 becomes 1.2.
            if (m_hasSolid) m_floorY = Mathf.Max(m_floorY, m_solid.max.y);

            // The deck: a walk-on floor over the hull; DeckFloor captures its pose when added.
            if (m_deck != null)
            {
                // DeckFloor takes its pose when added, so the old one is removed immediately and a
                // new one is added only after the deck has been moved.
                DeckFloor old = m_deck.GetComponent<DeckFloor>();
                if (old != null) DestroyImmediate(old);
                // The deck's top face meets the floor because its 0.2 m box is centred 0.1 m below
                // it. It covers 80% of the body's width and 90% of its length.
                m_deck.localPosition = new Vector3(body.center.x, m_floorY - 0.1f, body.center.z);
                m_deck.localRotation = Quaternion.identity;
                BoxCollider deckBox = m_deck.GetComponent<BoxCollider>();
                deckBox.center = Vector3.zero;
                deckBox.size = new Vector3(body.size.x * 0.8f, 0.2f, body.size.z * 0.9f);
                m_deck.gameObject.AddComponent<DeckFloor>();
                DeckFloor.SeparateFromHull(gameObject);
            }

            // The cages: two rows along the sides, slot 0 at the front left.
            float cageScale = wagon ? SkyherdPlugin.CageScale.Value : SkyherdPlugin.ShipCageScale.Value;
            // Wagons and ships read separate cage settings.
            float slide = wagon ? SkyherdPlugin.CageSlide.Value : SkyherdPlugin.ShipCageSlide.Value;
            float forward = wagon ? SkyherdPlugin.CageForward.Value : SkyherdPlugin.ShipCageForward.Value;
            float lift = wagon ? SkyherdPlugin.CageLift.Value : SkyherdPlugin.ShipCageLift.Value;
            m_cageSize = m_cageRaw.size * cageScale;
            // The cages are laid out in two rows along X, with even slots on the -X side and odd
            // slots on the +X side. There are (CageCount + 1) / 2 places along Z, spaced one cage
            // depth plus 0.1 m apart.
            int rows = (CageCount + 1) / 2;
            float pitch = m_cageSize.z + 0.1f;
            for (int i = 0; i < CageCount; i++)
            {
                Transform cage = m_cages[i];
                float side = i % 2 == 0 ? -1f : 1f;
                // Each cage's inner face sits CageSlide from the body's centre line.
                float x = body.center.x + side * (m_cageSize.x * 0.5f + slide);
                // Pairs of slots share one Z position, centred on the body plus CageForward. With
                // 4 cages (2 rows), slots 0 and 1 sit half a pitch toward +Z and slots 2 and 3
                // half a pitch toward -Z.
                float z = body.center.z + forward + ((rows - 1) * 0.5f - i / 2) * pitch;
                // A cage's centre sits half its height above floor plus CageLift, so its bottom
                // rests at that height.
                cage.localPosition = new Vector3(x, m_floorY + lift + m_cageSize.y * 0.5f, z);
                cage.localRotation = Quaternion.identity;
                cage.GetComponent<BoxCollider>().size = m_cageSize;
                Transform model = cage.Find("CageModel");
                if (model != null)
                {
                    model.localScale = Vector3.one * cageScale;
                    // The model is scaled and moved by its scaled raw centre, so its middle
                    // matches the cage collider's centre.
                    model.localPosition = -m_cageRaw.center * cageScale;
                }
                // A shown animal is re-pinned so that it follows a new cage size or captive
                // setting.
                PinShown(i);
            }

            // The pad over the cages (at the stern on a ship), the helicopter parked on it with its
            // longest axis HelicopterLength and its skids on the pad.
            m_pad.localPosition = new Vector3(body.center.x, m_floorY + lift + m_cageSize.y + 0.05f,
                body.center.z + (wagon ? 0f : -body.extents.z * 0.5f));
            // The pad sits 0.05 m above the cage tops, centred on a wagon and a quarter of the
            // body's length toward -Z on a ship. The helicopter's scale makes its longest raw side
            // equal HelicopterLength.
            float heliScale = SkyherdPlugin.HelicopterLength.Value / Longest(m_heliRaw);
            m_heli.ParkScale = Vector3.one * heliScale;
            // Raising the helicopter by -min.y times the scale rests its lowest point on the pad,
            // plus HeliHeight.
            m_heli.ParkPosition = new Vector3(0f, -m_heliRaw.min.y * heliScale + SkyherdPlugin.HeliHeight.Value, 0f);
            m_heli.YawOffset = SkyherdPlugin.HelicopterYaw.Value;
            // A helicopter in flight keeps its current pose, and only the park values above are
            // stored on it.
            if (m_heli.IsDocked)
            {
                m_heli.transform.localPosition = m_heli.ParkPosition;
                m_heli.transform.localRotation = Quaternion.Euler(0f, m_heli.YawOffset, 0f);
                m_heli.transform.localScale = m_heli.ParkScale;
            }

            // Only wagons have a hitch, so ships skip the puller.
            if (m_hitch != null) ApplyPuller();
        }

        // The hitch at the end LoxForwardSign names; the mule or lox ahead of it by MuleGap.
        void ApplyPuller()
        {
            // Any negative LoxForwardSign picks the -Z end; zero or more picks +Z.
            float sign = SkyherdPlugin.LoxForwardSign.Value < 0f ? -1f : 1f;
            // The hitch stands on the body's end face at ground height 0.
            m_hitch.localPosition = new Vector3(m_body.center.x, 0f, m_body.center.z + sign * m_body.extents.z);
            // HitchPivot takes its straight-ahead pose when added, so a flip re-adds it.
            if (sign != m_hitchSign)
            {
                // The old pivot is destroyed immediately, so the new one captures the flipped
                // rotation set just below.
                HitchPivot old = m_hitch.GetComponent<HitchPivot>();
                if (old != null) DestroyImmediate(old);
                m_hitch.localRotation = Quaternion.Euler(0f, sign > 0f ? 0f : 180f, 0f);
                m_hitch.gameObject.AddComponent<HitchPivot>();
                m_hitchSign = sign;
            }

            // A loaded mule model always wins; a lox is wanted only without one and with UseLox
            // set.
            bool wantLox = m_mule == null && SkyherdPlugin.UseLox.Value;
            // The lox needs the scene's prefab table; without ZNetScene, or when it has no "Lox"
            // prefab, no puller appears.
            if (wantLox && m_lox == null && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("Lox");
                if (prefab != null)
                {
                    m_lox = Instantiate(prefab, m_harness.position, m_harness.rotation);
                    // The lox is measured in its own space, with a 1.5 × 2 × 3 m box as the
                    // fallback.
                    m_pullerRaw = Raw(m_lox, new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1.5f, 2f, 3f)));
                    HerdPersist.Quiet(m_lox);
                    // The lox is parented with its world pose kept, then pinned. Its HerdPin is
                    // given an identity rotation and a unit scale, and its position is not set
                    // here.
                    m_lox.transform.SetParent(m_harness, true);
                    HerdPin pin = m_lox.AddComponent<HerdPin>();
                    pin.LocalRotation = Quaternion.identity;
                    pin.LocalScale = Vector3.one;
                }
            }
            else if (!wantLox && m_lox != null)
            {
                // Turning UseLox off, or a mule appearing, removes an existing lox.
                Destroy(m_lox);
                m_lox = null;
            }

            float half = 0f;
            if (m_mule != null)
            {
                float scale = SkyherdPlugin.MuleScale.Value;
                float yaw = SkyherdPlugin.MuleYaw.Value;
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                // The mule is placed like the wagon model: its rotated, scaled centre is moved
                // onto the harness and its lowest point is put on the ground.
                Vector3 centre = rot * (m_pullerRaw.center * scale);
                m_mule.transform.localRotation = rot;
                m_mule.transform.localScale = Vector3.one * scale;
                m_mule.transform.localPosition = new Vector3(-centre.x, -m_pullerRaw.min.y * scale, -centre.z);
                float a = yaw * Mathf.Deg2Rad;
                // This is the half-length of the turned footprint along Z. At yaw 0 it is
                // extents.z × scale, and at yaw 90 it is extents.x × scale.
                half = (Mathf.Abs(Mathf.Cos(a)) * m_pullerRaw.extents.z + Mathf.Abs(Mathf.Sin(a)) * m_pullerRaw.extents.x) * scale;
            }
            else if (m_lox != null)
            {
                // The lox's half-length uses its raw Z extent without a scale or yaw term.
                half = m_pullerRaw.extents.z;
            }
            // The puller's near edge ends up MuleGap ahead of the hitch, offset sideways by
            // MuleSide.
            m_harness.localPosition = new Vector3(SkyherdPlugin.MuleSide.Value, 0f, half + SkyherdPlugin.MuleGap.Value);
        }

        // Holds a caged animal on its cage floor at CaptiveLift, scaled to CaptiveScale.
        void PinShown(int slot)
        {
            GameObject shown = m_shown[slot];
            // Empty cages have no shown copy to pin.
            if (shown == null) return;
            HerdPin pin = shown.GetComponent<HerdPin>();
            if (pin == null) pin = shown.AddComponent<HerdPin>();
            // A local position of minus half the cage height is the cage's floor; CaptiveLift
            // raises the animal from there.
            pin.LocalPosition = new Vector3(0f, -m_cageSize.y * 0.5f + SkyherdPlugin.CaptiveLift.Value, 0f);
            pin.LocalRotation = Quaternion.identity;
            pin.LocalScale = Vector3.one * SkyherdPlugin.CaptiveScale.Value;
        }

        static GameObject LoadFirst(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // A name whose file is missing from the plugin folder is skipped without a load
                // attempt. The first one that loads is returned, and null when none does.
                if (!File.Exists(Path.Combine(SkyherdPlugin.PluginDir, names[i]))) continue;
                GameObject go = SkyherdGlb.Load(names[i]);
                if (go != null) return go;
            }
            return null;
        }

        static float Longest(Bounds b)
        {
            // The result is at least 0.01, so the length ÷ Longest scales never divide by zero; an
            // empty bounds gives 0.01.
            return Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y, b.size.z));
        }

        // The bounds of an object in its own space, or the fallback when it has nothing to measure.
        static Bounds Raw(GameObject go, Bounds fallback)
        {
            Bounds b = fallback;
            // Measuring in the object's own space takes both meshes and solid boxes. The fallback
            // survives only when nothing was found, because Measure leaves b alone then.
            Measure(go.transform, go, true, true, ref b);
            return b;
        }

        // Sets b to the bounds, in the space of 'space', of the meshes and/or solid box colliders
        // under root; false when there are none.
        static bool Measure(Transform space, GameObject root, bool meshes, bool boxes, ref Bounds b)
        {
            // b is overwritten only from the first corner found. When nothing is found, the
            // caller's initial value stays, and ApplyLayout's default body and Raw's fallback rely
            // on that.
            bool any = false;
            if (meshes)
            {
                // Inactive children count too, because of the true passed to
                // GetComponentsInChildren.
                MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; i++)
                {
                    if (filters[i] != null && filters[i].sharedMesh != null)
                        Grow(space, filters[i].transform, filters[i].sharedMesh.bounds, ref b, ref any);
                }
            }
            if (boxes)
            {
                BoxCollider[] colliders = root.GetComponentsInChildren<BoxCollider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    // Trigger boxes are skipped, so only solid boxes add to the size.
                    if (colliders[i] != null && !colliders[i].isTrigger)
                        Grow(space, colliders[i].transform, new Bounds(colliders[i].center, colliders[i].size), ref b, ref any);
                }
            }
            return any;
        }

        static void Grow(Transform space, Transform t, Bounds local, ref Bounds b, ref bool any)
        {
            // Each of the 8 local corners is picked by the bits of i: bit 1 picks X, bit 2 picks Y
            // and bit 4 picks Z.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                // The corner goes to world space and then into 'space', so a rotated child still
                // gives axis-aligned bounds that hold all of its corners.
                Vector3 p = space.InverseTransformPoint(t.TransformPoint(corner));
                // The first corner starts a zero-size bounds; later corners grow it.
                if (!any) b = new Bounds(p, Vector3.zero);
                else b.Encapsulate(p);
                any = true;
            }
        }

        // ---- Slots -----------------------------------------------------------------

        ZDO Zdo()
        {
            // The view is fetched again when missing, so this also works before Awake has cached
            // it.
            if (m_view == null) m_view = GetComponent<ZNetView>();
            // The result is null unless the view is valid, so every caller checks for null before
            // reading or writing.
            return m_view != null && m_view.IsValid() ? m_view.GetZDO() : null;
        }

        // Reads the slots and fuel from the ZDO and shows each caged animal.
        void LoadSlots()
        {
            ZDO zdo = Zdo();
            // The ZDO is recorded before the null check, so a missing ZDO is remembered too and a
            // later real one triggers a reload.
            m_loadedZdo = zdo;
            if (zdo == null) return;
            for (int i = 0; i < CageCount; i++)
            {
                HerdRecord record;
                // Each record comes from its "skyherd_slot" + index string, with "" when the key
                // is absent.
                HerdRecord.TryParse(zdo.GetString(SlotKey + i, ""), out record);
                m_slots[i] = record;
                // ShowSlot also clears any old copy, so reloading does not duplicate animals.
                ShowSlot(i);
            }
            // Negative stored fuel is read as 0.
            m_fuel = Mathf.Max(0f, zdo.GetFloat(FuelKey, 0f));
        }

        void Save()
        {
            ZDO zdo = Zdo();
            if (zdo == null) return;
            // Every slot is written, empty ones included, so a cleared cage replaces its old
            // string.
            for (int i = 0; i < CageCount; i++) zdo.Set(SlotKey + i, HerdRecord.Format(m_slots[i]));
            zdo.Set(FuelKey, m_fuel);
        }

        int Used()
        {
            int n = 0;
            for (int i = 0; i < CageCount; i++)
            {
                if (m_slots[i].Occupied) n++;
            }
            return n;
        }

        int FreeSlot()
        {
            for (int i = 0; i < CageCount; i++)
            {
                if (!m_slots[i].Occupied) return i;
            }
            return -1;
        }

        // Free cages less those already promised to animals in line or on the way.
        int Room()
        {
            // Room counts cages not yet promised. For example, 4 cages with 1 used, 2 in line and
            // a lift pending leave 4 − 1 − 2 − 1 = 0.
            return CageCount - Used() - m_line.Count - (m_liftPending ? 1 : 0);
        }

        // Shows a caged animal: a quieted copy of its prefab pinned in the cage.
        void ShowSlot(int slot)
        {
            // Any earlier copy is removed first, so one slot never shows two animals.
            HideSlot(slot);
            // An empty slot, or a missing scene, leaves the cage bare.
            if (!m_slots[slot].Occupied || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(m_slots[slot].Prefab);
            if (prefab == null) return;
            Transform cage = m_cages[slot];
            // The copy is made at the cage and parented with its world pose kept. PinShown then
            // gives it its local pose.
            GameObject go = Instantiate(prefab, cage.position, cage.rotation);
            HerdPersist.Quiet(go);
            go.transform.SetParent(cage, true);
            m_shown[slot] = go;
            PinShown(slot);
        }

        void HideSlot(int slot)
        {
            if (m_shown[slot] != null) Destroy(m_shown[slot]);
            m_shown[slot] = null;
        }

        // The first caged animal a ship may lift out, or -1.
        int LiftableSlot()
        {
            for (int i = 0; i < CageCount; i++)
            {
                // Only a shown copy with a Character can be lifted, because BeginCarry matches the
                // animal by that copy's GameObject. A slot another ship is fetching is skipped.
                if (m_slots[i].Occupied && m_shown[i] != null && m_shown[i].GetComponent<Character>() != null && !LockedByShip(i)) return i;
            }
            return -1;
        }

        // True while a ship's helicopter is out to lift the animal in this slot.
        bool LockedByShip(int slot)
        {
            for (int i = 0; i < s_pens.Count; i++)
            {
                // The lock is the pair of fields another pen set in TryFetch; it ends when that
                // pen clears them.
                if (s_pens[i] != null && s_pens[i].m_fetchWagon == this && s_pens[i].m_fetchSlot == slot) return true;
            }
            return false;
        }

        static HerdRecord Capture(Character c)
        {
            HerdRecord record = new HerdRecord();
            record.Prefab = PrefabName(c.gameObject);
            record.Health = c.GetHealth();
            record.MaxHealth = c.GetMaxHealth();
            record.Level = c.GetLevel();
            record.Name = c.GetHoverName();
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO() != null)
            {
                // The ZDOID's user and id parts are kept in the record when the animal has a valid
                // view.
                ZDOID id = view.GetZDO().m_uid;
                record.UserId = id.UserID;
                record.ZdoId = id.ID;
            }
            return record;
        }

        static string PrefabName(GameObject go)
        {
            string name = go.name;
            // A prefab instance's name is cut at "(Clone)" and trimmed, so "Boar(Clone)" gives
            // "Boar", which is the key ShowSlot and SpawnLive look up.
            int cut = name.IndexOf("(Clone)");
            return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
        }

        // A live tame from a record, with its saved health, level and name.
        Character SpawnLive(HerdRecord record, Vector3 pos)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(record.Prefab) : null;
            // An unknown prefab spawns nothing, and ReleaseSlot uses this null to keep the record.
            if (prefab == null) return null;
            GameObject go = Instantiate(prefab, pos, transform.rotation);
            Character c = go.GetComponent<Character>();
            Tameable tame = go.GetComponent<Tameable>();
            if (tame != null)
            {
                tame.Tame();
                // The saved name is set as custom text only when it differs from the character's
                // m_name, so a default name is not stored as a custom one.
                if (!string.IsNullOrEmpty(record.Name) && (c == null || record.Name != c.m_name)) tame.SetText(record.Name);
            }
            if (c != null)
            {
                // The level is at least 1. The max health is restored before health so that health
                // fits within it, and a missing health means full health.
                c.SetLevel(Mathf.Max(1, record.Level));
                if (record.MaxHealth > 0f) c.SetMaxHealth(record.MaxHealth);
                c.SetHealth(record.Health > 0f ? record.Health : c.GetMaxHealth());
            }
            return c;
        }

        // On the ground beside the pen, level with the slot's cage; on a ship over water, the deck.
        Vector3 BesidePoint(int slot)
        {
            // Even slots put the animal on the -X side and odd slots or -1 on +X, 1.5 m beyond the
            // body's edge.
            float side = slot >= 0 && slot % 2 == 0 ? -1f : 1f;
            // The animal lands level with its cage along Z; with no slot (-1) it lands at the
            // body's centre.
            float z = slot >= 0 ? m_cages[slot].localPosition.z : m_body.center.z;
            Vector3 p = transform.TransformPoint(new Vector3(m_body.center.x + side * (m_body.extents.x + 1.5f), 0f, z));
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out ground))
            {
                // A ship whose side point lies below water level sets the animal on its deck
                // instead.
                if (Kind != HerdKind.Wagon && ground < ZoneSystem.instance.m_waterLevel) return BoardingPoint();
                // The point takes the ground height; when that cannot be read, it keeps the pen's
                // local height 0.
                p.y = ground;
            }
            return p;
        }

        // ---- Marking ---------------------------------------------------------------

        public void Enqueue(Character animal)
        {
            // A null target gets its own message, separate from the not-transportable one.
            if (animal == null)
            {
                Say("Look at a tamed animal to mark it.");
                return;
            }
            string name = animal.GetHoverName();
            if (!IsTransportable(animal))
            {
                Say(name + " can't be lifted: only live, tamed animals can.");
                return;
            }
            // Queued checks every pen, so an animal cannot be marked for two pens at once.
            if (Queued(animal))
            {
                Say(name + " is already marked.");
                return;
            }
            // The distance limit is PickupRange, measured from the animal to the pen.
            if (Vector3.Distance(animal.transform.position, transform.position) > SkyherdPlugin.PickupRange.Value)
            {
                Say(name + " is too far from the " + DisplayName + ".");
                return;
            }
            // Room is used rather than FreeSlot, so cages already promised to the line or a
            // pending lift count as full.
            if (Room() <= 0)
            {
                Say("No free cage in the " + DisplayName + ".");
                return;
            }
            m_line.Add(animal);
            Say(Marked("Marked " + name + " for the " + DisplayName + "."));
        }

        public void EnqueueNearby()
        {
            float radius = SkyherdPlugin.SweepRadius.Value;
            Vector3 here = transform.position;
            List<Character> found = new List<Character>();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Only tameable, unqueued characters within SweepRadius are gathered.
                if (IsTransportable(c) && !Queued(c) && Vector3.Distance(c.transform.position, here) <= radius) found.Add(c);
            }
            // Sorting by distance means that when room runs out, the nearest animals are the ones
            // marked.
            found.Sort((a, b) => Vector3.Distance(a.transform.position, here).CompareTo(Vector3.Distance(b.transform.position, here)));
            int marked = 0;
            bool full = false;
            for (int i = 0; i < found.Count; i++)
            {
                if (Room() <= 0)
                {
                    full = true;
                    break;
                }
                m_line.Add(found[i]);
                marked++;
            }
            // When nothing was marked, the message tells a full pen apart from an empty radius.
            if (marked == 0)
            {
                Say(full ? "No free cage in the " + DisplayName + "." : "No tamed animals to mark within " + Num(radius) + " m.");
                return;
            }
            Say(Marked("Marked " + marked + (marked == 1 ? " animal." : " animals.")));
        }

        // A marking line, with the fuel warning when the boiler cannot launch yet.
        string Marked(string text)
        {
            // The warning is added only when fuel is below MinFuelToLaunch.
            if (m_fuel >= SkyherdPlugin.MinFuelToLaunch.Value) return text;
            // Setting m_nag here delays Dispatch's own repeat of this warning by 10 seconds.
            m_nag = 10f;
            return text + " " + FuelLine();
        }

        string FuelLine()
        {
            return "The boiler needs fuel to launch (" + Whole(m_fuel) + "/" + Num(SkyherdPlugin.MinFuelToLaunch.Value) + "): stoke it with coal or wood.";
        }

        // ---- Carrying (called by HerdHeli) --------------------------------------------

        public Character CarriedAnimal
        {
            get { return m_carried; }
        }

        public Vector3 CarryOffset
        {
            // Without a carry, the offset is zero.
            get { return m_carry != null ? m_carry.WorldOffset : Vector3.zero; }
        }

        public Vector3 CarryHangOffset
        {
            // Without a carry, the default hang is 3 m down, the same value BeginCarry gives a new
            // carry.
            get { return m_carry != null ? m_carry.HangOffset : Vector3.down * 3f; }
        }

        public void MoveCarry(Vector3 offset)
        {
            if (m_carry != null) m_carry.WorldOffset = offset;
        }

        // Takes the animal under the helicopter onto the sling.
        public CarryResult BeginCarry(Character animal)
        {
            // Only one animal can ride at a time, and a pen with no free cage refuses the lift
            // outright.
            if (animal == null || m_heli == null || m_carried != null) return CarryResult.Failed;
            int slot = FreeSlot();
            if (slot < 0) return CarryResult.Failed;
            Vector3 gap = animal.transform.position - m_heli.transform.position;
            gap.y = 0f;
            // Not yet while the animal is not under the hoist.
            if (gap.magnitude > 8f) return CarryResult.Pending;

            // The lift counts as a wagon fetch only when the animal is exactly the wagon's shown
            // copy in the fetch slot.
            bool fromWagon = m_fetchWagon != null && m_fetchSlot >= 0 && m_fetchSlot < m_fetchWagon.CageCount
                && m_fetchWagon.m_shown[m_fetchSlot] == animal.gameObject;
            if (fromWagon)
            {
                // The wagon's caged animal leaves its cage with the wagon's record.
                m_carryRecord = m_fetchWagon.m_slots[m_fetchSlot];
                // The copy is detached from the wagon: HideSlot will no longer destroy it, and its
                // pin no longer holds it in the cage.
                m_fetchWagon.m_shown[m_fetchSlot] = null;
                HerdPin pin = animal.GetComponent<HerdPin>();
                if (pin != null) Destroy(pin);
                animal.transform.SetParent(null, true);
            }
            else
            {
                // A loose animal is checked again here because it may have changed since it was
                // marked.
                if (!IsTransportable(animal)) return CarryResult.Failed;
                m_carryRecord = Capture(animal);
                HerdPersist.Quiet(animal.gameObject);
            }

            HerdCarry carry = animal.gameObject.AddComponent<HerdCarry>();
            carry.Target = m_heli.transform;
            // The carry starts at the animal's current offset from the helicopter, so it does not
            // jump when taken.
            carry.WorldOffset = animal.transform.position - m_heli.transform.position;
            carry.HangOffset = Vector3.down * 3f;
            m_carry = carry;
            m_carried = animal;
            // The cage is reserved now, and m_liftPending keeps Room counting it until StowCarry.
            m_carrySlot = slot;
            m_liftPending = true;
            return CarryResult.Done;
        }

        // The cage the load goes to, false when none is free.
        public bool CarryCagePoint(out Vector3 point)
        {
            int slot = CarrySlot();
            if (slot < 0)
            {
                // With no free cage, the point is the pen's boarding spot and the result is false.
                point = BoardingPoint();
                return false;
            }
            Transform cage = m_cages[slot];
            // The cage's floor is reached by stepping half the cage height down along its up axis.
            point = cage.position - cage.up * (m_cageSize.y * 0.5f);
            return true;
        }

        int CarrySlot()
        {
            // The reserved cage is kept only while it is still empty.
            if (m_carrySlot >= 0 && m_carrySlot < CageCount && !m_slots[m_carrySlot].Occupied) return m_carrySlot;
            return FreeSlot();
        }

        // A standing place: the rear of the wagon bed, or mid-deck between the cage rows.
        public Vector3 BoardingPoint()
        {
            // On a wagon this is 0.4 m inside the -Z end of the bed; on a ship it is the body's
            // centre. Both are at floor height.
            float z = Kind == HerdKind.Wagon ? m_body.center.z - m_body.extents.z + 0.4f : m_body.center.z;
            return transform.TransformPoint(new Vector3(m_body.center.x, m_floorY, z));
        }

        // Puts the carried animal in its cage as a record, or beside the pen alive when none is free.
        public void StowCarry()
        {
            Character animal = m_carried;
            HerdRecord record = m_carryRecord;
            // The carry state is cleared before anything else, so the helicopter and Dispatch see
            // an empty sling even when the early return below is taken.
            m_carried = null;
            m_carry = null;
            m_liftPending = false;
            m_launched = null;
            int slot = CarrySlot();
            m_carrySlot = -1;
            // With nothing carried there is nothing to stow.
            if (animal == null || m_slots == null) return;
            // The live object goes away and the record alone becomes the caged animal.
            Destroy(animal.gameObject);
            if (slot >= 0)
            {
                m_slots[slot] = record;
                Save();
                // Saving comes before showing, so the ZDO already holds the record when the copy
                // appears.
                ShowSlot(slot);
                Say(NameOf(record) + " is in cage " + (slot + 1) + " of the " + DisplayName + ".");
                return;
            }
            // When every cage filled during the flight, the animal comes back alive beside the
            // pen.
            SpawnLive(record, BesidePoint(-1));
            Say("No free cage: " + NameOf(record) + " was set down beside the " + DisplayName + ".");
        }

        // ---- Fuel and release ---------------------------------------------------------

        public void ConsumeFuel(float dt)
        {
            // Fuel burns at FuelPerSecond × dt and never drops below 0; for example, 0.5 per
            // second over 0.02 s burns 0.01.
            m_fuel = Mathf.Max(0f, m_fuel - SkyherdPlugin.FuelPerSecond.Value * dt);
            ZDO zdo = Zdo();
            // Only the fuel key is written here, not the slots.
            if (zdo != null) zdo.Set(FuelKey, m_fuel);
        }

        // Burns one coal, else one wood or round log, from the player's inventory.
        public void TryStoke(Player player)
        {
            // Without a given player, the local player stokes.
            Player p = player != null ? player : Player.m_localPlayer;
            if (p == null) return;
            float max = SkyherdPlugin.MaxFuel.Value;
            // Within 0.001 of the maximum counts as full, so rounding leftovers do not allow one
            // more item.
            if (m_fuel >= max - 0.001f)
            {
                Tell(p, "The boiler is full (" + Whole(m_fuel) + "/" + Num(max) + ").");
                return;
            }
            // Coal first, then wood, then a round log.
            string[] items = new string[] { "Coal", "Wood", "RoundLog" };
            string[] words = new string[] { "coal", "wood", "a round log" };
            Inventory inventory = p.GetInventory();
            int burned = -1;
            // The loop stops at the first item found, so coal is always burned before wood and
            // wood before round logs.
            for (int i = 0; i < items.Length && burned < 0 && inventory != null; i++)
            {
                if (inventory.CountItems(items[i]) > 0) burned = i;
            }
            if (burned < 0)
            {
                Tell(p, "You need coal or wood to stoke the boiler.");
                return;
            }
            inventory.RemoveItem(items[burned], 1);
            // Coal gives CoalFuel; wood and round logs both give WoodFuel.
            float gain = burned == 0 ? SkyherdPlugin.CoalFuel.Value : SkyherdPlugin.WoodFuel.Value;
            // Fuel is capped at MaxFuel; for example, 95 with a 20 gain and a max of 100 gives
            // 100.
            m_fuel = Mathf.Min(max, m_fuel + gain);
            Save();
            Tell(p, "Stoked the boiler with " + words[burned] + ": fuel " + Whole(m_fuel) + "/" + Num(max) + ".");
        }

        // Sets the caged animal down beside the pen as a live tame and empties the slot.
        public void ReleaseSlot(int slot, Player player)
        {
            if (m_slots == null || slot < 0 || slot >= CageCount) return;
            HerdRecord record = m_slots[slot];
            if (!record.Occupied)
            {
                Tell(player, "Cage " + (slot + 1) + " is empty.");
                return;
            }
            // The slot is emptied only after a live animal spawns, so an unknown prefab keeps its
            // record.
            if (SpawnLive(record, BesidePoint(slot)) == null)
            {
                Tell(player, "Cannot release " + NameOf(record) + ": its kind is unknown here.");
                return;
            }
            m_slots[slot] = default(HerdRecord);
            // The shown copy is removed before saving, so the cage is bare when the empty slot is
            // written.
            HideSlot(slot);
            Save();
            Tell(player, "Released " + NameOf(record) + " from cage " + (slot + 1) + ".");
        }

        // ---- Follow ----------------------------------------------------------------

        public void ToggleFollow(Player player)
        {
            Player p = player != null ? player : Player.m_localPlayer;
            // Only a wagon follows; ships reply and stop.
            if (Kind != HerdKind.Wagon)
            {
                Tell(p, "Only a herd wagon can follow you.");
                return;
            }
            string text;
            // A second call turns following off, and that needs no player.
            if (m_lead != null)
            {
                m_lead = null;
                m_travel = 0f;
                text = "The wagon stays here.";
            }
            else
            {
                if (p == null) return;
                m_lead = p;
                text = "The wagon follows you.";
            }
            Tell(p, text);
        }

        public bool IsFollowing()
        {
            return m_lead != null;
        }

        public float TravelSpeed
        {
            get { return m_travel; }
        }

        public float LeadYaw
        {
            get { return m_leadYaw; }
        }

        // Drives the wagon after its lead: turning at TurnSpeed, stopping StopDistance behind,
        // on the ground, jumping behind the lead past TeleportDistance.
        void Follow(float dt)
        {
            // The speed is reset every frame, so it reads 0 whenever the wagon does not move.
            m_travel = 0f;
            if (Kind != HerdKind.Wagon || m_lead == null || dt <= 0f) return;
            Transform lead = m_lead.transform;
            m_leadYaw = lead.eulerAngles.y;
            Vector3 to = lead.position - transform.position;
            to.y = 0f;
            float d = to.magnitude;
            float stop = SkyherdPlugin.StopDistance.Value;
            // Past TeleportDistance, the wagon jumps to StopDistance behind the lead, on the
            // ground and facing the lead's way.
            if (SkyherdPlugin.AllowTeleportCatchup.Value && d > SkyherdPlugin.TeleportDistance.Value)
            {
                Vector3 back = lead.forward;
                back.y = 0f;
                // When the lead's forward has no horizontal part, the direction to the lead is
                // used instead.
                if (back.sqrMagnitude < 0.0001f) back = to;
                transform.rotation = Quaternion.Euler(0f, m_leadYaw, 0f);
                transform.position = OnGround(lead.position - back.normalized * stop);
                return;
            }
            // Within StopDistance the wagon stands still.
            if (d <= stop) return;
            // Atan2(x, z) gives the yaw toward the lead, with 0 along +Z. The wagon turns toward
            // it at no more than TurnSpeed degrees per second.
            float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg,
                SkyherdPlugin.TurnSpeed.Value * dt);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            float speed = m_lead.IsRunning() ? SkyherdPlugin.SprintSpeed.Value : SkyherdPlugin.FollowSpeed.Value;
            // The step is capped at the distance left to the stop point, so the wagon never passes
            // it. For example, d 10, stop 4, speed 5 and dt 0.02 give a step of 0.1 and m_travel
            // 5.
            float step = Mathf.Min(speed * dt, d - stop);
            // The wagon moves along its new forward, not straight at the lead, so it arcs while
            // turning.
            transform.position = OnGround(transform.position + transform.forward * step);
            m_travel = step / dt;
        }

        static Vector3 OnGround(Vector3 p)
        {
            float ground;
            // Without a ground height, the point keeps its own y.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out ground)) p.y = ground;
            return p;
        }

        // ---- Ship's helicopter and transfer ------------------------------------------

        public void RequestPickup(Player player)
        {
            Player p = player != null ? player : Player.m_localPlayer;
            if (m_heli == null || p == null) return;
            // A helicopter that is out cannot be sent for a passenger.
            if (!m_heli.IsDocked)
            {
                Tell(p, "The helicopter is busy.");
                return;
            }
            // Resetting the timer holds off a ship's automatic fetch for 3 seconds.
            m_autoTimer = 3f;
            m_heli.LaunchPassenger(p);
            Tell(p, "The helicopter is on its way.");
        }

        public void RequestWagonFetch()
        {
            // A requested fetch reports its failures aloud; the automatic one from Dispatch stays
            // quiet.
            TryFetch(false);
        }

        // Sends the docked helicopter for a caged animal of the nearest herd wagon in range.
        bool TryFetch(bool quiet)
        {
            if (m_heli == null) return false;
            if (!m_heli.IsDocked)
            {
                if (!quiet) Say("The helicopter is busy.");
                return false;
            }
            // Room counts the line and pending lift too, so a fetch never takes a cage already
            // promised.
            if (Room() <= 0)
            {
                if (!quiet) Say("No free cage in the " + DisplayName + ".");
                return false;
            }
            HerdTransport wagon = null;
            int slot = -1;
            float best = SkyherdPlugin.PickupRange.Value;
            for (int i = 0; i < s_pens.Count; i++)
            {
                HerdTransport pen = s_pens[i];
                // Only other active wagons are candidates.
                if (pen == null || pen == this || pen.Kind != HerdKind.Wagon || !pen.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(pen.transform.position, transform.position);
                int free = pen.LiftableSlot();
                // A wagon is chosen only when it is within range, nearer than the best so far and
                // has a liftable slot; equal distances go to the later wagon.
                if (d > best || free < 0) continue;
                best = d;
                wagon = pen;
                slot = free;
            }
            if (wagon == null)
            {
                if (!quiet) Say("No herd wagon with caged animals within range.");
                return false;
            }
            // These two fields lock the wagon's slot through LockedByShip and let BeginCarry
            // recognise the shown copy.
            m_fetchWagon = wagon;
            m_fetchSlot = slot;
            m_liftPending = true;
            m_autoTimer = 3f;
            // The helicopter is sent at the shown copy's Character; LiftableSlot has already
            // confirmed that it has one.
            m_heli.Launch(wagon.m_shown[slot].GetComponent<Character>());
            Say("The helicopter is fetching " + NameOf(wagon.m_slots[slot]) + " from the " + wagon.DisplayName + ".");
            return true;
        }

        // The lift took hold: the wagon's slot is emptied and saved.
        public void ClaimWagonLift()
        {
            HerdTransport wagon = m_fetchWagon;
            int slot = m_fetchSlot;
            // The fetch fields are cleared first, which unlocks the wagon's slot whether or not
            // the claim goes ahead.
            m_fetchWagon = null;
            m_fetchSlot = -1;
            // The wagon's slot is emptied only when this pen really carries the animal; BeginCarry
            // already took its shown copy away.
            if (wagon == null || m_carried == null || slot < 0 || slot >= wagon.CageCount) return;
            wagon.m_slots[slot] = default(HerdRecord);
            wagon.Save();
        }

        // The lift failed: the wagon keeps its animal.
        public void CancelWagonLift()
        {
            // The wagon's slot is unlocked and its record stays, so a later fetch can try it
            // again.
            m_fetchWagon = null;
            m_fetchSlot = -1;
        }

        // Moves caged animals, as many as fit, to the nearest other pen within TransferRange.
        public void TryTransfer()
        {
            // The search starts with TransferRange and shrinks it, so the nearest other pen of any
            // kind within range is chosen.
            float range = SkyherdPlugin.TransferRange.Value;
            HerdTransport other = null;
            for (int i = 0; i < s_pens.Count; i++)
            {
                HerdTransport pen = s_pens[i];
                if (pen == null || pen == this || !pen.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(pen.transform.position, transform.position);
                if (d <= range)
                {
                    range = d;
                    other = pen;
                }
            }
            if (other == null)
            {
                Say("No other pen within " + Num(SkyherdPlugin.TransferRange.Value) + " m.");
                return;
            }
            int moved = 0;
            bool any = false;
            for (int i = 0; i < CageCount; i++)
            {
                // Slots a ship is fetching from stay where they are.
                if (!m_slots[i].Occupied || LockedByShip(i)) continue;
                any = true;
                // The other pen's Room counts its line and pending lift, so promised cages are not
                // filled by a transfer.
                int to = other.Room() > 0 ? other.FreeSlot() : -1;
                // The first time the other pen is full the loop stops, and the rest stay here.
                if (to < 0) break;
                other.m_slots[to] = m_slots[i];
                other.ShowSlot(to);
                m_slots[i] = default(HerdRecord);
                HideSlot(i);
                moved++;
            }
            // When nothing was moved, the message tells an empty pen apart from a full
            // destination.
            if (!any)
            {
                Say("The " + DisplayName + " has no caged animals.");
                return;
            }
            if (moved == 0)
            {
                Say("No free cage in the " + other.DisplayName + ".");
                return;
            }
            // Both pens are saved only after at least one animal moved.
            Save();
            other.Save();
            Say("Moved " + moved + (moved == 1 ? " animal" : " animals") + " to " + other.DisplayName + ".");
        }

        // ---- Words -----------------------------------------------------------------

        public string DisplayName
        {
            get
            {
                Piece piece = GetComponent<Piece>();
                // The Piece's name, when set, takes precedence over the kind-based default.
                if (piece != null && !string.IsNullOrEmpty(piece.m_name)) return piece.m_name;
                return Kind == HerdKind.Wagon ? "Herd Wagon" : Kind == HerdKind.Knarr ? "Herd Knarr" : "Herd Drakkar";
            }
        }

        // Name and fuel; cages, line and helicopter; on a cage, its occupant and the use keys.
        public string HoverText(bool cage, int slot)
        {
            // Before the slots exist, the count reads 0 and the used-cage count is skipped.
            int count = m_slots != null ? CageCount : 0;
            string text = DisplayName + "  (fuel " + Whole(m_fuel) + "/" + Num(SkyherdPlugin.MaxFuel.Value) + ")\n"
                + "Cages " + (count > 0 ? Used() : 0) + "/" + count + " · " + (m_line != null ? m_line.Count : 0) + " in line · "
                + (m_heli != null ? "helicopter " + m_heli.Status : "no helicopter");
            // The cage line is added only for a valid slot.
            if (cage && slot >= 0 && slot < count)
            {
                text += "\nCage " + (slot + 1) + ": " + Describe(m_slots[slot]) + "\n[E] release  [Alt+E] stoke the boiler";
            }
            return text;
        }

        public void AnnounceStatus(Player player)
        {
            // The status line without the cage part goes to the given player.
            Tell(player, HoverText(false, -1));
        }

        // A centre message to the local player when within the helicopter's reach of the pen.
        public void Say(string text)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            // Messages reach the local player only within PickupRange + CommandRange of the pen;
            // others see nothing.
            float near = SkyherdPlugin.PickupRange.Value + SkyherdPlugin.CommandRange.Value;
            if (Vector3.Distance(local.transform.position, transform.position) > near) return;
            local.Message(MessageHud.MessageType.Center, text);
        }

        // A centre message to the acting player, or Say when there is none.
        void Tell(Player player, string text)
        {
            // A null player falls back to the range-limited Say.
            if (player != null) player.Message(MessageHud.MessageType.Center, text);
            else Say(text);
        }

        static string NameOf(HerdRecord record)
        {
            // A record without a name shows its prefab name.
            return string.IsNullOrEmpty(record.Name) ? record.Prefab : record.Name;
        }

        // "Bo (Boar, level 2, 20/20 hp)", or "empty".
        static string Describe(HerdRecord record)
        {
            if (!record.Occupied) return "empty";
            string stats = "level " + record.Level + ", " + Num(record.Health) + "/" + Num(record.MaxHealth) + " hp)";
            // The prefab leads when there is no custom name or the name equals the prefab; for
            // example, "Boar (level 1, 20/20 hp)".
            if (string.IsNullOrEmpty(record.Name) || record.Name == record.Prefab) return record.Prefab + " (" + stats;
            return record.Name + " (" + record.Prefab + ", " + stats;
        }

        // Fuel in whole units, rounded down.
        static int Whole(float value)
        {
            // The 0.001 margin keeps values like 2.9999 from showing as 2.
            return Mathf.FloorToInt(value + 0.001f);
        }

        static string Num(float value)
        {
            // At most one decimal is shown, with a dot in every culture; for example, 7.5 gives
            // "7.5" and 20 gives "20".
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}

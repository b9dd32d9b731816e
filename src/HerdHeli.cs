/*
 * Flies a kinematic transport craft through a per-frame state machine. Launch or LaunchPassenger
 * detaches it from its pad, and Update then steps it through LiftOff, FlyOut, Hoist, Carry, Lower,
 * Return and Land until Park parents it back to the pad as Docked. Initialize has to run first,
 * and a Pad must be set before any launch is accepted. FlyToward, Descend and HoverAt all write
 * the shared aim point, and Cruise puts targets at the configured height above ground or water.
 * The load is either an animal moved through the transport's carry calls or a player held by a
 * passenger link, and the payload helpers pick the link whenever one exists.
 */
using System;
using UnityEngine;

namespace Skyherd
{
    // The transport itself, flying. A state machine lifts it off its pad, flies it out to a tamed
    // animal (or ferries the player as a passenger), hoists the load on a sling, carries it to the
    // cage or boarding point, lowers it there and returns to dock. Flight is kinematic and follows
    // the terrain or water surface at the configured altitude.
    public class HerdHeli : MonoBehaviour
    {
        /// <summary>
        /// While this is null a launched craft hangs in place: Update returns before the state
        /// switch, though the rotor still spins.
        /// </summary>
        public HerdTransport Transport;
        /// <summary>
        /// Launch and LaunchPassenger refuse to start without it. It is also the parent while
        /// docked and the target of Return and Land.
        /// </summary>
        public Transform Pad;
        /// <summary>
        /// Park applies this only when its squared length is above 0.0001, so a zero vector leaves
        /// the current scale alone.
        /// </summary>
        public Vector3 ParkScale;      // the chopper's scale in the pad crib, so relaunch matches
        public Vector3 ParkPosition;   // the local resting position on the pad
        // Fuselage yaw correction: the model's nose axis is off from straight ahead, so both flight
        // facing and the parked pose add this yaw.
        public float YawOffset;
        /// <summary>
        /// Only Launch, LaunchPassenger, Enter and Park change this. Enter also zeroes m_stateTime.
        /// </summary>
        HeliState m_state;
        /// <summary>
        /// Set to null once the load is clipped on. From then on the carried animal is read through
        /// Transport, or the player through m_rider.
        /// </summary>
        Character m_target;
        Vector3 m_aim;                // the point being flown at, always eased from
        /// <summary>
        /// Seconds since the state was entered. It serves as the timeout clock (8 s or 6 s) and as
        /// the clock the winch timings are measured against.
        /// </summary>
        float m_stateTime;
        /// <summary>
        /// The rotor angle in degrees, kept in [0, 360). The speed below is in degrees per second.
        /// </summary>
        float m_rotor;
        float m_rotorSpeed;
        Transform m_rotorPart;        // the model's rotor mesh, if it has one
        LineRenderer m_sling;
        Light m_light;
        /// <summary>
        /// True from a successful clip-on until the load is set down. Park and OnDestroy use it to
        /// release a load that is still aboard.
        /// </summary>
        bool m_carried;
        /// <summary>
        /// Counts down each frame. An unforced pilot line is skipped while it is above zero.
        /// </summary>
        float m_pilotCooldown;
        /// <summary>
        /// Seconds the local player has stayed near the docked craft. Reset whenever that streak
        /// breaks.
        /// </summary>
        float m_idleTimer;
        bool m_winching;              // the sling is lifting them aboard
        bool m_payingOut;             // the sling is laying them down
        bool m_passenger;             // carrying a player as a passenger rather than a tamed animal
        HerdPassenger m_rider;        // the link lifting/delivering a passenger (null for animals)
        /// <summary>
        /// The m_stateTime value when the current winch-up or pay-out began. Both lerps measure
        /// their progress from it.
        /// </summary>
        float m_winchStart;
        /// <summary>
        /// The payload offset at the moment the winch started, used as the start of that lerp.
        /// </summary>
        Vector3 m_winchFrom;
        /// <summary>
        /// Set to the animal's position when FlyOut lines up, and Hoist hovers over it. Entering
        /// Lower replaces it with the delivery point.
        /// </summary>
        Vector3 m_dropPoint;
        /// <summary>
        /// Splits FlyOut into an approach phase and a descent phase.
        /// </summary>
        bool m_linedUp;

        public HeliState State { get { return m_state; } }
        public bool IsDocked { get { return m_state == HeliState.Docked; } }

        // What the transport is doing right now, in plain words.
        public string Status
        {
            get
            {
                switch (m_state)
                {
                    case HeliState.LiftOff: return "lifting off";
                    case HeliState.FlyOut:  return "flying out";
                    case HeliState.Hoist:   return "hoisting";
                    case HeliState.Carry:   return "carrying";
                    case HeliState.Lower:   return "lowering";
                    case HeliState.Return:  return "returning";
                    case HeliState.Land:    return "landing";
                    default:                return "on the pad";
                }
            }
        }

        // Find the rotor mesh, build the sling line and the searchlight, then park on the pad.
        public void Initialize()
        {
            // A depth-first search that also tests the root itself.
            m_rotorPart = FindChild(transform, "tripo_part_1");
            if (m_rotorPart == null)
            {
                // No named rotor mesh: take the child mesh that reaches highest.
                MeshFilter[] meshes = GetComponentsInChildren<MeshFilter>(true);
                // A mesh only qualifies if the top of its bounds is above 0.6. If none is,
                // m_rotorPart stays null and nothing spins.
                float best = 0.6f;
                for (int i = 0; i < meshes.Length; i++)
                {
                    MeshFilter mf = meshes[i];
                    // Skips missing meshes and any mesh on the craft's own root object.
                    if (mf == null || mf.sharedMesh == null || mf.gameObject == gameObject) continue;
                    // Compares each mesh's own local bounds, so a child's transform offset plays
                    // no part in which one is picked.
                    if (mf.sharedMesh.bounds.max.y > best)
                    {
                        best = mf.sharedMesh.bounds.max.y;
                        m_rotorPart = mf.transform;
                    }
                }
            }

            GameObject slingGo = new GameObject("Sling");
            slingGo.transform.SetParent(transform, false);
            slingGo.transform.localPosition = new Vector3(0f, -0.15f, 0f);
            m_sling = slingGo.AddComponent<LineRenderer>();
            // Positions are in world space, so the points SetSling passes are used as they are.
            m_sling.useWorldSpace = true;
            m_sling.positionCount = 2;
            m_sling.startWidth = 0.06f;
            m_sling.endWidth = 0.04f;
            // Each call returns a new copy of the shared line material, tinted with this colour.
            m_sling.sharedMaterial = HerdLines.Material(new Color(0.35f, 0.32f, 0.28f, 0.95f));
            // Stays hidden until a flight state draws it.
            m_sling.enabled = false;

            GameObject lightGo = new GameObject("Searchlight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(0f, -0.05f, 0f);
            m_light = lightGo.AddComponent<Light>();
            m_light.type = LightType.Spot;
            m_light.range = 18f;
            m_light.intensity = 1.1f;
            m_light.color = new Color(1f, 0.93f, 0.78f);
            m_light.shadows = LightShadows.None;
            // Update switches it on whenever the craft is not docked.
            m_light.enabled = false;

            // Starts the craft docked on the pad, with its parent, pose and scale set.
            Park();
        }

        // Fly out to fetch a tamed animal.
        public void Launch(Character animal)
        {
            // A request is dropped while already flying, so only one flight runs at a time.
            if (animal == null || m_state != HeliState.Docked || Pad == null) return;
            m_target = animal;
            m_carried = false;
            m_passenger = false;
            m_rider = null;
            m_winching = false;
            m_payingOut = false;
            m_linedUp = false;
            m_stateTime = 0f;
            // Seeds the aim at cruise height above the current spot, so the eased aim in FlyToward
            // begins by climbing instead of starting from an old point.
            m_aim = Cruise(transform.position);
            // Keeps the world pose but stops following the pad.
            transform.SetParent(null, true);
            m_state = HeliState.LiftOff;

            // Forced, so the launch line plays even during the chatter cooldown.
            PilotSay(QuotesLaunch, true);
        }

        // Ferry a player as a passenger: the same flight, but they ride the passenger link
        // instead of the cage.
        public void LaunchPassenger(Player player)
        {
            // Same guards as Launch. No launch line is spoken here.
            if (player == null || m_state != HeliState.Docked || Pad == null) return;
            m_target = player;
            m_carried = false;
            // Set from the start, so no fuel is used and DeliveryPoint returns the boarding point.
            m_passenger = true;
            m_rider = null;
            m_winching = false;
            m_payingOut = false;
            m_linedUp = false;
            m_stateTime = 0f;
            m_aim = Cruise(transform.position);
            transform.SetParent(null, true);
            m_state = HeliState.LiftOff;
        }

        void Update()
        {
            float dt = Time.deltaTime;

            bool flying = m_state != HeliState.Docked;
            // The spin targets are 1080 deg/s in flight and 160 deg/s docked. Spin-up runs at 700
            // deg/s² and spin-down at 220, so going from 160 to 1080 takes about 1.3 s and coming
            // back takes about 4.2 s.
            float spin = flying ? 1080f : 160f;
            m_rotorSpeed = Mathf.MoveTowards(m_rotorSpeed, spin, dt * (flying ? 700f : 220f));
            m_rotor = Mathf.Repeat(m_rotor + m_rotorSpeed * dt, 360f);
            if (m_rotorPart != null) m_rotorPart.localRotation = Quaternion.Euler(0f, m_rotor, 0f);

            if (m_light != null) m_light.enabled = flying;

            if (m_pilotCooldown > 0f) m_pilotCooldown -= dt;

            // A docked craft, or a flying craft with no Transport, only keeps the sling hidden. A
            // docked craft can also chat.
            if (!flying || Transport == null)
            {
                // Docked: the pilot may chat when a player is close by.
                if (!flying) TickIdle(dt);
                SetSling(false, Vector3.zero);
                return;
            }

            // Fuel is used only on animal flights.
            if (!m_passenger) Transport.ConsumeFuel(dt);
            m_stateTime += dt;

            switch (m_state)
            {
                case HeliState.LiftOff:
                    // Climbs to cruise height above the pad. The flight moves on once it is within
                    // 1.2 units, or after 8 s.
                    FlyToward(Cruise(Pad.position), dt, false);
                    if (CloseTo(Cruise(Pad.position), 1.2f) || m_stateTime > 8f)
                        Enter(HeliState.FlyOut);
                    break;

                case HeliState.FlyOut:
                {
                    // Checked every frame of the approach. A dead target turns the craft home.
                    if (!AnimalAlive(m_target))
                    {
                        // It died on the way: come back empty
                        if (Transport != null) Transport.CancelWagonLift();
                        Transport.Say("The animal is gone. Coming home.");
                        Enter(HeliState.Return);
                        break;
                    }
                    Vector3 tp = m_target.transform.position;
                    // Horizontal distance only, so the animal's height does not matter.
                    float range = Horizontal(tp);
                    if (!m_linedUp)
                    {
                        FlyToward(Cruise(tp), dt, false);
                        PayLine(tp + Vector3.up * 0.8f);
                        // Lines up at under 4 units, or at under 10 once 8 s have passed. For
                        // example, 7 units away after 9 s lines up. Zeroing the clock gives the
                        // descent its own 8 s timeout.
                        if (range < 4f || (range < 10f && m_stateTime > 8f))
                        {
                            m_linedUp = true;
                            // Fixed here: if the animal wanders later, the hover point stays put
                            // while the line still tracks the animal.
                            m_dropPoint = tp;
                            m_stateTime = 0f;
                        }
                    }
                    else
                    {
                        // Hovers 5.5 units above the drop point's own height, not above the
                        // terrain.
                        Vector3 over = new Vector3(m_dropPoint.x, m_dropPoint.y + 5.5f, m_dropPoint.z);
                        Descend(over, dt);
                        PayLine(tp + Vector3.up * 0.8f);
                        // Moves on when within 1.2 units vertically, or after 8 s.
                        if (Mathf.Abs(transform.position.y - over.y) < 1.2f || m_stateTime > 8f) Enter(HeliState.Hoist);
                    }
                    break;
                }

                case HeliState.Hoist:
                {
                    // Before clip-on the target is checked. Afterwards m_target is null, so the
                    // next check looks at the animal held by the transport instead.
                    if (!m_winching && !AnimalAlive(m_target))
                    {
                        Transport.CancelWagonLift();
                        Transport.Say("The sling came back empty.");
                        Enter(HeliState.Return);
                        break;
                    }
                    // A passenger is never checked this way.
                    if (m_winching && !m_passenger && !AnimalAlive(Transport.CarriedAnimal))
                    {
                        Transport.StowCarry();
                        Transport.CancelWagonLift();
                        m_winching = false;
                        m_carried = false;
                        Enter(HeliState.Return);
                        break;
                    }
                    Vector3 over = new Vector3(m_dropPoint.x, m_dropPoint.y + 5.5f, m_dropPoint.z);
                    // The rise stays 0 until the winch starts, then grows linearly over 4.6 s. The
                    // hover point climbs from the drop hover toward cruise height, reaching
                    // halfway 2.3 s into the winch.
                    float rise = m_winching ? Mathf.Clamp01((m_stateTime - m_winchStart) / 4.6f) : 0f;
                    HoverAt(Vector3.Lerp(over, Cruise(over), rise), dt);

                    if (!m_winching)
                    {
                        // Lower the sling onto the animal, hold it, then clip on and hoist
                        Vector3 animalPoint = m_target.transform.position + Vector3.up * 0.6f;
                        SetSling(true, animalPoint);
                        // The sling rests on the target for 0.8 s before any attach attempt.
                        if (m_stateTime >= 0.8f)
                        {
                            // A Player sent through Launch also ends up on the passenger link
                            // here.
                            if (m_target is Player)
                            {
                                // A player rides the passenger link instead of the cage.
                                m_rider = HerdPassenger.Attach((Player)m_target, transform);
                                m_passenger = true;
                                m_carried = true;
                                m_winching = true;
                                m_winchStart = m_stateTime;
                                // The winch begins from wherever the link has placed the rider.
                                m_winchFrom = m_rider.WorldOffset;
                                m_target = null;
                            }
                            else
                            {
                                // Retried every frame. Any result other than Done or Failed tries
                                // again next frame until m_stateTime passes 6 s.
                                CarryResult attach = Transport.BeginCarry(m_target);
                                if (attach == CarryResult.Done)
                                {
                                    Transport.ClaimWagonLift();
                                    m_carried = true;
                                    m_winching = true;
                                    m_winchStart = m_stateTime;
                                    m_winchFrom = Transport.CarryOffset;
                                    m_target = null;
                                }
                                else if (attach == CarryResult.Failed || m_stateTime > 6f)
                                {
                                    Transport.CancelWagonLift();
                                    Transport.Say("The sling could not take hold. Coming home.");
                                    Enter(HeliState.Return);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Uses the same 4.6 s window as the rise, smoothed, so the load is drawn
                        // up while the craft climbs. A passenger hangs 2.4 units below, and an
                        // animal at the transport's hang offset.
                        float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((m_stateTime - m_winchStart) / 4.6f));
                        Vector3 hang = m_passenger ? Vector3.down * 2.4f : Transport.CarryHangOffset;
                        SetPayload(Vector3.Lerp(m_winchFrom, hang, eased));
                        SetSling(true, PayloadPoint());
                        // Reaches exactly 1 once the clamp hits 1, which ends the hoist.
                        if (eased >= 1f)
                        {
                            m_winching = false;
                            Enter(HeliState.Carry);
                        }
                    }
                    break;
                }

                case HeliState.Carry:
                {
                    // Recomputed every frame, so a moving cage or boarding point is followed.
                    Vector3 delivery = DeliveryPoint();
                    // Flies at 75% speed while loaded.
                    FlyToward(Cruise(delivery), dt, true);
                    SetSling(true, PayloadPoint());
                    // Starts lowering within 2.5 units horizontally of the delivery point.
                    if (Horizontal(delivery) < 2.5f) Enter(HeliState.Lower);
                    break;
                }

                case HeliState.Lower:
                {
                    Vector3 delivery = DeliveryPoint();
                    // Hovers 8 units above the delivery point, higher than the 5.5-unit hoist
                    // hover.
                    Vector3 over = new Vector3(delivery.x, delivery.y + 8f, delivery.z);
                    if (!m_payingOut)
                    {
                        Descend(over, dt);
                        SetSling(true, PayloadPoint());
                        // Starts paying out within 1.4 units, or after 8 s. The current offset is
                        // captured as the start of the lerp.
                        if (Vector3.Distance(transform.position, over) < 1.4f || m_stateTime > 8f)
                        {
                            m_payingOut = true;
                            m_winchStart = m_stateTime;
                            m_winchFrom = PayloadOffset();
                        }
                    }
                    else
                    {
                        HoverAt(over, dt);
                        // Pay-out takes 3.6 s. The end offset, delivery minus craft position, is
                        // recomputed each frame, so the load ends at the delivery point even while
                        // the craft is still settling. From 8 units up it is about (0, -8, 0).
                        float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((m_stateTime - m_winchStart) / 3.6f));
                        SetPayload(Vector3.Lerp(m_winchFrom, delivery - transform.position, eased));
                        SetSling(true, PayloadPoint());
                        if (eased >= 1f)
                        {
                            // A passenger is dropped 0.4 units above the delivery point. An animal
                            // is handed back to the transport.
                            if (m_passenger && m_rider != null)
                            {
                                m_rider.Drop(delivery + Vector3.up * 0.4f);
                                m_rider = null;
                                m_passenger = false;
                            }
                            else Transport.StowCarry();
                            m_carried = false;
                            m_payingOut = false;
                            // Forced, so it plays despite the cooldown.
                            PilotSay(QuotesDone, true);
                            Enter(HeliState.Return);
                        }
                    }
                    break;
                }

                case HeliState.Return:
                    SetSling(false, Vector3.zero);
                    // There is no timeout here: Return ends only once it is within 2.5 units
                    // horizontally of the pad.
                    FlyToward(Cruise(Pad.position), dt, false);
                    if (Horizontal(Pad.position) < 2.5f) Enter(HeliState.Land);
                    break;

                case HeliState.Land:
                    SetSling(false, Vector3.zero);
                    // Aims straight at the pad, not at cruise height. It parks within 0.8 units or
                    // after 6 s, and Park snaps the pose.
                    FlyToward(Pad.position, dt, false);
                    if (Vector3.Distance(transform.position, Pad.position) < 0.8f || m_stateTime > 6f) Park();
                    break;
            }
        }

        /// <summary>
        /// Moves to a new state, zeroes the state clock and queues the state's pilot line. These
        /// lines are unforced, so they are subject to the cooldown.
        /// </summary>
        void Enter(HeliState state)
        {
            // Keeps the previous state so the Return line can depend on where the flight came
            // from.
            HeliState from = m_state;
            m_state = state;
            m_stateTime = 0f;
            if (state == HeliState.Hoist) PilotSay(QuotesHoist);
            else if (state == HeliState.Carry) PilotSay(QuotesCarry);
            else if (state == HeliState.Lower)
            {
                // Clears pay-out so Lower always begins with the descent phase.
                m_payingOut = false;
                m_dropPoint = DeliveryPoint();
                PilotSay(QuotesDrop);
            }
            else if (state == HeliState.Return && from != HeliState.Carry) PilotSay(QuotesMiss);
        }

        /// <summary>
        /// Docks the craft. A load still aboard is released first: a passenger 0.4 units above the
        /// boarding point, or an animal stowed by the transport.
        /// </summary>
        void Park()
        {
            if (m_carried && Transport != null)
            {
                if (m_passenger && m_rider != null)
                {
                    m_rider.Drop(Transport.BoardingPoint() + Vector3.up * 0.4f);
                    m_rider = null;
                    m_passenger = false;
                }
                else Transport.StowCarry();
                m_carried = false;
                PilotSay(QuotesDone, true);
            }
            m_state = HeliState.Docked;
            m_target = null;
            m_winching = false;
            m_payingOut = false;
            SetSling(false, Vector3.zero);
            // With no pad the craft stays where it is, unparented, but counts as docked.
            if (Pad == null) return;

            // SetParent with false keeps local values, so the lines after it set the pose relative
            // to the pad.
            transform.SetParent(Pad, false);
            transform.localPosition = ParkPosition;
            transform.localRotation = Quaternion.Euler(0f, YawOffset, 0f);
            if (ParkScale.sqrMagnitude > 0.0001f) transform.localScale = ParkScale;
        }

        /// <summary>
        /// No transport gives the pad position, or the craft's own position. A passenger gives the
        /// boarding point. An animal gives the cage point when CarryCagePoint returns true, and the
        /// boarding point otherwise.
        /// </summary>
        Vector3 DeliveryPoint()
        {
            if (Transport == null) return Pad != null ? Pad.position : transform.position;
            if (m_passenger) return Transport.BoardingPoint();
            Vector3 cage;
            return Transport.CarryCagePoint(out cage) ? cage : Transport.BoardingPoint();
        }

        // Straight down, settling: the comedown into a hoist or a paying-out lower.
        void Descend(Vector3 aim, float dt)
        {
            m_aim = aim;
            // Each axis moves up to speed×dt independently, so a diagonal move covers more ground.
            // At speed 10 and dt 0.1 that is up to 1 unit per axis, or about 1.73 in total.
            float speed = SkyherdPlugin.FlightSpeed.Value * dt;
            Vector3 p = transform.position;
            p.x = Mathf.MoveTowards(p.x, aim.x, speed);
            p.y = Mathf.MoveTowards(p.y, aim.y, speed);
            p.z = Mathf.MoveTowards(p.z, aim.z, speed);
            Face(new Vector3(aim.x - transform.position.x, 0f, aim.z - transform.position.z), dt);
            transform.position = p;
        }

        /// <summary>
        /// Moves at flight speed toward an eased aim. The ease factor 1−e^(−1.3·dt) closes half the
        /// remaining gap in about 0.53 s whatever the frame rate.
        /// </summary>
        void FlyToward(Vector3 aim, float dt, bool carrying)
        {
            // The aim point eases toward its new target instead of jumping: a flight that names a
            // fresh landing spot never snaps its heading there.
            m_aim = Vector3.Lerp(m_aim, aim, 1f - Mathf.Exp(-dt * 1.3f));

            float speed = SkyherdPlugin.FlightSpeed.Value * (carrying ? 0.75f : 1f);
            Vector3 p = Vector3.MoveTowards(transform.position, m_aim, speed * dt);
            Face(m_aim - transform.position, dt);
            transform.position = p;
        }

        // Ease toward a point and hold over it.
        void HoverAt(Vector3 aim, float dt)
        {
            m_aim = aim;
            // Eases at rate 3, closing half the gap in about 0.23 s. It slows as it nears the
            // point and never overshoots.
            Vector3 p = Vector3.Lerp(transform.position, aim, 1f - Mathf.Exp(-dt * 3f));
            Face(aim - transform.position, dt);
            transform.position = p;
        }

        /// <summary>
        /// Turns yaw only, at up to 140 degrees per second. The model correction is applied after
        /// the look direction.
        /// </summary>
        void Face(Vector3 toAim, float dt)
        {
            // Flattened, so the hull never pitches toward a higher or lower aim.
            toAim.y = 0f;
            // An aim under 0.2 units away horizontally keeps the current heading, so hovering does
            // not spin the hull.
            if (toAim.sqrMagnitude < 0.04f) return;
            Quaternion want = Quaternion.LookRotation(toAim.normalized, Vector3.up) * Quaternion.Euler(0f, YawOffset, 0f);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, 140f * dt);
        }

        Vector3 Cruise(Vector3 over)
        {
            // Ignores the input's height and places the point at the configured altitude above the
            // surface below it.
            return new Vector3(over.x, Surface(over) + SkyherdPlugin.FlightAltitude.Value, over.z);
        }

        /// <summary>
        /// Starts from p.y and uses the ground height when the lookup succeeds. It then raises the
        /// result to the water level, so over water the craft keeps its altitude above the surface.
        /// With no ZoneSystem, p.y comes back unchanged.
        /// </summary>
        static float Surface(Vector3 p)
        {
            float ground = p.y;
            if (ZoneSystem.instance != null)
            {
                float h;
                if (ZoneSystem.instance.GetGroundHeight(p, out h)) ground = h;
                ground = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            }
            return ground;
        }

        float Horizontal(Vector3 world)
        {
            Vector3 d = world - transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        bool CloseTo(Vector3 world, float radius)
        {
            // Inclusive: a point exactly on the radius counts as close.
            return Vector3.Distance(transform.position, world) <= radius;
        }

        // An animal carrying a herd mark counts as alive; any other must not be dead.
        static bool AnimalAlive(Character animal)
        {
            if (animal == null || animal.gameObject == null) return false;
            if (animal.GetComponent<HerdMark>() != null || animal.GetComponentInParent<HerdMark>() != null) return true;
            return !animal.IsDead();
        }

        Vector3 SlingEnd()
        {
            // Ends 0.6 units above the carried animal. With no animal it hangs 2 units below the
            // craft.
            if (Transport != null && Transport.CarriedAnimal != null)
                return Transport.CarriedAnimal.transform.position + Vector3.up * 0.6f;
            return transform.position + Vector3.down * 2f;
        }

        Vector3 PayloadOffset()
        {
            // The passenger link takes precedence over the transport's carry offset, in the same
            // order that SetPayload uses.
            if (m_rider != null) return m_rider.WorldOffset;
            return Transport != null ? Transport.CarryOffset : Vector3.zero;
        }

        void SetPayload(Vector3 offset)
        {
            if (m_rider != null) m_rider.WorldOffset = offset;
            else if (Transport != null) Transport.MoveCarry(offset);
        }

        Vector3 PayloadPoint()
        {
            // A rider's sling point is 0.9 units above them.
            if (m_rider != null) return m_rider.transform.position + Vector3.up * 0.9f;
            return SlingEnd();
        }

        // The winch line: a straight line from under the hoist to the given end.
        void SetSling(bool on, Vector3 end)
        {
            if (m_sling == null) return;
            m_sling.enabled = on;
            if (!on) return;
            // The start is re-read from the craft's position, so the line must be refreshed every
            // frame to follow it.
            m_sling.SetPosition(0, transform.position + Vector3.down * 0.2f);
            m_sling.SetPosition(1, end);
        }

        void PayLine(Vector3 animalPoint)
        {
            // The line pays out toward the animal as it comes within range
            float range = Horizontal(animalPoint);
            // Beyond 22 units horizontally the line stays reeled in.
            if (range > 22f) { SetSling(false, Vector3.zero); return; }
            Vector3 pilot = transform.position + Vector3.down * 0.4f;
            // Maps range 22→0 and 3.2→1. At 12.6 units the payout is (22−12.6)/18.8 = 0.5, so
            // after smoothing the end sits halfway between a point 2.4 units below the craft and
            // the animal.
            float payout = Mathf.InverseLerp(22f, 3.2f, range); // 0 = still reeled in, 1 = fully out
            Vector3 middle = Vector3.Lerp(pilot + Vector3.down * 2f, animalPoint, Mathf.SmoothStep(0f, 1f, payout));
            SetSling(true, middle);
        }

        static Transform FindChild(Transform parent, string childName)
        {
            // Depth-first: the first match in child order is returned, and deeper matches are
            // missed once an earlier branch hits.
            if (parent.name == childName) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform hit = FindChild(parent.GetChild(i), childName);
                if (hit != null) return hit;
            }
            return null;
        }

        void OnDestroy()
        {
            // A rider is dropped where they hang. Otherwise a clipped-on animal is handed back to
            // the transport.
            if (m_rider != null)
            {
                m_rider.Drop(m_rider.transform.position);
                m_rider = null;
            }
            else if (m_carried && Transport != null) Transport.StowCarry();
        }

        // ---- Flavor chatter: the pilot's lines ------------------------------------
        // Fired at flight milestones, plus a rare line while docked when the local player is close.
        static readonly string[] QuotesLaunch = new string[]
        {
            "Laugh it up, fuzzball. Just get in the cage before I drop you in the Swamp.",
            "Get that squealing pig in the wagon! I'm burning premium Surtling fuel hovering here!",
            "Don't look at me like that, kid. I'm a pilot, not a zookeeper.",
            "We've got company! Get those animals loaded before those flying bug things swarm us.",
            "You want me to drop a Lox into a wooden cart? What do I look like, a miracle worker?",
            "Boring conversation anyway. Chewie, secure the boar pen and let's get out of here.",
            "Never tell me the drop odds! I can thread this wolf right through the wagon hatch.",
            "Don't get cocky, pig! You're going in the wagon whether you like it or not.",
        };
        /// <summary>
        /// Spoken on entering Hoist.
        /// </summary>
        static readonly string[] QuotesHoist = new string[]
        {
            "I don't care if it's a two-star Lox! Hook the straps under its belly and stand clear!",
            "Who's scruffy-looking? Have you seen this wolf? It's shedding all over my cargo hook.",
            "You said you tamed it! Then why is it trying to bite my landing skids?!",
            "Chewie, lower the cage. No, the big cage. This thing looks like a Bantha that skipped a haircut.",
            "That's a lot of teeth. Reminds me of a Trandoshan, only furrier. Put it in the reinforced cart.",
            "Good against a Greydwarf is one thing, but good against a cranky boar? Drop the net!",
            "I know, I know, they're your pets. Just keep them from chewing through the hoist cable.",
            "Watch the horns! Watch the horns! You scratch my paint, the transport fee doubles!"
        };
        /// <summary>
        /// Spoken on entering Carry.
        /// </summary>
        static readonly string[] QuotesCarry = new string[]
        {
            "I charge extra for live cargo. Especially when it smells like wet neck-tail.",
            "Hold her steady! If this Lox shifts its weight, we're going down in the Plains!",
            "I'm telling you, this winch can't take another Lox! The stabilizers are whining!",
            "Easy with the winch! You're gonna make the wolf spacesick before we even hit the dirt.",
            "Look, I've hauled Rathtars that were better behaved than your tamed wolves.",
            "Look at the size of that thing! It's gonna need two carts and a lot of turnip paste to stay calm.",
            "I've flown from one side of this realm to the other, and I've never seen anything as stubborn as a Valheim boar.",
            "If they get loose in the wagon, I'm not turning this chopper around. That's your problem.",
            "Chewie, lock down the rear stabilizers. This two-star is kicking like a cornered Gundark."
        };
        /// <summary>
        /// Spoken on entering Lower.
        /// </summary>
        static readonly string[] QuotesDrop = new string[]
        {
            "What a piece of junk... and I'm talking about your wagon. I hope those wooden bars hold.",
            "It's not my fault the boar threw up on the cart! Maybe don't feed it cloudberries before a flight!",
            "You owe me a new cargo net. That big lizard-cow thing chewed right through the starboard rigging.",
            "I take orders from one person: me. But I'll lower the crate if you get that barking beast out of my ear."
        };
        /// <summary>
        /// Forced on delivery, and also when Park releases a load still aboard.
        /// </summary>
        static readonly string[] QuotesDone = new string[]
        {
            "Job's done. Cargo is caged. Now, let's talk about my hazard pay for dealing with the smell."
        };
        /// <summary>
        /// Spoken on entering Return from any state other than Carry.
        /// </summary>
        static readonly string[] QuotesMiss = new string[]
        {
            "You said you tamed it! Then why is it trying to bite my landing skids?!",
            "Good against a Greydwarf is one thing, but good against a cranky boar? Drop the net!"
        };
        /// <summary>
        /// The docked chatter pool, drawn on by TickIdle.
        /// </summary>
        static readonly string[] QuotesIdle = new string[]
        {
            "Don't look at me like that, kid. I'm a pilot, not a zookeeper.",
            "What a piece of junk... and I'm talking about your wagon. I hope those wooden bars hold.",
            "I charge extra for live cargo. Especially when it smells like wet neck-tail.",
            "I've flown from one side of this realm to the other, and I've never seen anything as stubborn as a Valheim boar.",
            "I take orders from one person: me. But I'll lower the crate if you get that barking beast out of my ear."
        };

        void TickIdle(float dt)
        {
            // Any break in the conditions resets the timer, so a line needs 70 s of unbroken
            // nearness within 22 units.
            if (!CanSpeak() || Player.m_localPlayer == null) { m_idleTimer = 0f; return; }
            if (Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) > 22f) { m_idleTimer = 0f; return; }
            m_idleTimer += dt;
            if (m_idleTimer >= 70f)
            {
                m_idleTimer = 0f;
                PilotSay(QuotesIdle);
            }
        }

        bool CanSpeak()
        {
            // Only the wagon kind has a pilot, and the config setting can switch the voice off.
            return Transport != null && Transport.Kind == HerdKind.Wagon && SkyherdPlugin.PilotVoice != null && SkyherdPlugin.PilotVoice.Value;
        }

        void PilotSay(string[] pool, bool force = false)
        {
            // Checking CanSpeak here also guarantees Transport is non-null for the distance check
            // below.
            if (!CanSpeak() || pool == null || pool.Length == 0) return;
            // Forced lines skip this check but still restart the 6 s cooldown.
            if (!force && m_pilotCooldown > 0f) return;
            string text = pool[UnityEngine.Random.Range(0, pool.Length)];
            m_pilotCooldown = 6f;
            // The bubble sits at least 2.4 units up, or higher on a large craft: a world y-scale
            // of 8 gives 3.6.
            Vector3 offset = Vector3.up * Mathf.Max(2.4f, 0.45f * transform.lossyScale.y);
            if (Chat.instance != null) Chat.instance.SetNpcText(gameObject, offset, 70f, 6.5f, "Herd Pilot", text, false);

            // The local player also gets the line on screen when near the chopper or the transport.
            Player local = Player.m_localPlayer;
            if (local == null) return;
            bool nearHeli = Vector3.Distance(transform.position, local.transform.position) < 80f;
            bool nearTransport = Vector3.Distance(Transport.transform.position, local.transform.position) < 45f;
            if (nearHeli || nearTransport)
                local.Message(MessageHud.MessageType.TopLeft, "<color=#FFD760>Herd Pilot:</color> \"" + text + "\"", 0, null, false);
        }

    }
}

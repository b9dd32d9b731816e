/*
 * Binds every setting of the herd plugin into the BepInEx config file and runs a few one-time
 * migrations, each of which rewrites an older stored value and then sets its own flag entry so it
 * never runs again. When the master switch is on, Awake initializes the herd pieces, installs two
 * Harmony patches and may start the scale page. Each frame, Update advances SkyherdPiece and
 * SkyherdWeb and then reads the keys. Key presses go to the nearest HerdTransport in range: the
 * follow key to a wagon, the pickup and fetch keys to a ship, and the mark key, with or without
 * modifiers, to any pen. OnGUI shows a one-line status for a pen within 28 metres, and OnDestroy
 * stops the page and then shuts the pieces down.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Skyherd
{
    /// <summary>
    /// Entry point. Binds the configuration, sets up the herd pieces and the scale page,
    /// and turns key presses into commands for the nearest herd wagon or ship.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.dfghub.dfghub", BepInDependency.DependencyFlags.HardDependency)]
    public class SkyherdPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID for both patchers created in Awake.
        /// </summary>
        public const string PluginGUID = "com.elvotia.skyherd";
        public const string PluginName = "Skyherd";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Assigned in Awake. Anything that logs before Awake runs would find it null.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Kept static so the static SaveConfig can write the file from anywhere once Awake has
        /// stored it.
        /// </summary>
        private static ConfigFile s_config;

        /// <summary>
        /// Update and OnGUI test this for null as well as for false, so neither does anything
        /// before Awake has bound it.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyCode> MarkKey;
        public static ConfigEntry<KeyCode> FollowToggleKey;
        public static ConfigEntry<KeyCode> PickupKey;
        public static ConfigEntry<KeyCode> FetchWagonKey;
        public static ConfigEntry<bool> FetchWagonCages;

        public static ConfigEntry<float> HelicopterLength;
        public static ConfigEntry<float> HelicopterYaw;
        public static ConfigEntry<float> HeliHeight;
        public static ConfigEntry<float> FlightAltitude;
        public static ConfigEntry<float> FlightSpeed;
        public static ConfigEntry<float> FuelPerSecond;
        public static ConfigEntry<float> MinFuelToLaunch;
        public static ConfigEntry<float> MaxFuel;
        public static ConfigEntry<float> CoalFuel;
        public static ConfigEntry<float> WoodFuel;
        public static ConfigEntry<bool> PilotVoice;

        public static ConfigEntry<float> CommandRange;
        /// <summary>
        /// Besides the helicopter's reach, HandleKeys uses this as the search radius for the pickup
        /// and fetch keys, so a ship far outside CommandRange can still answer them.
        /// </summary>
        public static ConfigEntry<float> PickupRange;
        public static ConfigEntry<float> SweepRadius;
        public static ConfigEntry<float> TransferRange;
        public static ConfigEntry<float> CaptiveScale;
        public static ConfigEntry<float> CaptiveLift;

        public static ConfigEntry<float> FollowSpeed;
        public static ConfigEntry<float> SprintSpeed;
        public static ConfigEntry<float> TurnSpeed;
        public static ConfigEntry<float> StopDistance;
        public static ConfigEntry<bool> AllowTeleportCatchup;
        public static ConfigEntry<float> TeleportDistance;
        public static ConfigEntry<bool> UseLox;
        public static ConfigEntry<float> LoxForwardSign;
        public static ConfigEntry<float> WagonYaw;
        public static ConfigEntry<float> MuleScale;
        public static ConfigEntry<float> MuleYaw;
        public static ConfigEntry<float> MuleGap;
        public static ConfigEntry<float> MuleSide;
        public static ConfigEntry<float> HitchAngle;
        public static ConfigEntry<int> WagonCages;
        public static ConfigEntry<int> KnarrCages;
        public static ConfigEntry<int> DrakkarCages;
        public static ConfigEntry<float> WagonScale;
        public static ConfigEntry<float> CageScale;
        public static ConfigEntry<float> CageSlide;
        public static ConfigEntry<float> CageForward;
        public static ConfigEntry<float> CageLift;
        // Cages on the herd ship are sized and placed on their own.
        // The same model on a wagon is far smaller than on a deck.
        public static ConfigEntry<float> ShipCageScale;
        public static ConfigEntry<float> ShipCageSlide;
        public static ConfigEntry<float> ShipCageForward;
        public static ConfigEntry<float> ShipCageLift;
        public static ConfigEntry<float> KnarrLength;
        public static ConfigEntry<float> DrakkarLength;
        public static ConfigEntry<float> ShipYaw;
        public static ConfigEntry<bool> EnableWebGui;
        public static ConfigEntry<int> WebPort;

        /// <summary>
        /// Does nothing until Awake has stored the config. Each migration calls it right after
        /// setting its flag, so the rewritten value and the flag reach the file together.
        /// </summary>
        public static void SaveConfig()
        {
            if (s_config != null)
            {
                s_config.Save();
            }
        }

        /// <summary>
        /// Directory the DLL was loaded from. Custom models go here.
        /// </summary>
        public static string PluginDir
        {
            get
            {
                // A null directory, as for a root path, becomes an empty string, so callers need
                // no null check before combining paths.
                return Path.GetDirectoryName(typeof(SkyherdPlugin).Assembly.Location) ?? "";
            }
        }

        private void Awake()
        {
            Log = Logger;
            s_config = Config;

            // Bind returns the value already stored in the file when the entry exists. The default
            // only fills a new entry, which is why the migrations below must rewrite old values by
            // hand.
            Enabled = Config.Bind("1 - General", "Enabled", true, "Master switch.");

            MarkKey = Config.Bind("1 - General", "MarkKey", KeyCode.H,
                "Look at a tamed animal and press this to mark it. Alt+key sweeps nearby tames. Shift+key moves cages to the nearest other pen.");
            FollowToggleKey = Config.Bind("1 - General", "FollowToggleKey", KeyCode.V,
                "Toggle the nearest herd wagon between follow and stay. Shift+F does the same.");
            PickupKey = Config.Bind("1 - General", "PickupKey", KeyCode.G,
                "Call the nearest herd ship's helicopter. It flies to you and sets you on the deck.");
            FetchWagonKey = Config.Bind("1 - General", "FetchWagonKey", KeyCode.N,
                "Send the nearest herd ship's helicopter to lift animals out of the wagon cages.");
            FetchWagonCages = Config.Bind("3 - Animals", "FetchWagonCages", true,
                "When on, the ship's helicopter lifts animals out of a herd wagon's cages on its own. N sends it now.");

            HelicopterLength = Config.Bind("2 - Helicopter", "HelicopterLength", 6f,
                "Longest axis of the helicopter, in metres.");
            HeliHeight = Config.Bind("2 - Helicopter", "HeliHeight", 0f,
                "Metres to raise the parked helicopter after its skids sit on the pad. Negative lowers it.");
            HelicopterYaw = Config.Bind("2 - Helicopter", "HelicopterYaw", 90f,
                "Yaw offset so the nose points along the flight path. The raw model faces -X.");
            FlightAltitude = Config.Bind("2 - Helicopter", "FlightAltitude", 16f,
                "Metres above the ground or the sea while flying.");
            FlightSpeed = Config.Bind("2 - Helicopter", "FlightSpeed", 8f,
                "Flight speed in metres per second.");
            // The flag is what makes this run once. For example, a stored speed of 12 becomes 8
            // and the flag turns true, so a player who later sets 12 again keeps it.
            ConfigEntry<bool> slowedFlag = Config.Bind("2 - Helicopter", "FlightSlowed", false,
                "Set once, after the helicopter's cruise speed was lowered so a lift is easier to follow.");
            if (!slowedFlag.Value)
            {
                // Lowers an old, faster speed. A speed below 11.5 is kept.
                if (FlightSpeed.Value >= 11.5f)
                {
                    FlightSpeed.Value = 8f;
                }

                slowedFlag.Value = true;
                SaveConfig();
            }

            FuelPerSecond = Config.Bind("2 - Helicopter", "FuelPerSecond", 1f,
                "Fuel burned each second the helicopter is off the pad.");
            MinFuelToLaunch = Config.Bind("2 - Helicopter", "MinFuelToLaunch", 8f,
                "Fuel required before a lift can start. A trip already in the air finishes.");
            MaxFuel = Config.Bind("2 - Helicopter", "MaxFuel", 100f,
                "Boiler capacity.");
            CoalFuel = Config.Bind("2 - Helicopter", "CoalFuel", 25f, "Fuel gained from one coal.");
            WoodFuel = Config.Bind("2 - Helicopter", "WoodFuel", 5f,
                "Fuel gained from one wood or round log.");
            PilotVoice = Config.Bind("2 - Helicopter", "PilotVoice", true,
                "The wagon helicopter's pilot talks during a lift, and mutters while you stand beside the pad.");

            CommandRange = Config.Bind("3 - Animals", "CommandRange", 40f,
                "How close you must be to a pen to mark, sweep, or transfer.");
            PickupRange = Config.Bind("3 - Animals", "PickupRange", 200f,
                "How far from the pen the helicopter will fly, for an animal, a wagon cage, or a player calling for a pickup.");
            // Raises a reach of 70 or less once. A longer reach is kept.
            ConfigEntry<bool> raisedRange = Config.Bind("3 - Animals", "PickupRangeRaised", false,
                "Set once, after the helicopter's reach was raised.");
            // For example, a stored reach of 50 becomes 200, while 120 stays 120. After the flag
            // is set, any value the player chooses is left alone.
            if (!raisedRange.Value)
            {
                if (PickupRange.Value <= 70f)
                {
                    PickupRange.Value = 200f;
                }

                raisedRange.Value = true;
                SaveConfig();
            }

            SweepRadius = Config.Bind("3 - Animals", "SweepRadius", 25f,
                "Radius of a sweep, measured from the pen.");
            TransferRange = Config.Bind("3 - Animals", "TransferRange", 18f,
                "How close two pens must be to move cages from one to the other.");
            CaptiveScale = Config.Bind("3 - Animals", "CaptiveScale", 0.35f,
                "Scale of an animal once it is inside a cage.");
            CaptiveLift = Config.Bind("3 - Animals", "CaptiveLift", 0.15f,
                "Metres to raise an animal off the cage floor. Higher shows more of the body.");

            FollowSpeed = Config.Bind("4 - Wagon", "FollowSpeed", 6f, "Wagon speed while you walk.");
            SprintSpeed = Config.Bind("4 - Wagon", "SprintSpeed", 9f, "Wagon speed while you run.");
            TurnSpeed = Config.Bind("4 - Wagon", "TurnSpeed", 90f, "Wagon turn rate in degrees per second.");
            StopDistance = Config.Bind("4 - Wagon", "StopDistance", 7f,
                "How far behind you the wagon stops.");
            AllowTeleportCatchup = Config.Bind("4 - Wagon", "AllowTeleportCatchup", true,
                "Catch up after a portal or a long gap.");
            TeleportDistance = Config.Bind("4 - Wagon", "TeleportDistance", 80f,
                "Distance that triggers a catch-up.");
            UseLox = Config.Bind("4 - Wagon", "UseLox", true,
                "Hitch a lox in front of the wagon when mule.glb is not beside the DLL.");
            LoxForwardSign = Config.Bind("4 - Wagon", "LoxForwardSign", 1f,
                "1 puts the puller at the wagon's +Z end. -1 flips it if the cart faces the other way.");
            WagonYaw = Config.Bind("4 - Wagon", "WagonYaw", 90f,
                "Yaw of wagon.glb. The Tripo mesh is long on X. 90 points the hitch end forward along the direction the wagon drives.");
            ConfigEntry<bool> yawFlag = Config.Bind("4 - Wagon", "WagonYawFlipped", false,
                "Set once, after the wagon model was turned to face the direction it drives.");
            // Approximately tolerates float rounding in the stored text, so a value read back as
            // -90.00001 is still turned to 90.
            if (!yawFlag.Value)
            {
                // Turns a yaw of -90 around once. Any other value stays.
                if (Mathf.Approximately(WagonYaw.Value, -90f))
                {
                    WagonYaw.Value = 90f;
                }

                yawFlag.Value = true;
                SaveConfig();
            }

            MuleScale = Config.Bind("4 - Wagon", "MuleScale", 3f,
                "Scale of mule.glb. The raw mesh is about one metre, so 3 is roughly three metres nose to tail.");
            MuleYaw = Config.Bind("4 - Wagon", "MuleYaw", 0f,
                "Yaw of mule.glb. The mesh is long on Z and the head is toward +Z, so 0 faces the direction of travel. 180 turns it around.");
            MuleGap = Config.Bind("4 - Wagon", "MuleGap", 0.4f,
                "Extra metres from the hitch to the mule, past half the mule's length. Higher puts the mule further ahead. Negative, down to -12, pulls it back onto the wagon.");
            MuleSide = Config.Bind("4 - Wagon", "MuleSide", 0f,
                "Metres to shift the mule sideways so it lines up with the wagon. Positive moves it to the right of the direction of travel.");
            HitchAngle = Config.Bind("4 - Wagon", "HitchAngle", 40f,
                "How far the mule can yaw around the hitch, in degrees, while the wagon turns. 0 locks the mule to the wagon.");

            WagonCages = Config.Bind("5 - Cages", "WagonCages", 4,
                "Cages on a newly built herd wagon. simple_wagon.glb uses four.");
            CageScale = Config.Bind("5 - Cages", "CageScale", 0.6f,
                "Scale of cage.glb. The raw cage is about one metre long. Four of them sit on the wagon, two along each side.");
            ConfigEntry<bool> cageFlag = Config.Bind("5 - Cages", "SimpleCageScale", false,
                "Set once, when the separate cage model replaced the cages that were built into the wagon.");
            // Unlike the other migrations, this one overwrites any stored cage scale with 0.6,
            // whatever it was, the first time it runs.
            if (!cageFlag.Value)
            {
                CageScale.Value = 0.6f;
                cageFlag.Value = true;
                SaveConfig();
            }
            KnarrCages = Config.Bind("5 - Cages", "KnarrCages", 12, "Cages on a newly built herd knarr.");
            DrakkarCages = Config.Bind("5 - Cages", "DrakkarCages", 24, "Cages on a newly built herd drakkar.");
            WagonScale = Config.Bind("5 - Cages", "WagonScale", 3f,
                "Scale of the wagon mesh. The raw mesh is about one metre long, so 3 is roughly a three metre wagon.");
            CageSlide = Config.Bind("5 - Cages", "CageSlide", 0.15f,
                "Metres to push the cages out from the middle of the wagon, two along each side.");
            CageForward = Config.Bind("5 - Cages", "CageForward", 0f,
                "Metres to shift the four cages toward the mule. Negative moves them toward the back of the wagon.");
            CageLift = Config.Bind("5 - Cages", "CageLift", 0.1f, "Metres to raise the wagon cages.");
            ShipCageScale = Config.Bind("5 - Cages", "ShipCageScale", 2.1f,
                "Scale of cage.glb on the herd ship. The raw cage is about one metre. This does not change the wagon.");
            ShipCageSlide = Config.Bind("5 - Cages", "ShipCageSlide", 0.15f,
                "Metres to push the ship's cages out from the centre line.");
            ShipCageForward = Config.Bind("5 - Cages", "ShipCageForward", 0f,
                "Metres to shift the ship's cages toward the prow. Negative moves them toward the stern.");
            ShipCageLift = Config.Bind("5 - Cages", "ShipCageLift", 0.1f,
                "Metres to raise the ship's cages off the deck.");
            ConfigEntry<bool> shipCageFlag = Config.Bind("5 - Cages", "ShipCagesSplit", false,
                "Set once, when the ship's cages got their own size and position.");
            if (!shipCageFlag.Value)
            {
                // The ship scale is derived from the wagon scale, which the migration above has
                // just set to 0.6 on a first run. Example: 0.6 × 3.5 = 2.1. A wagon scale of 5
                // gives 17.5, clamped to 12, and 0.1 gives 0.35, clamped to 0.4. This must run
                // after the four wagon cage entries are bound.
                ShipCageScale.Value = Mathf.Clamp(CageScale.Value * 3.5f, 0.4f, 12f);
                ShipCageSlide.Value = CageSlide.Value;
                ShipCageForward.Value = CageForward.Value;
                ShipCageLift.Value = CageLift.Value;
                shipCageFlag.Value = true;
                SaveConfig();
            }
            KnarrLength = Config.Bind("5 - Cages", "KnarrLength", 16f,
                "Length of the knarr hull. Uses knarr.glb when that file exists, otherwise ship.glb.");
            DrakkarLength = Config.Bind("5 - Cages", "DrakkarLength", 26f,
                "Length of the drakkar hull. Uses drakkar.glb when that file exists, otherwise ship.glb.");
            ShipYaw = Config.Bind("5 - Cages", "ShipYaw", -90f,
                "Yaw of ship.glb. The Tripo mesh is long on X and the prow is at +X. The ship sails on Z, so -90 points the prow forward. 90 points it aft.");

            EnableWebGui = Config.Bind("6 - Web", "EnableWebGui", true,
                "Scale page for the wagon, mule, ship, and helicopter.");
            WebPort = Config.Bind("6 - Web", "WebPort", 8795,
                "http://127.0.0.1:8795/");

            // Every entry is bound above this check, so the file lists all settings even when the
            // plugin is disabled. Returning here skips the pieces, the patches and the page.
            if (!Enabled.Value)
            {
                Log.LogInfo("Skyherd is disabled.");
                return;
            }

            SkyherdPiece.Initialize();

            // Ship.Awake is skipped on a ship without a ZNetView, such as the prefab built in code.
            new HarmonyLib.Harmony(PluginGUID).PatchAll(typeof(ShipAwakePatch));
            // Each patch class is applied through its own Harmony instance, and both instances
            // share the plugin's ID.
            new HarmonyLib.Harmony(PluginGUID).PatchAll(typeof(PassengerMotionPatch));

            // Read only here, so switching the page on or off takes effect at the next start.
            if (EnableWebGui.Value)
            {
                SkyherdWeb.Start();
            }

            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
        }

        private void Update()
        {
            if (Enabled == null || !Enabled.Value)
            {
                return;
            }

            // Pieces advance first, then the page is pumped, then keys are read. Pump is called
            // from Update, so its work runs on Unity's main thread once per frame.
            SkyherdPiece.Update();
            SkyherdWeb.Pump();
            HandleKeys();
        }

        /// <summary>
        /// One line of feedback. Says nothing unless a pen is close, so the screen stays clean
        /// when a player is nowhere near a wagon.
        /// </summary>
        private void OnGUI()
        {
            // The label is hidden while the game menu is open and when there is no local player.
            if (Enabled == null || !Enabled.Value || Player.m_localPlayer == null || Menu.IsVisible())
            {
                return;
            }

            // The 28 metre radius is fixed and does not follow CommandRange. With the default
            // range of 40, a pen between 28 and 40 metres away answers keys but shows no label.
            HerdTransport pen = HerdTransport.FindNearest(Player.m_localPlayer.transform.position, 28f);
            if (pen == null)
            {
                return;
            }

            GUI.color = new Color(0.95f, 0.86f, 0.55f, 0.95f);
            // Shows the first hover line, usually the pen's name, then the second line. The
            // rectangle is fixed at 520 by 22 pixels, so longer text is clipped.
            GUI.Label(new Rect(24f, 72f, 520f, 22f),
                pen.HoverText(false, -1).Split('\n')[0] + "  —  " + StatusLine(pen));
            GUI.color = Color.white;
        }

        private static string StatusLine(HerdTransport pen)
        {
            // Returns the second hover line, or an empty string when the hover text has only one
            // line.
            string[] lines = pen.HoverText(false, -1).Split('\n');
            return lines.Length > 1 ? lines[1] : "";
        }

        private void HandleKeys()
        {
            Player player = Player.m_localPlayer;
            // A dead player sends no commands.
            if (player == null || player.IsDead())
            {
                return;
            }

            // Menus, chat, and dialogs own the keyboard while open.
            if (Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible())
            {
                return;
            }

            if (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible())
            {
                return;
            }

            // V toggles the wagon. N lifts animals out of the cages. G calls the helicopter.
            if (FollowPressed())
            {
                // Only wagons are searched here, within CommandRange. Each branch below returns,
                // so at most one command runs per frame.
                HerdTransport pen = HerdTransport.FindNearestWagon(
                    player.transform.position, CommandRange.Value);
                if (pen == null)
                {
                    player.Message(MessageHud.MessageType.Center, "No herd wagon close enough.", 0, null);
                    return;
                }

                pen.ToggleFollow(player);
                return;
            }

            if (Input.GetKeyDown(PickupKey.Value))
            {
                // Ships are searched within PickupRange, not CommandRange.
                HerdTransport ship = HerdTransport.FindNearestShip(
                    player.transform.position, PickupRange.Value);
                if (ship == null)
                {
                    player.Message(MessageHud.MessageType.Center, "No herd ship within the helicopter's range.", 0, null);
                    return;
                }

                ship.RequestPickup(player);
                return;
            }

            if (Input.GetKeyDown(FetchWagonKey.Value))
            {
                // Same search as the pickup key. Only the request sent to the ship differs.
                HerdTransport ship = HerdTransport.FindNearestShip(
                    player.transform.position, PickupRange.Value);
                if (ship == null)
                {
                    player.Message(MessageHud.MessageType.Center, "No herd ship within the helicopter's range.", 0, null);
                    return;
                }

                ship.RequestWagonFetch();
                return;
            }

            // The mark key comes last because its three actions depend on which modifier is held.
            if (!Input.GetKeyDown(MarkKey.Value))
            {
                return;
            }

            // Any pen, wagon or ship, within CommandRange can receive a mark, sweep or transfer.
            HerdTransport nearest = HerdTransport.FindNearest(player.transform.position, CommandRange.Value);
            if (nearest == null)
            {
                player.Message(MessageHud.MessageType.Center, "No Skyherd pen close enough.", 0, null);
                return;
            }

            bool sweep = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool transfer = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Shift is tested before Alt, so Shift+Alt with the mark key transfers rather than
            // sweeps.
            if (transfer)
            {
                nearest.TryTransfer();
                return;
            }

            if (sweep)
            {
                nearest.EnqueueNearby();
                return;
            }

            // A plain press marks only the creature under the crosshair.
            Character target = AnimalInSight(player);
            if (target == null)
            {
                player.Message(MessageHud.MessageType.Center, "Look at a tamed animal to mark it.", 0, null);
                return;
            }

            nearest.Enqueue(target);
        }

        /// <summary>
        /// True on the frame the configured key goes down, or on the frame F goes down while either
        /// Shift is held. Shift only has to be held, not freshly pressed.
        /// </summary>
        private static bool FollowPressed()
        {
            if (Input.GetKeyDown(FollowToggleKey.Value))
            {
                return true;
            }

            // Shift+F, as the config text says.
            return (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                && Input.GetKeyDown(KeyCode.F);
        }

        /// <summary>
        /// Casts a 40 metre ray from the screen centre through all layers, ignoring triggers.
        /// RaycastAll returns hits in no set order, so the loop keeps the closest hit that is
        /// transportable. Example: hits at 12 m on a wall and 18 m on a tame return the tame,
        /// because the wall fails IsTransportable. The strict less-than means a hit at exactly 40 m
        /// is never chosen.
        /// </summary>
        private static Character AnimalInSight(Player player)
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return null;
            }

            RaycastHit[] hits = Physics.RaycastAll(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                40f, ~0, QueryTriggerInteraction.Ignore);
            Character best = null;
            float bestDistance = 40f;

            for (int i = 0; i < hits.Length; i++)
            {
                // GetComponentInParent finds the creature when the ray strikes a child collider. c
                // may still be null here, and IsTransportable receives it as it is.
                Character c = hits[i].collider != null ? hits[i].collider.GetComponentInParent<Character>() : null;
                if (!HerdTransport.IsTransportable(c))
                {
                    continue;
                }

                if (hits[i].distance < bestDistance)
                {
                    bestDistance = hits[i].distance;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// The page is stopped before the pieces shut down.
        /// </summary>
        private void OnDestroy()
        {
            SkyherdWeb.Stop();
            SkyherdPiece.Shutdown();
        }
    }

    /// <summary>
    /// Lets Ship.Awake run only on a ship that has a ZNetView.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipAwakePatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Awake, and returning true lets it run.
        /// GetComponent checks only the ship's own GameObject, not its parents or children.
        /// </summary>
        private static bool Prefix(Ship __instance)
        {
            return __instance != null && __instance.GetComponent<ZNetView>() != null;
        }
    }
}

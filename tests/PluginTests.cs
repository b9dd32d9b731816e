/*
 * Checks plug-in loading and the config file through separate host processes, plus, inside the
 * shared World, two patch behaviours on Ship and HerdPassenger. Config results are read back with
 * Hosts.Setting, and the sections and keys are counted by regex. The tests show that the one-time
 * steps rewrite certain starting values on the first run, then leave the same values alone once
 * the user sets them again. They also show that a disabled plug-in still writes every setting.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Skyherd;
using UnityEngine;
using Xunit;

namespace Skyherd.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsWritesEverySettingAndPutsBothPiecesInTheHammer()
        {
            string dir = Hosts.NewGame();
            string output = Hosts.Run(dir, "pieces", "build ELVOTIA_HerdWagon 5 0", "where ELVOTIA_HerdWagon");

            Assert.Contains("[Info   :Skyherd] Skyherd v0.1.0 loaded.", output);
            Assert.Contains("[Info   :Skyherd] Skyherd: cloned Herd Wagon from piece_cart with 4 cages.", output);
            Assert.Contains("[Piece] ELVOTIA | Herd Wagon | ELVOTIA_HerdWagon | FineWood x20, BronzeNails x10, DeerHide x6, SurtlingCore x1", output);
            Assert.Contains("[Piece] ELVOTIA | Herd Drakkar | ELVOTIA_HerdDrakkar | FineWood x40, Iron x20, ElderBark x20, DeerHide x10", output);
            Assert.Contains("[TopLeft] New piece: Herd Wagon", output);
            Assert.Contains("[TopLeft] New piece: Herd Drakkar", output);
            Assert.Contains("ELVOTIA_HerdWagon at (5.0,", output);
            string config = File.ReadAllText(Hosts.ConfigPath(dir));
            // Six "[digit - word]" section headers and 59 keys, although the new config held only
            // the web lines.
            Assert.Equal(6, Regex.Matches(config, @"^\[\d - \w+\]$", RegexOptions.Multiline).Count);
            Assert.Equal(59, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
        }

        [Fact]
        public void OneTimeStepsRunOnceAndThenKeepHandSetValues()
        {
            // These starting values are the ones the one-time steps act on.
            string dir = Hosts.NewGame("[2 - Helicopter]\nFlightSpeed = 12\n[3 - Animals]\nPickupRange = 70\n[4 - Wagon]\nWagonYaw = -90\n"
                + "[5 - Cages]\nCageScale = 2\nCageSlide = 0.3\nCageForward = -1\nCageLift = 0.5\n");
            Hosts.Run(dir);
            // First run: FlightSpeed 12 becomes 8 and FlightSlowed is set, PickupRange 70 becomes
            // 200, WagonYaw -90 becomes 90 and CageScale 2 becomes 0.6. The ship cage slide,
            // forward and lift take the wagon cage values, and ShipCageScale becomes 2.1.
            Assert.Equal("8", Hosts.Setting(dir, "FlightSpeed"));
            Assert.Equal("true", Hosts.Setting(dir, "FlightSlowed").ToLowerInvariant());
            Assert.Equal("200", Hosts.Setting(dir, "PickupRange"));
            Assert.Equal("90", Hosts.Setting(dir, "WagonYaw"));
            Assert.Equal("0.6", Hosts.Setting(dir, "CageScale"));
            Assert.Equal(2.1f, Number(dir, "ShipCageScale"), 3);
            Assert.Equal("0.3", Hosts.Setting(dir, "ShipCageSlide"));
            Assert.Equal("-1", Hosts.Setting(dir, "ShipCageForward"));
            Assert.Equal("0.5", Hosts.Setting(dir, "ShipCageLift"));

            // The second run puts the old values back by hand. The steps have already run, so all
            // of them stay, and ShipCageScale stays 2.1 even though CageScale is now 4.
            Hosts.SetSetting(dir, "FlightSpeed", "12");
            Hosts.SetSetting(dir, "PickupRange", "70");
            Hosts.SetSetting(dir, "WagonYaw", "-90");
            Hosts.SetSetting(dir, "CageScale", "4");
            Hosts.Run(dir);
            Assert.Equal("12", Hosts.Setting(dir, "FlightSpeed"));
            Assert.Equal("70", Hosts.Setting(dir, "PickupRange"));
            Assert.Equal("-90", Hosts.Setting(dir, "WagonYaw"));
            Assert.Equal("4", Hosts.Setting(dir, "CageScale"));
            Assert.Equal(2.1f, Number(dir, "ShipCageScale"), 3);
        }

        // Values just past each step's bound are kept; the copied ship cage scale is clamped both ways.
        [Theory]
        [InlineData("[2 - Helicopter]\nFlightSpeed = 11.4", "FlightSpeed", 11.4f)]
        [InlineData("[3 - Animals]\nPickupRange = 70.1", "PickupRange", 70.1f)]
        [InlineData("[5 - Cages]\nSimpleCageScale = true\nCageScale = 4", "ShipCageScale", 12f)]
        [InlineData("[5 - Cages]\nSimpleCageScale = true\nCageScale = 0.1", "ShipCageScale", 0.4f)]
        public void OneTimeStepsKeepToTheirBounds(string config, string key, float expected)
        {
            // In the cases above, 11.4 and 70.1 survive, CageScale 4 gives a ShipCageScale of 12,
            // and CageScale 0.1 gives a floor of 0.4.
            string dir = Hosts.NewGame(config + "\n");
            Hosts.Run(dir);
            Assert.Equal(expected, Number(dir, key), 3);
        }

        [Fact]
        public void DisabledAddsNoPiecePatchOrPage()
        {
            // The plug-in is disabled while the page is switched on, so the output shows no
            // pieces, no page and no loaded line. All 59 keys are still written.
            string dir = Hosts.NewGame("[1 - General]\nEnabled = false\n[6 - Web]\nEnableWebGui = true\nWebPort = 8797\n");
            string output = Hosts.Run(dir, "pieces");
            Assert.Contains("[Info   :Skyherd] Skyherd is disabled.", output);
            Assert.DoesNotContain("ELVOTIA", output);
            Assert.DoesNotContain("scale page", output);
            Assert.DoesNotContain("loaded.", output);
            Assert.Equal(59, Regex.Matches(File.ReadAllText(Hosts.ConfigPath(dir)), @"^\w+ = ", RegexOptions.Multiline).Count);
        }

        private static float Number(string dir, string key)
        {
            // The invariant culture reads "0.6" the same on every machine locale.
            return float.Parse(Hosts.Setting(dir, key), CultureInfo.InvariantCulture);
        }
    }

    [Collection("world")]
    public class PatchTests
    {
        private readonly World m_world;

        public PatchTests(World world)
        {
            m_world = world;
        }

        [Fact]
        public void ShipAwakeNeedsAViewAndACarriedPassengerIsNotMoved()
        {
            // AddComponent runs Awake at once. The counter stays the same for a Ship without a
            // ZNetView and rises by one when the ZNetView is added first.
            int before = Ship.AwakeCount;
            new GameObject("bare ship").AddComponent<Ship>();
            Assert.Equal(before, Ship.AwakeCount);
            GameObject viewed = new GameObject("viewed ship");
            viewed.AddComponent<ZNetView>();
            viewed.AddComponent<Ship>();
            Assert.Equal(before + 1, Ship.AwakeCount);

            m_world.Run("goto -1000 0");
            Player player = m_world.Session.Player;
            // The anchor is 10 m above the player and the player hangs 3 m below it. A second of
            // frames must leave that gap intact.
            Transform anchor = new GameObject("anchor").transform;
            anchor.position = player.transform.position + Vector3.up * 10f;
            player.transform.position = anchor.position + Vector3.down * 3f;
            HerdPassenger rider = HerdPassenger.Attach(player, anchor);
            m_world.Session.Frames(1f);
            Assert.Equal(anchor.position.y - 3f, player.transform.position.y, 2);

            // After Drop, a second of frames brings the player down to ground height, to one
            // decimal.
            rider.Drop(player.transform.position);
            m_world.Session.Frames(1f);
            Assert.Equal(HostSession.Ground(-1000f, 0f).y, player.transform.position.y, 1);
        }
    }
}

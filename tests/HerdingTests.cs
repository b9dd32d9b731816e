/*
 * Exercises herding end to end. HerdingTests starts a fresh host process per test, feeds it
 * scripted commands and checks the printed lines. LiftTests instead runs in the shared in-process
 * World and inspects the helicopter, wagon and animals directly. Each LiftTests case works at its
 * own x coordinate so its pieces stay apart from the others. Launch builds and fuels a wagon,
 * spawns a tamed boar and presses H, and the tests then step frames and read HeliState, the fuel
 * stored in the ZDO and the hover text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Skyherd.Tests
{
    public class HerdingTests
    {
        [Fact]
        public void StokingBurnsCoalFirstThenWoodAndStopsWhenFull()
        {
            // MaxFuel caps the boiler at 30. The first stoke has nothing to burn. Wood is given
            // before coal, yet coal burns first and reaches 25/30, and the next stoke with wood
            // reaches the 30 cap. Both later stokes, including the one after another coal,
            // therefore report a full boiler.
            string output = Hosts.Run(Hosts.NewGame("[2 - Helicopter]\nMaxFuel = 30\n"), "build ELVOTIA_HerdWagon 5 0",
                "look ELVOTIA_HerdWagon", "use alt", "give Wood 1", "give Coal 1", "use alt", "use alt", "give Coal 1", "use alt");
            Assert.Contains("[Center] You need coal or wood to stoke the boiler.\n", output);
            Assert.Contains("[Center] Stoked the boiler with coal: fuel 25/30.\n", output);
            Assert.Contains("[Center] Stoked the boiler with wood: fuel 30/30.\n", output);
            Assert.Contains("[Center] The boiler is full (30/30).\n", output);
        }

        [Fact]
        public void MarkingRefusesWithoutATameACageFuelRangeOrAPenNearby()
        {
            // WagonCages = 1 leaves room for one animal. The sweep with no tame, the untamed boar,
            // the first tame boar marked twice, the wolf at 30,-5, the second tame boar and the
            // look from 60 m away each trigger one refusal in turn.
            string output = Hosts.Run(Hosts.NewGame("[3 - Animals]\nPickupRange = 20\nPickupRangeRaised = true\n[5 - Cages]\nWagonCages = 1\n"),
                "build ELVOTIA_HerdWagon 5 0", "press H alt",
                "spawn Boar 20 0", "look Boar", "press H",
                "spawn Boar 15 5 tame", "look Boar", "press H", "press H",
                "spawn Wolf 30 -5 tame", "look Wolf", "press H",
                "spawn Boar 8 -6 tame", "look Boar", "press H",
                "goto 60 0", "look Wolf", "press H", "wait 2");
            Assert.Contains("[Center] No tamed animals to mark within 25 m.\n", output);
            Assert.Contains("[Center] Look at a tamed animal to mark it.\n", output);
            // The wagon was never stoked, so marking reports 0/8 fuel and nothing launches, which
            // the last assertion confirms.
            Assert.Contains("[Center] Marked Boar for the Herd Wagon. The boiler needs fuel to launch (0/8): stoke it with coal or wood.\n", output);
            Assert.Contains("[Center] Boar is already marked.\n", output);
            Assert.Contains("[Center] Wolf is too far from the Herd Wagon.\n", output);
            Assert.Contains("[Center] No free cage in the Herd Wagon.\n", output);
            Assert.Contains("[Center] No Skyherd pen close enough.\n", output);
            Assert.DoesNotContain("lifting off", output);
        }

        [Fact]
        public void SweepMarksBothTamesAndCagesThemInTurnWithThePilotSilenced()
        {
            // Four coal and four stokes fuel the wagon. The Lox is spawned untamed and is not
            // counted, so the sweep marks two animals, and the 120 s wait lets both flights
            // finish.
            string output = Hosts.Run(Hosts.NewGame("[2 - Helicopter]\nPilotVoice = false\n"), "give Coal 4",
                "build ELVOTIA_HerdWagon 5 0", "look ELVOTIA_HerdWagon", "use alt", "use alt", "use alt", "use alt",
                "spawn Boar 20 5 tame", "spawn Wolf 10 -15 tame", "spawn Lox 15 10", "press H alt", "wait 120",
                "look ELVOTIA_HerdWagon", "hover");
            Assert.Contains("[Center] Marked 2 animals.\n", output);
            Assert.Contains("[Hover] Herd Wagon: Cages 2/4 · 0 in line · helicopter on the pad", output);
            // The two animals may be caged in either order, so the pattern accepts both.
            Assert.Matches(@"Boar is in cage \d[\s\S]*Wolf is in cage \d|Wolf is in cage \d[\s\S]*Boar is in cage \d", output);
            // PilotVoice = false keeps the pilot's chat line out of the output.
            Assert.DoesNotContain("Herd Pilot", output);
        }
    }

    [Collection("world")]
    public class LiftTests
    {
        private readonly World m_world;

        /// <summary>
        /// xUnit hands every test in the "world" collection the same World instance, so changes to
        /// the world persist across tests.
        /// </summary>
        public LiftTests(World world)
        {
            m_world = world;
        }

        // A wagon with 50 fuel at x, a tamed boar 15 m from it, marked and launched at.
        private HerdTransport Launch(float x, out Character boar, out HerdHeli heli, out string said)
        {
            // Two coal and two stokes fuel the wagon. The wagon stands 5 m and the boar 20 m along
            // x from the player, and the boar is left as the look target for the H press.
            said = m_world.Run("goto " + x + " 0", "give Coal 2", "build ELVOTIA_HerdWagon " + (x + 5f) + " 0", "look ELVOTIA_HerdWagon",
                "use alt", "use alt", "spawn Boar " + (x + 20f) + " 0 tame", "look Boar");
            // A 3 m search around the ground point of the build spot picks up the wagon just
            // built.
            HerdTransport pen = HerdTransport.FindNearestWagon(HostSession.Ground(x + 5f, 0f), 3f);
            heli = pen.GetComponentInChildren<HerdHeli>();
            boar = m_world.Session.Nearest("Boar").GetComponent<Character>();
            // H marks the boar being looked at, which starts the lift. Its output is appended to
            // what setup printed.
            said += m_world.Run("press H");
            return pen;
        }

        [Fact]
        public void MarkedBoarIsFlownIntoACageBurningFuelForTheTimeFlown()
        {
            Character boar;
            HerdHeli heli;
            string said;
            HerdTransport pen = Launch(3000f, out boar, out heli, out said);
            List<string> states = new List<string> { "on the pad" };
            // flying counts the frames in which the helicopter was off the pad, and this count is
            // used to compute the fuel burned.
            int flying = 0;
            // Runs at most 1800 frames and stops only once the helicopter has both left and docked
            // again, so the docked frames before take-off don't end the loop.
            for (int i = 0; i < 1800 && (flying == 0 || !heli.IsDocked); i++)
            {
                flying += heli.IsDocked ? 0 : 1;
                said += m_world.Capture(() => m_world.Session.Frames(HostSession.FrameTime));
                // A status is recorded only when it differs from the last one, so states is the
                // sequence of distinct phases.
                if (states[states.Count - 1] != heli.Status)
                {
                    states.Add(heli.Status);
                }
            }
            Assert.Equal(new[] { "on the pad", "lifting off", "flying out", "hoisting", "carrying", "lowering", "returning", "landing", "on the pad" }, states);
            // Expected fuel is 50 minus flight time times burn rate, within 0.07. For example, 400
            // frames of 0.05 s at 0.2 per second leaves 50 - 4 = 46.
            Assert.Equal(50f - flying * HostSession.FrameTime * SkyherdPlugin.FuelPerSecond.Value,
                pen.GetComponent<ZNetView>().GetZDO().GetFloat("skyherd_fuel"), 0.07);
            Assert.Contains("[Center] Boar is in cage 1 of the Herd Wagon.", said);
            Assert.Contains("[Chat] Herd Pilot: ", said);
            // Unity's == reports a destroyed object as null, so the boar's object is gone once it
            // is caged.
            Assert.True(boar == null);
            Assert.Contains("Cage 1: Boar (level 1, 20/20 hp)", pen.HoverText(true, 0));
        }

        [Fact]
        public void ChopperTurnsTowardItsFlightAtSixtyFramesASecond()
        {
            Character boar;
            HerdHeli heli;
            string said;
            Launch(10000f, out boar, out heli, out said);
            // Calls EngineLoop.Frame at 1/60 s directly for up to 600 frames, until the hoist
            // phase starts.
            for (int i = 0; i < 600 && heli.State != HeliState.Hoist; i++)
            {
                EngineLoop.Frame(1f / 60f);
            }
            // The boar lies in +x from the wagon, which is yaw 90 in Unity. Adding YawOffset gives
            // the model's heading, checked to within one degree.
            Assert.Equal(0f, Mathf.DeltaAngle(heli.transform.eulerAngles.y, 90f + heli.YawOffset), 1);
        }

        [Fact]
        public void ReleasedAnimalStandsBesideThePenWithItsHealthLevelAndName()
        {
            m_world.Run("goto 4000 0", "spawn Boar 4020 0 tame");
            Character boar = m_world.Session.Nearest("Boar").GetComponent<Character>();
            // A non-default health, level and name, so the release can be checked for carrying
            // each of them through the cage.
            boar.SetMaxHealth(40f);
            boar.SetHealth(12f);
            boar.SetLevel(2);
            boar.GetComponent<Tameable>().SetText("Bo");
            Character caged;
            HerdHeli heli;
            string said;
            HerdTransport pen = Launch(4000f, out caged, out heli, out said);
            m_world.Run("wait 60", "look Boar", "hover");
            // The cage latch's Interact returns false for this call.
            Assert.False(pen.GetComponentInChildren<HerdCageLatch>().Interact(m_world.Session.Player, true, false));
            Assert.Contains("Cage 1: Bo (Boar, level 2, 12/40 hp)", pen.HoverText(true, 0));

            // The first use goes to the current look target, and the second releases cage 1
            // through the Cage.
            said = m_world.Run("use", "look Cage", "use");
            Character free = m_world.Session.Nearest("Boar").GetComponent<Character>();
            Assert.Contains("[Center] Released Bo from cage 1.\n", said);
            // The freed animal is tamed again and carries no HerdMark.
            Assert.True(free.IsTamed() && free.GetComponent<HerdMark>() == null);
            Assert.Equal(new object[] { "Bo", 2, 12f, 40f }, new object[] { free.GetHoverName(), free.GetLevel(), free.GetHealth(), free.GetMaxHealth() });
            // It stands between 1 and 6 m from the pen's origin.
            Assert.InRange(Vector3.Distance(free.transform.position, pen.transform.position), 1f, 6f);
            Assert.Contains("Cage 1: empty", pen.HoverText(true, 0));
            Assert.Matches(@"\[Center\] Cage \d is empty.\n", said);
        }

        [Fact]
        public void ShipLiftWhoseAnimalIsGoneLeavesTheWagonItsAnimal()
        {
            Character boar;
            HerdHeli heli;
            string said;
            HerdTransport wagon = Launch(9000f, out boar, out heli, out said);
            // With the setting off, the idle ship doesn't fetch from the wagon by itself. Plug-in
            // settings are statics shared by the whole World, so finally turns it back on even if
            // the test fails.
            SkyherdPlugin.FetchWagonCages.Value = false;
            try
            {
                // The ship is built 35 m along from the player.
                m_world.Run("wait 60", "build ELVOTIA_HerdDrakkar 9035 0");
                HerdHeli shipHeli = HerdTransport.FindNearestShip(HostSession.Ground(9035f, 0f), 3f).GetComponentInChildren<HerdHeli>();
                GameObject caged = m_world.Session.Nearest("Boar");
                m_world.Run("press N");
                // Frames run until the ship's helicopter enters FlyOut, so the boar object is
                // destroyed while the lift is under way.
                for (int i = 0; i < 300 && shipHeli.State != HeliState.FlyOut; i++)
                {
                    m_world.Session.Frames(HostSession.FrameTime);
                }
                Object.Destroy(caged);
                said = m_world.Run("wait 60");
            }
            finally
            {
                SkyherdPlugin.FetchWagonCages.Value = true;
            }
            Assert.Contains("[Center] The animal is gone. Coming home.\n", said);
            // The lift gives up, and the wagon keeps listing its caged boar and still holds a Boar
            // clone among its children.
            Assert.Contains("Cage 1: Boar (level 1, 20/20 hp)", wagon.HoverText(true, 0));
            Assert.Contains(wagon.GetComponentsInChildren<Character>(), c => c.name == "Boar(Clone)");
        }

        [Fact]
        public void AnimalDyingBeforeTheHoistSendsTheChopperHomeEmpty()
        {
            Character boar;
            HerdHeli heli;
            string said;
            HerdTransport pen = Launch(5000f, out boar, out heli, out said);
            for (int i = 0; i < 300 && heli.State != HeliState.FlyOut; i++)
            {
                // Steps 0.03 s frames until the flight out begins, so the boar dies before the
                // hoist.
                m_world.Session.Frames(0.03f);
            }
            boar.SetHealth(0f);
            said = m_world.Run("wait 60");
            Assert.Contains("[Center] The animal is gone. Coming home.\n", said);
            Assert.True(heli.IsDocked);
            // The chopper docks with nothing, so no cage is filled.
            Assert.Contains("Cages 0/4", pen.HoverText(false, -1));
        }
    }
}

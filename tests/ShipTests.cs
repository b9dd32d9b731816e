/*
 * Drives fresh host processes through ship and helicopter scripts: flying the player to a drakkar,
 * fetching caged animals from a wagon, refusals and transfers between pens. LoadWagon is a
 * '|'-joined script that fuels a wagon at x = 35, sweeps a tamed boar and wolf and waits until
 * both are caged. Tests append to it and split on '|'. DeckTests, inside the shared World, checks
 * a built drakkar's deck collider.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Skyherd.Tests
{
    public class ShipTests
    {
        /// <summary>
        /// Two coal and two stokes give the wagon enough fuel for both lifts.
        /// </summary>
        private const string LoadWagon = "give Coal 2|build ELVOTIA_HerdWagon 35 0|look ELVOTIA_HerdWagon|use alt|use alt|"
            + "spawn Boar 45 5 tame|spawn Wolf 30 -10 tame|press H alt|wait 120";

        [Fact]
        public void HelicopterFliesThePlayerOntoTheDeck()
        {
            // The first G comes before any ship exists. After moving 60 m away, the second G sends
            // the helicopter and the third finds it busy. The player must stand at (0, 2, 0) after
            // 60 s and still 3 s later.
            string output = Hosts.Run(Hosts.NewGame(), "press G", "build ELVOTIA_HerdDrakkar 0 0", "goto 60 0", "press G", "press G",
                "wait 60", "where Player", "wait 3", "where Player");
            Assert.Contains("[Center] No herd ship within the helicopter's range.\n", output);
            Assert.Contains("[Center] The helicopter is on its way.\n", output);
            Assert.Contains("[Center] The helicopter is busy.\n", output);
            Assert.Equal(2, Regex.Matches(output, @"^Player at \(0\.0, 2\.0, 0\.0\)$", RegexOptions.Multiline).Count);
        }

        // N fetches one caged animal from the wagon; the idle ship fetches the rest by itself only when FetchWagonCages is on.
        [Theory]
        [InlineData(false, "|press N", "Cages 1/4", "Cages 1/24")]
        [InlineData(true, "", "Cages 0/4", "Cages 2/24")]
        public void ShipFetchesCagedAnimalsFromAWagon(bool auto, string press, string wagonAfter, string shipAfter)
        {
            // With auto off, one N press moves one animal: the wagon goes to 1/4 and the ship to
            // 1/24. With auto on and no press, the ship takes both: 0/4 and 2/24. Looking at the
            // Cage gives the ship's hover.
            string output = Hosts.Run(Hosts.NewGame("[3 - Animals]\nFetchWagonCages = " + auto + "\n"),
                (LoadWagon + "|build ELVOTIA_HerdDrakkar 5 0" + press + "|wait 120|goto 5 10|look Cage|hover|goto 35 10|look ELVOTIA_HerdWagon|hover").Split('|'));
            Assert.Contains("[Center] The helicopter is fetching ", output);
            Assert.Contains("[Hover] Herd Wagon: " + wagonAfter + " ·", output);
            Assert.Contains("[Hover] Cage: " + shipAfter + " ·", output);
        }

        [Fact]
        public void FetchSaysWhenNoWagonHasAnimalsTheHelicopterIsBusyOrTheShipIsFull()
        {
            // The first N comes before any wagon exists. DrakkarCages = 4 and the ship is stoked
            // via its Cage. Four tames are swept and N is pressed mid-flight. After 150 s every
            // cage is full, so the last N must end the output with the full-ship reply.
            string output = Hosts.Run(Hosts.NewGame("[3 - Animals]\nFetchWagonCages = false\n[5 - Cages]\nDrakkarCages = 4\n"),
                "build ELVOTIA_HerdDrakkar 5 0", "press N", "give Coal 4", "look Cage", "use alt", "use alt", "use alt", "use alt",
                "spawn Boar 15 10 tame", "spawn Wolf 15 -10 tame", "spawn Boar 25 5 tame", "spawn Wolf 25 -5 tame",
                "press H alt", "press N", "wait 150", "press N");
            Assert.Contains("[Center] No herd wagon with caged animals within range.\n", output);
            Assert.Contains("[Center] Marked 4 animals.\n", output);
            Assert.Contains("[Center] The helicopter is busy.\n", output);
            Assert.EndsWith("> press N\n[Center] No free cage in the Herd Drakkar.\n", output);
        }

        [Fact]
        public void TransferMovesCagedAnimalsToTheNearestOtherPen()
        {
            // The first shift-H comes before the drakkar is built, so there is no other pen. With
            // the drakkar 15 m from the wagon, the second moves both animals and empties the
            // wagon.
            string output = Hosts.Run(Hosts.NewGame("[3 - Animals]\nFetchWagonCages = false\n"),
                (LoadWagon + "|press H shift|build ELVOTIA_HerdDrakkar 35 15|press H shift|look ELVOTIA_HerdWagon|hover").Split('|'));
            Assert.Contains("[Center] No other pen within 18 m.\n", output);
            Assert.Contains("[Center] Moved 2 animals to Herd Drakkar.\n", output);
            Assert.Contains("[Hover] Herd Wagon: Cages 0/4 ·", output);
        }
    }

    [Collection("world")]
    public class DeckTests
    {
        private readonly World m_world;

        public DeckTests(World world)
        {
            m_world = world;
        }

        [Fact]
        public void DeckIgnoresItsHullAndKeepsItsPlaceOnIt()
        {
            // x = 8000 keeps this ship away from the other World tests.
            m_world.Run("goto 8000 0", "build ELVOTIA_HerdDrakkar 8010 0");
            HerdTransport ship = HerdTransport.FindNearestShip(HostSession.Ground(8010f, 0f), 3f);
            Transform deck = ship.transform.Find("Deck");
            Collider floor = deck.GetComponent<Collider>();
            Assert.NotNull(deck.GetComponent<DeckFloor>());
            // The true argument includes inactive colliders, so every hull collider must be the
            // floor itself or set to ignore it.
            foreach (Collider hull in ship.GetComponentsInChildren<Collider>(true))
            {
                Assert.True(hull == floor || Physics.GetIgnoreCollision(floor, hull));
            }

            Vector3 local = deck.localPosition;
            // The ship moves and the deck is pushed 1 m down. After one frame the deck must sit at
            // its old local position relative to the moved ship.
            ship.transform.position += new Vector3(3f, 0f, 2f);
            deck.position += Vector3.down;
            m_world.Session.Frames(HostSession.FrameTime);
            Assert.Equal(ship.transform.TransformPoint(local), deck.position);
        }
    }
}

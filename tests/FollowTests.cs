/*
 * Tests the herd wagon by running host commands: following after a long goto, driving speed,
 * turning and ground contact, and the mule's leg and hitch animation. FollowTests hands
 * Hosts.NewGame a config section for each case and reads only the printed output. DriveTests
 * shares one World through the "world" collection, builds each wagon at its own distant x, and
 * steps single frames to check the wagon's components directly.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Skyherd.Tests
{
    public class FollowTests
    {
        // A goto past TeleportDistance brings a following wagon to just behind the player only
        // when catch-up is allowed; V with no wagon near says so.
        [Theory]
        [InlineData(true, 192.5f, 193.5f)]
        [InlineData(false, 5f, 12f)]
        public void CatchUpAfterALongGoto(bool allowed, float lowest, float highest)
        {
            // The first "press V" comes before any wagon exists, so it must print the no-wagon
            // line; the second, after building at x=5, starts following.
            string output = Hosts.Run(Hosts.NewGame("[4 - Wagon]\nAllowTeleportCatchup = " + allowed + "\n"), "press V",
                "build ELVOTIA_HerdWagon 5 0", "press V", "goto 200 0", "wait 1", "where ELVOTIA_HerdWagon");
            Assert.Contains("[Center] No herd wagon close enough.\n", output);
            Assert.Contains("[Center] The wagon follows you.\n", output);
            // The capture is the x from the "(x, y, z)" that Pos prints. With catch-up on, the
            // player lands at x=200 and the wagon must end at 192.5 to 193.5, which is about 7
            // behind. With catch-up off, it must still be between 5 and 12 one second later.
            float x = float.Parse(Regex.Match(output, @"^ELVOTIA_HerdWagon at \((-?[\d.]+),", RegexOptions.Multiline).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(x, lowest, highest);
        }
    }

    [Collection("world")]
    public class DriveTests
    {
        private readonly World m_world;

        public DriveTests(World world)
        {
            m_world = world;
        }

        private HerdTransport Wagon(float x)
        {
            m_world.Run("goto " + x + " 0", "build ELVOTIA_HerdWagon " + (x + 5f) + " 0", "press V");
            // Returns the wagon built at x+5, searching within 3 units of its ground point.
            return HerdTransport.FindNearestWagon(HostSession.Ground(x + 5f, 0f), 3f);
        }

        // Drives frame by frame until the wagon stops; checks speed, turn rate and ground, returns the top speed.
        private float Drive(HerdTransport pen)
        {
            float top = 0f;
            // The cap is 900 frames, or 30 seconds. Frames(FrameTime) gives RoundToInt(1/30 × 30)
            // = 1, so each pass is exactly one frame.
            for (int i = 0; i < 900; i++)
            {
                Vector3 from = pen.transform.position;
                float yaw = pen.transform.eulerAngles.y;
                m_world.Session.Frames(HostSession.FrameTime);
                Vector3 step = pen.transform.position - from;
                step.y = 0f;
                // The speed counts only horizontal movement, since y follows the ground.
                float speed = step.magnitude / HostSession.FrameTime;
                Assert.Equal(speed, pen.TravelSpeed, 1);
                Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(yaw, pen.transform.eulerAngles.y)), 0f, SkyherdPlugin.TurnSpeed.Value * HostSession.FrameTime + 0.01f);
                Assert.Equal(HostSession.Ground(pen.transform.position.x, pen.transform.position.z).y, pen.transform.position.y, 3);
                top = Mathf.Max(top, pen.TravelSpeed);
                // The first 31 frames are skipped, so a wagon that has not yet started is not
                // taken as stopped.
                if (i > 30 && speed == 0f)
                {
                    break;
                }
            }
            return top;
        }

        [Fact]
        public void WagonDrivesAfterThePlayerStopsBehindAndStaysWhenToggled()
        {
            HerdTransport pen = Wagon(6000f);
            // Interact is called with its second argument true, where the host's use command
            // passes false. It must return false and leave the wagon following.
            Assert.True(pen.GetComponentInChildren<HerdConsole>().Interact(m_world.Session.Player, true, false) == false && pen.IsFollowing());
            m_world.Run("goto 6060 0");
            Assert.Equal(SkyherdPlugin.FollowSpeed.Value, Drive(pen), 2);
            Vector3 gap = m_world.Session.Player.transform.position - pen.transform.position;
            gap.y = 0f;
            Assert.Equal(SkyherdPlugin.StopDistance.Value, gap.magnitude, 1);

            // "run" switches the player to running, so the next drive must peak at SprintSpeed.
            // The second "run" switches back before V stops following.
            m_world.Run("run", "goto 6120 0");
            Assert.Equal(SkyherdPlugin.SprintSpeed.Value, Drive(pen), 2);
            m_world.Run("run", "press V");
            Vector3 stay = pen.transform.position;
            m_world.Run("goto 6150 0", "wait 3");
            Assert.False(pen.IsFollowing());
            Assert.Equal(stay, pen.transform.position);
        }

        [Fact]
        public void MuleLegsSwingWhileTravellingAndTheHitchTurnsWithinItsAngle()
        {
            HerdTransport pen;
            // The mule model is supplied only while the wagon is built.
            using (Hosts.Model("mule.glb", Mule.Model))
            {
                pen = Wagon(7000f);
            }
            Mesh mesh = pen.GetComponentInChildren<MuleGait>().GetComponentInChildren<MeshFilter>().sharedMesh;
            Transform hitch = pen.GetComponentInChildren<HitchPivot>().transform;
            // This is a copy of the vertices at rest, compared against the mesh later.
            Vector3[] rest = mesh.vertices;
            m_world.Run("goto 7060 0");
            float widest = 0f;
            bool swung = false;
            for (int i = 0; i < 60; i++)
            {
                m_world.Session.Frames(HostSession.FrameTime);
                // Using DeltaAngle from 0 means a local yaw of 350 counts as 10 degrees.
                widest = Mathf.Max(widest, Mathf.Abs(Mathf.DeltaAngle(0f, hitch.localEulerAngles.y)));
                swung |= mesh.vertices[3] != rest[3];
            }
            Assert.True(swung);
            // Within 60 frames (2 seconds) the hitch must reach its configured angle but not
            // exceed it.
            Assert.Equal(SkyherdPlugin.HitchAngle.Value, widest, 1);

            // After 15 more seconds the wagon has stopped, and the legs must be back exactly at
            // rest.
            m_world.Run("wait 15");
            Assert.Equal(rest, mesh.vertices);
        }
    }
}

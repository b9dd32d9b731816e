/*
 * Keeps objects and players fixed relative to another transform every frame. HerdPin reapplies a
 * stored local pose. HerdCarry follows a target's position plus a world offset and copies the
 * target's rotation. HerdPassenger does the same for a player: Attach sets it up, LateUpdate calls
 * Place every frame, and Drop ends it. While a passenger has a target, the Harmony prefix skips
 * Character.UpdateMotion, so the game's own movement does not fight the placement.
 */
using HarmonyLib;
using UnityEngine;
namespace Skyherd
{
    public class HerdMark : MonoBehaviour
    {
    }

    public class HerdPin : MonoBehaviour
    {
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;

        /// <summary>
        /// This runs after Update and animation, so the stored pose overrides anything else that
        /// moved the object this frame.
        /// </summary>
        private void LateUpdate()
        {
            transform.localPosition = LocalPosition;
            transform.localRotation = LocalRotation;
            transform.localScale = LocalScale;
        }
    }

    public class HerdCarry : MonoBehaviour
    {
        public Transform Target;
        public Vector3 WorldOffset;
        public Vector3 HangOffset;

        private void LateUpdate()
        {
            if (Target == null)
            {
                return;
            }
            // The offset stays in world axes and does not turn with the target.
            transform.position = Target.position + WorldOffset;
            transform.rotation = Target.rotation;
        }
    }

    public class HerdPassenger : MonoBehaviour
    {
        public Transform Target;
        public Vector3 WorldOffset;
        private bool m_gravitySaved;
        private bool m_hadGravity;
        private static AccessTools.FieldRef<Character, float> s_air;

        public static HerdPassenger Attach(Player player, Transform heli)
        {
            HerdPassenger passenger = player.GetComponent<HerdPassenger>();
            if (passenger == null)
            {
                passenger = player.gameObject.AddComponent<HerdPassenger>();
            }
            passenger.Target = heli;
            // The offset is captured at attach time, so the player stays where they stood; for
            // example, a player 2 m above heli stays 2 m above it.
            passenger.WorldOffset = player.transform.position - heli.position;
            passenger.Place(player.transform.position);
            return passenger;
        }

        public void Drop(Vector3 deck)
        {
            Target = null;
            Place(deck);
            Rigidbody rigidBody = GetComponent<Rigidbody>();
            if (rigidBody != null && m_gravitySaved)
            {
                rigidBody.useGravity = m_hadGravity;
            }
            // Removing the component clears the saved gravity flag, so a later Attach records
            // gravity afresh.
            Destroy(this);
        }

        private void LateUpdate()
        {
            if (Target == null)
            {
                return;
            }
            Place(Target.position + WorldOffset);
        }

        private void Place(Vector3 pos)
        {
            Player player = GetComponent<Player>();
            Rigidbody rigidBody = GetComponent<Rigidbody>();
            if (rigidBody != null)
            {
                // Gravity is saved only once, because every Place turns it off and a second save
                // would record false.
                if (!m_gravitySaved)
                {
                    m_hadGravity = rigidBody.useGravity;
                    m_gravitySaved = true;
                }
                rigidBody.useGravity = false;
                rigidBody.linearVelocity = Vector3.zero;
                rigidBody.angularVelocity = Vector3.zero;
                rigidBody.position = pos;
            }
            transform.position = pos;
            if (player != null)
            {
                player.StopMovement();
                // Sets the private m_maxAirAltitude to the current height on each call, so the
                // recorded peak height follows the carried player.
                AirAltitude(player) = pos.y;
                ZNetView view = player.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().SetPosition(pos);
                }
            }
        }

        private static ref float AirAltitude(Character character)
        {
            if (s_air == null)
            {
                s_air = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
            }
            return ref s_air.Invoke(character);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class PassengerMotionPatch
    {
        private static bool Prefix(Character __instance)
        {
            HerdPassenger passenger = __instance.GetComponent<HerdPassenger>();
            // Returning false makes Harmony skip the original method while a target is set.
            return passenger == null || passenger.Target == null;
        }
    }
}

using UnityEngine;

namespace Skyherd
{
    // A walk-on surface inside the hold of a ship.
    //
    // The deck is a dynamic body parented to the hull. It never sleeps, and every physics
    // step it is woken, stopped and put back at its original pose relative to its parent.
    // A deck without a parent is left alone.
    public class DeckFloor : MonoBehaviour
    {
        /// <summary>
        /// The deck's collider is never touched by the physics solver on its own terms; everything
        /// below re-seats it each step instead.
        /// </summary>
        private Rigidbody m_body;
        private Vector3 m_localPos;
        private Quaternion m_localRot;

        private void Awake()
        {
            m_body = GetComponent<Rigidbody>();
            // The pose is captured once, so any later move or reparent of the deck is not picked
            // up as its resting place.
            m_localPos = transform.localPosition;
            m_localRot = transform.localRotation;
            // A sleeping deck does not move with the ship, so it never sleeps.
            if (m_body != null)
                m_body.sleepThreshold = 0f;
        }

        // Turns off collision between every deck on the ship and the rest of the ship.
        public static void SeparateFromHull(GameObject ship)
        {
            if (ship == null) return;
            foreach (var f in ship.GetComponentsInChildren<DeckFloor>(true))
                f.IgnoreShip();
        }

        /// <summary>
        /// This walks from transform.root, so when the ship sits under another object, that
        /// object's colliders are ignored too.
        /// </summary>
        private void IgnoreShip()
        {
            Collider own = GetComponent<Collider>();
            if (own == null) return;
            // Every collider under the root, since a prefab may be split across children.
            foreach (Collider other in transform.root.GetComponentsInChildren<Collider>(true))
                if (other != null && other != own)
                    Physics.IgnoreCollision(own, other, true);
        }

        private void FixedUpdate()
        {
            Transform hull = transform.parent;
            if (hull == null || m_body == null)
                return;
            // Woken every step because a body that fell asleep would stop being placed between
            // resets.
            m_body.WakeUp();
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
            // Body position and rotation are written, not the transform, so the pose applies to
            // this physics step; the zeroed velocities keep the solver from carrying it off again.
            m_body.position = hull.TransformPoint(m_localPos);
            m_body.rotation = hull.rotation * m_localRot;
        }

        // Anything that hits the deck and is not a character stops colliding with it.
        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null || collision.collider == null)
                return;
            // Characters keep colliding so they can stand on the deck; any other pair is ignored
            // from first contact and never restored.
            if (collision.collider.GetComponentInParent<Character>() != null)
                return;
            Collider own = GetComponent<Collider>();
            if (own != null)
                Physics.IgnoreCollision(own, collision.collider, true);
        }
    }
}

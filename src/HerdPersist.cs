/*
 * Takes objects out of the game's saving and simulation. MakeNonPersistent marks the object's
 * network ZDO as not persistent. Quiet does that first, then works through the object and its
 * children, including inactive ones. It disables selected AI, character and sync components and
 * every collider, makes rigidbodies kinematic with no gravity, and tags the object with HerdMark.
 */
using UnityEngine;

namespace Skyherd
{
    internal static class HerdPersist
    {
        internal static void MakeNonPersistent(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            ZNetView view = go.GetComponent<ZNetView>();
            // An object without a valid network view has no ZDO to change, so nothing happens.
            if (view == null || !view.IsValid())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo != null)
            {
                zdo.Persistent = false;
            }
        }

        internal static void Quiet(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            MakeNonPersistent(go);
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null)
                {
                    continue;
                }
                string typeName = behaviour.GetType().Name;
                // Matching uses the exact runtime type name, so a component whose class has
                // another name, even a derived one, stays enabled.
                if (typeName == "Character" || typeName == "BaseAI" || typeName == "MonsterAI" ||
                    typeName == "AnimalAI" || typeName == "Tameable" || typeName == "CharacterDrop" ||
                    typeName == "CharacterTimedDestruction" || typeName == "Procreation" || typeName == "Growup" ||
                    typeName == "ZSyncTransform" || typeName == "ZSyncAnimation")
                {
                    behaviour.enabled = false;
                }
            }
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }
            foreach (Rigidbody rigidBody in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidBody == null)
                {
                    continue;
                }
                rigidBody.isKinematic = true;
                rigidBody.useGravity = false;
            }
            // The check keeps repeated calls from adding a second marker.
            if (go.GetComponent<HerdMark>() == null)
            {
                go.AddComponent<HerdMark>();
            }
        }
    }
}

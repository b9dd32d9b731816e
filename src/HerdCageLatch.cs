using UnityEngine;

namespace Skyherd
{
    public class HerdCageLatch : MonoBehaviour, Hoverable, Interactable
    {
        public HerdTransport Transport;
        public int Slot;

        public string GetHoverName()
        {
            return "Cage";
        }

        public float GetHoverOffset()
        {
            return 0.6f;
        }

        public string GetHoverText()
        {
            if (Transport == null)
            {
                return "";
            }
            return Transport.HoverText(true, Slot);
        }

        /// <summary>
        /// Alt-use calls TryStoke; a normal use releases this latch's slot. Both report handled
        /// once Transport is set, and player is null when the user is not a Player. The repeats
        /// of a held key do nothing.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (Transport == null || hold)
            {
                return false;
            }
            Player player = user as Player;
            if (alt)
            {
                Transport.TryStoke(player);
                return true;
            }
            Transport.ReleaseSlot(Slot, player);
            return true;
        }

        /// <summary>
        /// Using items on the cage is never handled here.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}

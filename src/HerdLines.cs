using UnityEngine;

namespace Skyherd
{
    // The line material for the sling cable.
    internal static class HerdLines
    {
        static Material s_mat;

        public static Material Material(Color color)
        {
            // A single base material is built once from the shader; each caller gets its own copy
            // so that colors do not overlap.
            if (s_mat == null)
            {
                s_mat = new Material(SkyherdGlb.FindValidShader());
                s_mat.name = "SkyherdLine";
            }
            Material m = new Material(s_mat);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            return m;
        }
    }

    // The console panel: hover text and interaction for the transport.
    public class HerdConsole : MonoBehaviour, Hoverable, Interactable
    {
        public HerdTransport Transport;

        public string GetHoverName()
        {
            return Transport != null ? Transport.DisplayName : "Skyherd";
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            return Transport != null ? Transport.HoverText(false, -1) : "";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key repeats the call; only the first press acts.
            if (hold) return false;
            // An unassigned console finds its transport among its parents the first time it is
            // used.
            if (Transport == null) Transport = GetComponentInParent<HerdTransport>();
            if (Transport == null) return false;
            Player p = user as Player;
            // The alternate use stokes the transport; the normal use toggles follow on a wagon
            // and announces status on anything else.
            if (alt)
            {
                Transport.TryStoke(p);
                return true;
            }
            if (Transport.Kind == HerdKind.Wagon) Transport.ToggleFollow(p);
            else Transport.AnnounceStatus(p);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}

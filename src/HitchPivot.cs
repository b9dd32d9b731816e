using UnityEngine;

namespace Skyherd
{
    // A steering pivot for a mule's harness.
    //
    // While the herd is following and moving, the pivot turns toward the lead's heading,
    // limited to the configured hitch angle, and eases back to straight otherwise.
    public class HitchPivot : MonoBehaviour
    {
        private Quaternion m_baseLocal;
        private float m_angle;

        private void Awake()
        {
            m_baseLocal = transform.localRotation;
        }

        private void LateUpdate()
        {
            HerdTransport transport = GetComponentInParent<HerdTransport>();

            // The fallback of 40 degrees applies when the config entry is not bound.
            float max = SkyherdPlugin.HitchAngle != null ? SkyherdPlugin.HitchAngle.Value : 40f;
            float target = 0f;
            // Below a travel speed of 0.3, or a hitch angle of 1 degree or less, the target stays
            // straight ahead.
            if (transport != null && transport.IsFollowing() && transport.TravelSpeed > 0.3f && max > 1f)
                target = Mathf.Clamp(
                    Mathf.DeltaAngle(transport.transform.eulerAngles.y, transport.LeadYaw), -max, max);

            // At 160 degrees per second a full 40 degree swing takes 0.25 s.
            m_angle = Mathf.MoveTowardsAngle(m_angle, target, 160f * Time.deltaTime);
            transform.localRotation = m_baseLocal * Quaternion.Euler(0f, m_angle, 0f);

            PlantOnGround();
        }

        // Tilt the harness to the slope and seat it on the ground.
        //
        // The slope is sampled ahead of and behind the harness along the pivot's facing,
        // and the tilt is limited to 18 degrees either way.
        private void PlantOnGround()
        {
            Transform harness = transform.Find("Harness");
            if (harness == null || ZoneSystem.instance == null)
                return;

            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.forward;
            fwd.Normalize();

            float half = 1.4f;
            float hereY;
            // The tilt below still applies when only this centre sample fails, as long as both
            // slope samples succeed.
            bool here = ZoneSystem.instance.GetGroundHeight(harness.position, out hereY);
            float aheadY, behindY;
            bool ahead = ZoneSystem.instance.GetGroundHeight(
                harness.position + fwd * half, out aheadY);
            bool behind = ZoneSystem.instance.GetGroundHeight(
                harness.position - fwd * half, out behindY);
            if (ahead && behind)
            {
                // Rise over the 2.8 m between samples; for example ahead 0.5 and behind 0 gives
                // atan(0.5 / 2.8), about 10.1 degrees of pitch about X.
                float grade = Mathf.Atan2(aheadY - behindY, half * 2f) * Mathf.Rad2Deg;
                harness.localRotation = Quaternion.Euler(Mathf.Clamp(grade, -18f, 18f), 0f, 0f);
            }

            if (!here)
                return;

            // The lowest point of the harness's rendered geometry is set on the ground;
            // line renderers are not counted.
            float lowest = 0f;
            bool found = false;
            foreach (Renderer r in harness.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is LineRenderer)
                    continue;
                // Keeps the smallest bounds minimum seen so far.
                if (found && r.bounds.min.y >= lowest)
                    continue;
                lowest = r.bounds.min.y;
                found = true;
            }
            // With no counted renderer, the harness origin itself is set to ground height.
            if (!found)
            {
                Vector3 p = harness.position;
                p.y = hereY;
                harness.position = p;
                return;
            }
            // A shift by the gap; for example lowest 10.3 over ground at 10.0 moves it down 0.3.
            harness.position += Vector3.up * (hereY - lowest);
        }
    }
}

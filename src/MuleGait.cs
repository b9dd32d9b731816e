using UnityEngine;

namespace Skyherd
{
    // A walk cycle for a mule.
    //
    // Her body is a single procedural mesh, so the legs are found by vertex position:
    // each leg is the group of vertices in a box beside her body, and each swings about
    // its hip around the X axis. Diagonal legs move together, as in a trot.
    public class MuleGait : MonoBehaviour
    {
        private const float HipHeight = 0.28f;
        private const float LegTop = 0.3f;
        // Front leg band along Z.
        private const float FrontZMin = 0.08f;
        private const float FrontZMax = 0.26f;
        // Hind leg band along Z, and the highest vertex counted as hind leg.
        private const float HindZMin = -0.22f;
        private const float HindZMax = -0.02f;
        private const float HindTop = 0.26f;

        private Mesh m_mesh;
        private Vector3[] m_rest;
        private Vector3[] m_posed;
        private int[] m_leg;
        private Vector3[] m_hip;
        private Vector3[] m_thigh;
        private float m_phase;
        private float m_blend;

        private void Awake()
        {
            MeshFilter mf = GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null)
                return;

            // A copy, because the prefab's own mesh is shared and must not be posed.
            // It is destroyed with this component.
            m_mesh = Instantiate(mf.sharedMesh);
            m_mesh.name = mf.sharedMesh.name + "_gait";
            mf.sharedMesh = m_mesh;

            // Done before the rest pose is read, so the collapsed tail is part of rest; its point
            // at z = -0.26 lies outside the hind band and never joins a leg.
            HideTail();

            m_rest = m_mesh.vertices;
            m_posed = new Vector3[m_rest.Length];
            m_leg = new int[m_rest.Length];
            m_hip = new Vector3[4];
            m_thigh = new Vector3[4];
            int[] count = new int[4];
            int[] thighCount = new int[4];

            for (int i = 0; i < m_rest.Length; i++)
            {
                Vector3 v = m_rest[i];
                m_leg[i] = -1;
                // Vertices within 0.075 of the centre line belong to the body, never a leg.
                if (Mathf.Abs(v.x) < 0.075f)
                    continue;
                // The two Z bands do not overlap, so a vertex falls in at most one.
                bool hind = v.z >= HindZMin && v.z <= HindZMax && v.y <= HindTop;
                bool front = v.z >= FrontZMin && v.z <= FrontZMax && v.y <= LegTop;
                if (!hind && !front)
                    continue;

                // Index 0 is front +X, 1 front -X, 2 hind +X, 3 hind -X.
                int leg = (hind ? 2 : 0) + (v.x > 0f ? 0 : 1);
                m_leg[i] = leg;
                m_hip[leg] += v;
                count[leg]++;

                // The hip is read from the upper part of the limb where there is one.
                if (v.y > FrontZMin)
                {
                    m_thigh[leg] += v;
                    thighCount[leg]++;
                }
            }

            for (int i = 0; i < 4; i++)
            {
                // A leg with no vertices keeps a zero hip, and no vertex points at it.
                if (count[i] == 0)
                    continue;
                if (thighCount[i] > 0)
                    m_hip[i] = m_thigh[i] / thighCount[i];
                else
                    m_hip[i] /= count[i];
                // Only Z of the hip is taken from the vertices; its height is fixed at 0.22 for
                // hind legs and 0.28 for front legs, and X is never used by the swing.
                m_hip[i].y = i >= 2 ? 0.22f : HipHeight;
            }
            SkyherdPlugin.Log.LogInfo($"Skyherd: mule gait vertices " +
                $"{count[0]}, {count[1]}, {count[2]}, {count[3]}.");
        }

        // Collapses every vertex behind the body into a single point, hiding the tail.
        private void HideTail()
        {
            Vector3[] v = m_mesh.vertices;
            Vector3 into = new Vector3(0f, 0.14f, -0.26f);
            bool changed = false;
            for (int i = 0; i < v.Length; i++)
                if (v[i].z < -0.26f) { v[i] = into; changed = true; }
            if (!changed)
                return;
            m_mesh.vertices = v;
            m_mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            if (m_mesh != null)
                Destroy(m_mesh);
        }

        private void LateUpdate()
        {
            if (m_mesh == null || m_rest == null)
                return;
            HerdTransport transport = GetComponentInParent<HerdTransport>();
            float speed = transport != null ? transport.TravelSpeed : 0f;

            // Eased in and out rather than switched, so she goes from standing to
            // walking smoothly.
            float want = speed > 0.25f ? 1f : 0f;
            // At 3 per second the blend goes from standing to full walk in about a third of a
            // second.
            m_blend = Mathf.MoveTowards(m_blend, want, Time.deltaTime * 3f);
            if (m_blend <= 0.001f)
            {
                // The rest pose is uploaded once on arrival, not every idle frame.
                if (!m_resting)
                {
                    m_mesh.vertices = m_rest;
                    m_resting = true;
                }
                return;
            }

            // The cycle advances with travel speed.
            m_phase += speed * Time.deltaTime * 3.2f;
            // Largest swing either way, in radians.
            float swing = 0.55f * m_blend;

            // Non-leg vertices are copied every frame because the whole array is uploaded.
            for (int i = 0; i < m_rest.Length; i++)
            {
                int leg = m_leg[i];
                if (leg < 0)
                {
                    m_posed[i] = m_rest[i];
                    continue;
                }

                // Diagonal pairs are half a cycle apart.
                float offset = (leg == 0 || leg == 3) ? 0f : Mathf.PI;
                // Legs 0 and 3 swing together, opposite legs 1 and 2.
                float a = Mathf.Sin(m_phase + offset) * swing;

                // A rotation in the Y-Z plane about the hip; X is untouched.
                Vector3 v = m_rest[i];
                float dy = v.y - m_hip[leg].y;
                float dz = v.z - m_hip[leg].z;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                v.y = m_hip[leg].y + dy * c - dz * s;
                v.z = m_hip[leg].z + dy * s + dz * c;
                m_posed[i] = v;
            }

            m_mesh.vertices = m_posed;
            m_resting = false;
        }
        private bool m_resting = true;
    }
}

using UnityEngine;

namespace StandingStonesOfValheim
{
    // Slides a leaning prop up against the pillar, measured from the pillar's colliders in game.
    internal class LeanOnStone : MonoBehaviour
    {
        public Transform m_pillar;
        public int m_side;

        private void Start()
        {
            Transform parent = transform.parent;
            if (parent == null || m_pillar == null)
            {
                return;
            }

            // Straight back, out from this side of the circle.
            Vector3 back = parent.TransformDirection(new Vector3(0, 0, -m_side)).normalized;

            Collider[] cols = m_pillar.GetComponentsInChildren<Collider>();
            float deepest = float.MaxValue;

            // Every corner of this prop's own meshes, in world space, fired back at the pillar;
            // the nearest hit says how far the prop can move.
            foreach (MeshFilter f in GetComponentsInChildren<MeshFilter>())
            {
                if (f.sharedMesh == null)
                {
                    continue;
                }

                Bounds raw = f.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = raw.center + Vector3.Scale(raw.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1f : 1f));
                    Vector3 p = f.transform.TransformPoint(corner);

                    // Starts 2.5 back from the corner, so a corner already inside the pillar gives
                    // a negative gap and the prop moves out.
                    Ray r = new Ray(p - back * 2.5f, back);
                    foreach (Collider cl in cols)
                    {
                        RaycastHit h;
                        if (!cl.enabled || !cl.Raycast(r, out h, 5.5f))
                        {
                            continue;
                        }

                        // The smallest gap over all corners, so the nearest corner touches first.
                        deepest = Mathf.Min(deepest, h.distance - 2.5f);
                    }
                }
            }

            if (deepest == float.MaxValue)
            {
                // No hit leaves the prop where it was built.
                return;
            }

            // Slightly short of the surface.
            transform.position += back * (deepest - 0.02f);
        }
    }
}

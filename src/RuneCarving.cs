/*
 * At start, casts one ray along the object's forward axis from 1.5 units behind it, tests it
 * against every enabled collider under the pillar out to 4 units, and takes the nearest hit;
 * without a pillar or a hit the object stays where it was placed.
 */
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Sits the rune on the nearest surface of the pillar in front of it, facing out from it.
    internal class RuneCarving : MonoBehaviour
    {
        public Transform m_pillar;

        private void Start()
        {
            if (m_pillar == null)
            {
                return;
            }

            Vector3 ahead = transform.forward;
            Ray ray = new Ray(transform.position - ahead * 1.5f, ahead);

            bool hit = false;
            RaycastHit best = new RaycastHit();
            foreach (Collider c in m_pillar.GetComponentsInChildren<Collider>())
            {
                RaycastHit h;
                if (!c.enabled || !c.Raycast(ray, out h, 4f))
                {
                    continue;
                }

                // The hit flag, not the default best, says whether best holds a real hit, so the
                // first hit is always taken and later ones only if nearer.
                if (!hit || h.distance < best.distance)
                {
                    best = h;
                }
                hit = true;
            }

            if (!hit)
            {
                return;
            }

            transform.position = best.point + best.normal * 0.03f;
            transform.rotation = Quaternion.LookRotation(-best.normal, Vector3.up);
        }
    }
}

using RoR2;
using UnityEngine;

namespace OppressorMk2.Components
{
    /// <summary>
    /// Finds the nearest qualifying hit along an aim ray. If there is none, it returns the point at
    /// maxRange along the ray.
    /// </summary>
    public static class OppressorAimHelper
    {
        /// <summary>
        /// Point the owner's aim ray would hit (world / map). Ignores the owner and very close hits, so AOE follows where you look — not toward a double-jump or other vertical velocity.
        /// </summary>
        public static Vector3 ResolveAimPoint(GameObject ownerObj, Ray aimRay, float maxRange)
        {
            Vector3 fallback = aimRay.origin + aimRay.direction * maxRange;
            // RaycastAll returns hits in no set order, so the loop keeps the smallest distance
            // itself.
            RaycastHit[] hits = Physics.RaycastAll(
                aimRay,
                maxRange,
                LayerIndex.CommonMasks.bullet,
                QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return fallback;

            Transform ownerRoot = ownerObj ? ownerObj.transform : null;
            float bestDist = float.MaxValue;
            Vector3 bestPoint = fallback;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // Hits closer than 0.4 m are ignored.
                if (h.distance < 0.4f)
                    continue;
                if (h.distance >= bestDist)
                    continue;
                Collider col = h.collider;
                if (!col)
                    continue;
                // Colliders under the owner, and hurtboxes whose health belongs to the owner, are
                // both skipped.
                if (ownerRoot && col.transform.IsChildOf(ownerRoot))
                    continue;
                var hb = col.GetComponent<HurtBox>();
                if (hb && hb.healthComponent && hb.healthComponent.gameObject == ownerObj)
                    continue;
                bestDist = h.distance;
                bestPoint = h.point;
            }

            return bestPoint;
        }
    }
}

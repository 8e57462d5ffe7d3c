/*
 * Spatters blood when a platform is pushed. Effect allows one call per platform every 0.05 s,
 * using a per-platform timestamp. It throws a blob below the platform, against the push direction.
 * It also leaves a ground stain 40% of the time and a brief streak aligned with the push 25% of
 * the time.
 */
using System.Collections.Generic;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>Itilen platforma kan sicramasi ve zeminde kirmizi leke.</summary>
    internal static class BloodPush
    {
        private static readonly Dictionary<ControlPlatform, float> last = new Dictionary<ControlPlatform, float>();

        public static void Effect(ControlPlatform platform, Vector2 input)
        {
            if (platform == null)
                return;
            float time = Time.time;
            // Calls arriving less than 0.05 s after the last accepted one for this platform do
            // nothing and do not move its timestamp.
            if (last.TryGetValue(platform, out float prev) && time - prev < 0.05f)
                return;
            last[platform] = time;

            SpriteRenderer ren = platform.GetComponent<SpriteRenderer>();
            int layer = ren != null ? ren.sortingLayerID : 0;
            // Effects draw two orders above the platform sprite; without a SpriteRenderer they
            // fall back to layer 0, order 50.
            int order = ren != null ? ren.sortingOrder + 2 : 50;
            Vector3 platformPos = platform.transform.position;
            // A zero input normalizes to zero, so the blob then only moves down and by its random
            // spread.
            Vector2 dir = -input.normalized;
            BloodFx.Blob(platformPos + Vector3.down * 0.3f, (dir + Vector2.down * 0.6f + VisualRandom.InsideUnitCircle() * 0.4f) * VisualRandom.Range(3f, 6f), VisualRandom.Range(0.15f, 0.3f), layer, order);
            if (VisualRandom.Range(0f, 1f) < 0.4f)
                BloodStain.TryCreate(platformPos + Vector3.down * 0.55f, VisualRandom.Range(0.3f, 0.45f));
            if (VisualRandom.Range(0f, 1f) < 0.25f)
            {
                Debris streak = Debris.Spawn(BloodArt.Streak, platformPos, 1.2f, new Color(0.9f, 0.1f, 0.25f, 0.8f), layer, order);
                // Atan2 of the raw input turns the streak to face the push direction; GrowX then
                // stretches it along that axis.
                streak.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(input.y, input.x) * Mathf.Rad2Deg);
                streak.MaxLife = 0.25f;
                streak.GrowX = 2f;
            }
        }
    }
}

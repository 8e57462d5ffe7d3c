/*
 * Emits a blood trail behind a missile sprite. Start plays a whoosh. Every 0.025 s, LateUpdate
 * spawns an ember behind the sprite and, 30% of the time, a blob. Live and Any count enabled
 * instances the same way the black hole does.
 */
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    // A blood trail streaming out behind the missile's own sprite.
    internal sealed class BloodMissile : MonoBehaviour
    {
        internal static int Live;
        private SpriteRenderer ren;
        private float timer;

        public static bool Any => Live > 0;
        private void OnEnable() { Live++; }
        private void OnDisable() { Live--; }

        private void Start()
        {
            ren = GetComponent<SpriteRenderer>();
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 1f, 0.7f);
        }

        private void LateUpdate()
        {
            if (ren == null) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Emits at most one puff per frame, whatever the frame time.
            timer = 0.025f;
            // `up` is the travel direction, so the trail streams out behind.
            var back = -(Vector2)transform.up;
            // The spawn point sits behind the centre at 0.6 of the bounds' half-diagonal.
            var pos = transform.position + (Vector3)(back * ren.bounds.extents.magnitude * 0.6f);
            // Velocity is the backward direction plus up to 0.4 of random sideways jitter, scaled
            // by a speed of 4 to 8.
            BloodFx.Ember(pos, (back + VisualRandom.InsideUnitCircle() * 0.4f) * VisualRandom.Range(4f, 8f),
                ren.sortingLayerID, ren.sortingOrder - 1);
            if (VisualRandom.Range(0f, 1f) < 0.3f)
                BloodFx.Blob(pos, back * VisualRandom.Range(2f, 4f), VisualRandom.Range(0.1f, 0.18f),
                    ren.sortingLayerID, ren.sortingOrder - 1);
        }
    }
}

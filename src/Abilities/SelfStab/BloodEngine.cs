/*
 * Turns a rocket engine red and gives it a pulsing three-part flame. Mark adds a BloodEngine to an
 * engine once. It tints the body, the sprites under the first child and the particle system on the
 * second child. It builds three flame sprites and a glow sprite under the engine, all hidden at
 * first. Each LateUpdate shows or hides them to match IsEngineOn. While the engine is on, it
 * resizes them against the engine's world scale, throws embers, blobs and smoke from a random
 * flame tail, and shakes the camera. The static live counter exposes through Any whether any
 * enabled instance exists.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>Kirmizi alevli roket motoru: alevler, parlama, kor kivilcimlari ve kan dumanlari.</summary>
    internal sealed class BloodEngine : MonoBehaviour
    {
        /// <summary>
        /// The four arrays are indexed by flame number. Flame 0 is the straight, longest and widest
        /// centre flame; flames 1 and 2 are tilted 13 degrees and shifted 0.42 to either side.
        /// </summary>
        private static readonly float[] Angles = { 0f, -13f, 13f };
        private static readonly float[] Lengths = { 5.2f, 3.4f, 3.4f };
        private static readonly float[] Widths = { 1.5f, 0.95f, 0.95f };
        private static readonly float[] Sides = { 0f, -0.42f, 0.42f };
        /// <summary>
        /// Raised in OnEnable and lowered in OnDisable, so Any stays true while at least one
        /// BloodEngine is enabled.
        /// </summary>
        private static int live;
        private RocketEngine engine;
        private readonly SpriteRenderer[] flames = new SpriteRenderer[3];
        private SpriteRenderer glow;
        private float emberTimer;
        private float shakeTimer;

        public static bool Any => live > 0;

        public static void Mark(RocketEngine engine)
        {
            // A second Mark on the same engine returns here, so tints are not applied twice and no
            // second flame set is built.
            if (engine == null || engine.GetComponent<BloodEngine>() != null)
                return;
            BloodEngine marker = engine.gameObject.AddComponent<BloodEngine>();
            marker.engine = engine;

            SpriteRenderer body = engine.GetComponent<SpriteRenderer>();
            if (body != null)
                body.color *= new Color(1f, 0.55f, 0.6f);
            Transform nozzle = engine.transform.childCount > 0 ? engine.transform.GetChild(0) : null;
            if (nozzle != null)
                foreach (SpriteRenderer sr in nozzle.GetComponentsInChildren<SpriteRenderer>(true))
                    sr.color *= new Color(1f, 0.35f, 0.45f);
            ParticleSystem smokePs = engine.transform.childCount > 1 ? engine.transform.GetChild(1).GetComponent<ParticleSystem>() : null;

            // Flames start just under the body's order. Example: body order 10 gives baseOrder 9;
            // a smoke renderer on the same layer at order 8 (not below 6) lifts baseOrder to 12,
            // so the flames get 12, 11, 10 and the glow 8, all above the smoke.
            int baseOrder = body != null ? body.sortingOrder - 1 : 0;
            if (smokePs != null)
            {
                ParticleSystem.MainModule main = smokePs.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.65f, 0.45f));
                main.startSizeMultiplier *= 1.2f;
                ParticleSystemRenderer psr = smokePs.GetComponent<ParticleSystemRenderer>();
                if (psr != null && body != null && psr.sortingLayerID == body.sortingLayerID && psr.sortingOrder >= baseOrder - 3)
                    baseOrder = psr.sortingOrder + 4;
            }
            int layer = body != null ? body.sortingLayerID : 0;
            int flameOrder = baseOrder + 1;

            for (int i = 0; i < 3; i++)
            {
                GameObject flameObj = new GameObject("BloodFlame" + i);
                flameObj.transform.SetParent(engine.transform, false);
                SpriteRenderer sr = flameObj.AddComponent<SpriteRenderer>();
                sr.sprite = BloodArt.Flame;
                sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
                sr.sortingLayerID = layer;
                // The centre flame (i = 0) is drawn on top and each side flame one step lower.
                sr.sortingOrder = flameOrder - 1 - i;
                // Stays hidden until LateUpdate finds the engine on.
                sr.enabled = false;
                marker.flames[i] = sr;
            }
            GameObject glowObj = new GameObject("BloodFlameGlow");
            glowObj.transform.SetParent(engine.transform, false);
            marker.glow = glowObj.AddComponent<SpriteRenderer>();
            marker.glow.sprite = IceArt.Glow;
            marker.glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            marker.glow.sortingLayerID = layer;
            // The glow sits below every flame, since the lowest flame uses flameOrder - 3.
            marker.glow.sortingOrder = flameOrder - 5;
            marker.glow.enabled = false;
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.6f, 0.8f);
        }

        private void OnEnable() => live++;
        private void OnDisable() => live--;

        private void LateUpdate()
        {
            if (this.engine == null)
                return;
            bool on = this.engine.IsEngineOn();
            foreach (SpriteRenderer sr in this.flames)
                if (sr != null)
                    sr.enabled = on;
            if (this.glow != null)
                this.glow.enabled = on;
            if (!on)
                return;

            // Cancels the engine's world y scale so the sizes below are in world units. Example:
            // lossyScale.y 2 gives 0.5. Near-zero scale falls back to 1. The same factor also
            // scales the x offsets.
            float fixScale = Mathf.Abs(this.engine.transform.lossyScale.y) > 0.0001f ? 1f / Mathf.Abs(this.engine.transform.lossyScale.y) : 1f;
            Vector3 spriteSize = BloodArt.Flame.bounds.size;
            Vector3 flameBase = new Vector3((float)this.engine.offset.x, (float)this.engine.offset.y * 0.35f, 0f);
            for (int i = 0; i < 3; i++)
            {
                Transform t = this.flames[i].transform;
                // Two fast sines with different rates per flame keep the length factor between
                // 0.82 and 1.18, so the flames flicker out of step.
                float pulse = 1f + 0.12f * Mathf.Sin(Time.time * (37f + i * 7f)) + 0.06f * Mathf.Sin(Time.time * (61f + i * 11f));
                t.localPosition = flameBase + new Vector3(Sides[i] * fixScale, 0f, 0f);
                // The 180 degrees turns the flame sprite to point out of the engine's back; the
                // array angle adds the fan spread.
                t.localRotation = Quaternion.Euler(0f, 0f, 180f + Angles[i]);
                // Dividing by the sprite's own size turns a target world size into a scale.
                // Example: Lengths 5.2 on a sprite 2 units tall gives a y scale of 2.6 × pulse ×
                // fixScale.
                t.localScale = new Vector3(Widths[i] * (1f + 0.06f * Mathf.Sin(Time.time * 23f + i)) / spriteSize.x * fixScale, Lengths[i] * pulse / spriteSize.y * fixScale, 1f);
            }
            Vector3 glowSize = IceArt.Glow.bounds.size;
            this.glow.transform.localPosition = flameBase + new Vector3(0f, 1.6f * fixScale, 0f);
            this.glow.transform.localScale = new Vector3(4f / glowSize.x * fixScale, 6f / glowSize.y * fixScale, 1f);
            this.glow.color = new Color(1f, 0.25f, 0.35f, 0.35f + 0.1f * Mathf.Sin(Time.time * 30f));

            this.emberTimer -= Time.deltaTime;
            if (this.emberTimer <= 0f)
            {
                // The timer is reset to 0.02 rather than carried over, so at most one ember spawns
                // per frame.
                this.emberTimer = 0.02f;
                Vector2 backward = (Vector2)this.engine.transform.up;
                // Truncating a value below 2.99 only yields 0, 1 or 2, a valid flame index.
                int flameIndex = (int)VisualRandom.Range(0f, 2.99f);
                // The spawn point lies three quarters of the sprite height along the flame's
                // negative local y, so it turns and scales with that flame.
                Vector3 tail = this.flames[flameIndex].transform.TransformPoint(new Vector3(0f, -spriteSize.y * 0.75f, 0f));
                BloodFx.Ember(tail, (backward + VisualRandom.InsideUnitCircle() * 0.5f) * VisualRandom.Range(6f, 12f), this.flames[flameIndex].sortingLayerID, this.flames[flameIndex].sortingOrder + 3);
                // On top of every ember, a blob follows 35% of the time and smoke 12% of the time,
                // each ordered around that flame.
                if (VisualRandom.Range(0f, 1f) < 0.35f)
                    BloodFx.Blob(tail, backward * VisualRandom.Range(6f, 11f), VisualRandom.Range(0.14f, 0.28f), this.flames[flameIndex].sortingLayerID, this.flames[flameIndex].sortingOrder + 2);
                if (VisualRandom.Range(0f, 1f) < 0.12f)
                    BloodFx.Smoke(tail, 1.2f, this.flames[flameIndex].sortingLayerID, this.flames[flameIndex].sortingOrder - 2);
            }
            this.shakeTimer -= Time.deltaTime;
            if (this.shakeTimer <= 0f)
            {
                // Gives a light camera shake every quarter second while the engine stays on.
                this.shakeTimer = 0.25f;
                IceVisuals.ShakeCamera(0.06f);
            }
        }
    }
}

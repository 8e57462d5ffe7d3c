/*
 * Blood effects for roll events. Charged, Water, Rescued and Released are separate entry points.
 * Water throttles per roll and also plays the kill zone's own splash through reflection. Released
 * adds a BloodRollTrail the first time and only restarts it afterwards. The trail shows a spinning
 * shield ring only while the roll's PlayerCollision exists, is not destroyed and is invulnerable,
 * and the roll is active. It also drops streaks and blobs every 0.05 s. BloodGust builds the blood
 * burst for a shockwave, sized from its radius.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>Kan temali yuvarlanma: darbe halkasi, kizil iz, kalkan efekti, suya dusunce kanli sicrama.</summary>
    internal static class BloodRoll
    {
        /// <summary>
        /// Looked up once by name. If no such method exists this is null, and the ?. in Water then
        /// skips the splash.
        /// </summary>
        private static readonly MethodInfo splashMethod = AccessTools.Method(typeof(KillZone), "SpawnWaterSplash");
        private static readonly Dictionary<Roll, float> lastWater = new Dictionary<Roll, float>();

        public static void Charged(Roll roll)
        {
            SpriteRenderer renderer = roll.GetComponent<SpriteRenderer>();
            int layer = renderer != null ? renderer.sortingLayerID : 0;
            int order = renderer != null ? renderer.sortingOrder + 3 : 50;
            Vector3 pos = roll.transform.position;
            BloodFx.Ring(pos, 1.2f, 5f, new Color(1f, 0.15f, 0.3f), layer, order, 0.35f);
            BloodFx.Flash(pos, 2.5f, layer, order, 0.6f);
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 0.8f, 1.3f);
        }

        public static void Water(Roll roll, KillZone zone)
        {
            float time = Time.time;
            // Per roll, further water hits within 0.35 s of the last accepted one are ignored.
            if (lastWater.TryGetValue(roll, out float last) && time - last < 0.35f)
                return;
            lastWater[roll] = time;

            Vector3 basePos = roll.transform.position;
            // A failing reflective call is only logged at debug level; the bubbles and burst below
            // still run.
            try
            {
                if (zone != null)
                    splashMethod?.Invoke(zone, new object[] { (Vector2)basePos });
            }
            catch (Exception ex) { Plugin.Log.LogDebug($"Su sicramasi gosterilemedi: {ex.Message}"); }

            SpriteRenderer ren = roll.GetComponent<SpriteRenderer>();
            // Without a SpriteRenderer the effects fall back to BloodFx.EffectLayer at order 30.
            int layer = ren != null ? ren.sortingLayerID : BloodFx.EffectLayer;
            int order = ren != null ? ren.sortingOrder + 2 : 30;
            for (int i = 0; i < 6; i++)
            {
                // Six bubbles start within 0.6 units of the roll and rise at 2 to 4 units per
                // second with a little sideways drift.
                Debris d = Debris.Spawn(BloodArt.Bubble, basePos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.6f), VisualRandom.Range(0.15f, 0.3f), new Color(0.85f, 0.95f, 1f, 0.9f), layer, order);
                d.Velocity = new Vector2(VisualRandom.Range(-1f, 1f), VisualRandom.Range(2f, 4f));
                d.MaxLife = 0.5f;
            }
            BloodFx.Burst(basePos, 6, 5f, 0.25f, layer, order);
        }

        public static void Rescued(Roll roll, Vector3 from)
        {
            int layer = BloodFx.EffectLayer;
            for (int i = 0; i < 6; i++)
            {
                // The puffs mark the position given in from, while the ring and flash below appear
                // at the roll's current position.
                Debris puff = Debris.Spawn(BloodArt.Puff, from + (Vector3)(VisualRandom.InsideUnitCircle() * 0.6f), VisualRandom.Range(0.5f, 0.9f), new Color(1f, 0.75f, 0.8f, 0.8f), layer, 30);
                puff.Velocity = VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 2f;
                puff.Growth = 1.2f;
                puff.MaxLife = 0.5f;
            }
            Vector3 pos = roll.transform.position;
            BloodFx.Ring(pos, 0.5f, 7f, new Color(1f, 0.2f, 0.35f), layer, 31, 0.35f);
            BloodFx.Flash(pos, 3f, layer, 30, 0.7f);
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 1f, 0.8f);
        }

        public static void Released(Roll roll)
        {
            // Reuses an existing trail so repeated releases never stack components; Restart only
            // resets its pulse phase.
            BloodRollTrail trail = roll.GetComponent<BloodRollTrail>();
            if (trail == null)
                roll.gameObject.AddComponent<BloodRollTrail>();
            else
                trail.Restart();
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.6f, 1.4f);
        }
    }

    /// <summary>Yuvarlanirken kalkan halkasi ve kizil iz gosteren bilesen.</summary>
    internal sealed class BloodRollTrail : MonoBehaviour
    {
        private Roll roll;
        private SpriteRenderer ren;
        private SpriteRenderer shield;
        private float t;
        private float timer;
        private Vector3 lastPos;

        /// <summary>
        /// Only the phase is reset; the spawn timer and last position carry on.
        /// </summary>
        public void Restart() => this.t = 0f;

        /// <summary>
        /// Start runs once, so one shield sprite is built per trail, ordered two above the roll
        /// sprite.
        /// </summary>
        private void Start()
        {
            this.roll = this.GetComponent<Roll>();
            this.ren = this.GetComponent<SpriteRenderer>();
            this.lastPos = this.transform.position;

            GameObject shieldObj = new GameObject("RollShield");
            shieldObj.transform.SetParent(this.transform, false);
            this.shield = shieldObj.AddComponent<SpriteRenderer>();
            this.shield.sprite = BloodArt.Ring;
            this.shield.sharedMaterial = IceArt.DefaultSpriteMaterial;
            this.shield.sortingLayerID = this.ren != null ? this.ren.sortingLayerID : 0;
            this.shield.sortingOrder = this.ren != null ? this.ren.sortingOrder + 2 : 50;
        }

        private void Update()
        {
            // With no Roll or SpriteRenderer on this object, Start still builds the shield but
            // Update returns here and never shows it.
            if (this.roll == null || this.ren == null || this.shield == null)
                return;

            this.t += Time.deltaTime;

            // The shield follows the collision's invulnerable flag, so it appears and disappears
            // with the protection rather than with the roll.
            PlayerCollision col = Patch_Roll_Invulnerable.colRef(this.roll);
            bool protecting = col != null && !col.IsDestroyed && col.IsInvulnerable && this.roll.gameObject.activeInHierarchy;
            this.shield.enabled = protecting;
            if (!protecting)
                return;

            // The ring spans the larger side of the roll sprite times a factor that pulses between
            // 1.17 and 1.33.
            float size = Mathf.Max(this.ren.bounds.size.x, this.ren.bounds.size.y) * (1.25f + 0.08f * Mathf.Sin(this.t * 20f));
            // The shield is a child, so dividing by the parent's world x scale keeps its world
            // size right; the floor of 0.001 avoids dividing by zero.
            this.shield.transform.localScale = Vector3.one * size / Mathf.Max(0.001f, Mathf.Abs(this.transform.lossyScale.x));
            // Spins at 720 degrees per second, two full turns.
            this.shield.transform.Rotate(0f, 0f, 720f * Time.deltaTime);
            this.shield.color = new Color(1f, 0.2f, 0.35f, 0.6f + 0.2f * Mathf.Sin(this.t * 15f));

            this.timer -= Time.deltaTime;
            Vector3 pos = this.transform.position;
            if (this.timer <= 0f)
            {
                this.timer = 0.05f;
                // lastPos is updated every frame, so this is the last frame's movement, not
                // movement since the last spawn. A roll that did not move gets no streak.
                Vector2 dir = (Vector2)(pos - this.lastPos);
                if (dir.sqrMagnitude > 0.00001f)
                {
                    Debris streak = Debris.Spawn(BloodArt.Streak, pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.55f), VisualRandom.Range(0.9f, 1.5f), new Color(1f, 0.2f, 0.36f, 0.6f), this.ren.sortingLayerID, this.ren.sortingOrder - 1);
                    streak.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
                    streak.MaxLife = 0.2f;
                }
                // Half the ticks also throw a blob outward with an upward bias.
                if (VisualRandom.Range(0f, 1f) < 0.5f)
                    BloodFx.Blob(pos, VisualRandom.InsideUnitCircle() * 4f + Vector2.up * 2f, VisualRandom.Range(0.14f, 0.26f), this.ren.sortingLayerID, this.ren.sortingOrder + 1);
            }
            this.lastPos = pos;
        }
    }

    /// <summary>Shockwave icin kan temali patlama dalgasi efektleri.</summary>
    internal static class BloodGust
    {
        /// <summary>
        /// Three rings start at 25%, 40% and 60% of the wave radius. Eighteen streaks start at 30%
        /// of the radius and fly outward. Each is paired with a blob, and the effect ends with two
        /// sounds and a strong camera shake.
        /// </summary>
        public static void Create(Shockwave wave)
        {
            Vector3 pos = wave.transform.position;
            float radius = (float)wave.radius;
            int layer = BloodFx.EffectLayer;
            int order = 25;
            BloodFx.Ring(pos, radius * 0.4f, 5f, new Color(1f, 0.25f, 0.4f, 0.95f), layer, order, 0.45f);
            BloodFx.Ring(pos, radius * 0.25f, 7f, new Color(0.6f, 0.05f, 0.45f, 0.85f), layer, order, 0.55f);
            BloodFx.Ring(pos, radius * 0.6f, 3.5f, new Color(1f, 0.85f, 0.9f, 0.7f), layer, order + 1, 0.3f);

            for (int i = 0; i < 18; i++)
            {
                // i / 18 of a full turn spaces the streaks 20 degrees apart, starting along +x.
                float angle = i / 18f * Mathf.PI * 2f;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Debris streak = Debris.Spawn(BloodArt.Streak, pos + (Vector3)(dir * radius * 0.3f), VisualRandom.Range(2f, 3.2f), new Color(1f, 0.3f, 0.45f, 0.85f), layer, order + 1);
                streak.transform.rotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                streak.Velocity = dir * VisualRandom.Range(14f, 22f);
                streak.Drag = 2f;
                streak.MaxLife = 0.35f;
                BloodFx.Blob(pos, dir * VisualRandom.Range(8f, 14f), VisualRandom.Range(0.15f, 0.3f), layer, order + 2);
            }
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 1f, 0.6f);
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.5f, 1.2f);
            IceVisuals.ShakeCamera(0.4f);
        }
    }
}

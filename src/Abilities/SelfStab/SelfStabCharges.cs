/*
 * Draws the charging look for a meteor-smash slam and grows short-lived blood cracks along
 * platforms. BloodSlamCharge turns the slam's held time into a 0–1 charge each frame. That charge
 * sets the size, colour and pulse rate of a glow, and how often rings, embers and heartbeat sounds
 * repeat. A one-off burst plays when the charge first reaches full. BloodCrack.Create measures how
 * far a crack can run while staying on the given platform, then animates it as it grows in,
 * flashes and fades. DestroySpriteOnDestroy frees a generated sprite and material with its object.
 */
using System;
using HarmonyLib;
using BoplFixedMath;
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    // Bloody slam: red pulsing aura while charging, "ready" burst at max.
    internal sealed class BloodSlamCharge : MonoBehaviour
    {
        private MeteorSmash slam;
        private SpriteRenderer ren, glow;
        private float t, ringTimer, beatTimer, emberTimer;
        private bool maxed;

        /// <summary>
        /// OnEnable runs on every re-enable, so a reused object starts unpulsed and can play the
        /// full-charge burst again.
        /// </summary>
        private void OnEnable() { t = 0f; maxed = false; }

        private void Start()
        {
            slam = GetComponent<MeteorSmash>();
            ren = GetComponent<SpriteRenderer>();
            GameObject go = new GameObject("SlamChargeGlow");
            go.transform.SetParent(transform, false);
            glow = go.AddComponent<SpriteRenderer>();
            glow.sprite = IceArt.Glow;
            glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            // The glow copies the slam's sorting layer one order lower, so it draws behind the
            // slam sprite; without a renderer it falls back to layer 0, order 0.
            glow.sortingLayerID = ren != null ? ren.sortingLayerID : 0;
            glow.sortingOrder = ren != null ? ren.sortingOrder - 1 : 0;
        }

        private void LateUpdate()
        {
            if (slam == null || ren == null || glow == null) return;
            // While the slam sprite is hidden the glow is hidden too and no timers advance, so the
            // effects resume where they stopped.
            if (!ren.enabled) { glow.enabled = false; return; }
            glow.enabled = true;

            float dt = Time.deltaTime;
            t += dt;
            // The charge is the held time over maxHoldTime, clamped to 0–1, with a 0.01 floor on
            // the divisor so a zero max cannot divide by zero; e.g. 0.6 held of 1.2 max gives 0.5.
            float charge = Mathf.Clamp01((float)Patch_MeteorSmash_Full.TimeRef(slam) / Mathf.Max(0.01f, (float)slam.maxHoldTime));
            Vector3 c = ren.bounds.center;
            // The pulse speeds up with charge: at 0.5 the sine runs at Lerp(8, 26, 0.5) = 17
            // rad/s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(8f, 26f, charge));
            // Dividing by the glow sprite's width and the parent's x scale makes the glow's world
            // width come out in units: 1.8–2.2 at no charge and 4.0–4.4 at full charge.
            float scale = (1.8f + 2.2f * charge + 0.4f * pulse) / IceArt.Glow.bounds.size.x
                        / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            glow.transform.position = c;
            glow.transform.localScale = new Vector3(scale, scale, 1f);
            glow.color = new Color(1f, 0.10f, 0.25f, 0.35f + 0.35f * charge + 0.15f * pulse);

            int layer = BloodFx.EffectLayer;
            // The timers start at 0, so the first visible frame fires a ring, an ember and a
            // heartbeat at once. Each interval then shrinks as charge rises; rings, for example,
            // go from 0.30 s to 0.12 s, or 0.21 s at half charge.
            ringTimer -= dt;
            if (ringTimer <= 0f)
            {
                ringTimer = Mathf.Lerp(0.30f, 0.12f, charge);
                BloodFx.Ring(c, 0.5f, 3f + 5f * charge, new Color(1f, 0.15f, 0.30f, 0.8f), layer, 30, 0.25f);
            }
            emberTimer -= dt;
            if (emberTimer <= 0f)
            {
                emberTimer = Mathf.Lerp(0.08f, 0.02f, charge);
                // A random offset of up to a full turn is added, so each ember leaves from an
                // effectively random angle on a circle of radius 0.9–1.7.
                float ang = t * 9f + VisualRandom.Range(0f, 6.28f);
                Vector2 outward = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (0.9f + 0.8f * charge);
                BloodFx.Ember(c + (Vector3)outward, Vector2.up * VisualRandom.Range(2f, 5f) - outward * 2f, layer, 31);
                if (VisualRandom.Range(0f, 1f) < 0.4f)
                    BloodFx.Blob(c + (Vector3)outward, -outward * 3f, VisualRandom.Range(0.10f, 0.20f), layer, 31);
            }
            beatTimer -= dt;
            if (beatTimer <= 0f)
            {
                beatTimer = Mathf.Lerp(0.50f, 0.18f, charge);
                BloodSounds.Play(BloodSounds.Kind.Heartbeat, 0.6f + 0.4f * charge, Mathf.Lerp(0.9f, 1.25f, charge));
            }
            // The maxed flag limits the full-charge flash, ring, sound and camera shake to once
            // per enable.
            if (!maxed && charge >= 0.99f)
            {
                maxed = true;
                BloodFx.Flash(c, 5f, layer, 32, 0.9f);
                BloodFx.Ring(c, 0.6f, 10f, new Color(1f, 0.9f, 0.92f, 1f), layer, 32, 0.30f);
                BloodSounds.Play(BloodSounds.Kind.Draw, 1f, 0.6f);
                IceVisuals.ShakeCamera(0.5f);
            }
        }
    }

    // Glowing blood crack running along the platform.
    internal sealed class BloodCrack : MonoBehaviour
    {
        /// <summary>
        /// Live counts existing cracks. Create raises it and OnDestroy lowers it, never below zero.
        /// </summary>
        internal static int Live;
        public float Length, Thickness;
        private SpriteRenderer ren, glow;
        private float age, delay, life;

        public static BloodCrack Create(Vector2 start, float angleDeg, float length, float thickness,
            Transform platform, float delay, float life = -1f)
        {
            if (platform == null) return null;
            Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, angleDeg) * Vector3.right);
            // only as long as it stays on the platform
            float len = ClipInside(start, dir, length, platform);
            if (len < 0.25f) return null;

            GameObject go = new GameObject("MitarelMod_BloodCrack");
            go.transform.position = start;
            go.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);
            BloodCrack crack = go.AddComponent<BloodCrack>();
            crack.Length = len;
            crack.Thickness = thickness;
            crack.delay = delay;
            crack.life = life > 0f ? life : VisualRandom.Range(3.6f, 4.6f);
            crack.glow = crack.Make("Glow", 1);
            crack.ren = crack.Make("Crack", 2);
            // Parenting with the world position kept makes the crack ride on the moving platform
            // without jumping. Apply then runs at age 0, so the crack stays invisible during its
            // delay instead of showing one unscaled frame.
            go.transform.SetParent(platform, worldPositionStays: true);
            crack.Apply();
            Live++;
            return crack;
        }

        private static float ClipInside(Vector2 start, Vector2 dir, float length, Transform platform)
        {
            try
            {
                DetPhysics det = DetPhysics.Get();
                // Points are tested every 0.12 units, and the first one off the platform stops the
                // walk; e.g. a length of 1.0 tests at most eight points and returns at most 0.96.
                // Any exception counts as no room, giving 0.
                float step = 0.12f;
                float len = 0f;
                while (len + step <= length)
                {
                    Vector2 p = start + dir * (len + step);
                    RaycastInformation info = det.PointCheckAllRoundedRects(new Vec2(
                        (Fix)p.x, (Fix)p.y));
                    // A hit counts only when the touched rounded rect belongs to this exact
                    // platform transform, so a crack never runs onto a neighbouring platform.
                    bool onPlatform = (bool)info && info.pp.fixTrans != null
                                      && info.pp.fixTrans.transform == platform;
                    if (!onPlatform) break;
                    len += step;
                }
                return len;
            }
            catch { return 0f; }
        }

        private SpriteRenderer Make(string name, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = BloodArt.Crack;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = SortingLayer.NameToID("effect");
            r.sortingOrder = order;
            return r;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= delay + life) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            // Time counts from the end of the delay. Before it, grow is 0 and both sprites get
            // zero alpha.
            float e = age - delay;
            // Grow is a cubic ease-out that completes in 0.14 s; at e = 0.07 it is 1 − 0.5³ =
            // 0.875.
            float grow = e <= 0f ? 0f : 1f - Mathf.Pow(1f - Mathf.Clamp01(e / 0.14f), 3f);
            // Fading starts after 65% of life and reaches zero at its end; with life 4 it runs
            // from 2.6 s to 4.0 s, when Update destroys the crack.
            float fade = 1f - Mathf.Clamp01((e - life * 0.65f) / (life * 0.35f));
            float th = BloodArt.Crack.bounds.size.y;
            ren.transform.localScale = new Vector3(Length * grow, Thickness / th, 1f);
            ren.color = new Color(1f, 1f, 1f, fade * (grow > 0f ? 1f : 0f));
            // The glow flash decays linearly over the first 1.2 s. The glow sprite is 2.6 times as
            // thick and 4% longer than the crack.
            float flash = Mathf.Clamp01(1f - e / 1.2f);
            glow.transform.localScale = new Vector3(Length * grow * 1.04f, Thickness * 2.6f / th, 1f);
            glow.color = new Color(1f, 0.15f, 0.2f, 0.75f * flash * fade * (grow > 0f ? 1f : 0f));
        }

        private void OnDestroy() { Live = Mathf.Max(0, Live - 1); }
    }

    // Frees the generated piece sprite and material when the piece dies.
    internal sealed class DestroySpriteOnDestroy : MonoBehaviour
    {
        public Sprite Sprite;
        public Material Material;
        private void OnDestroy()
        {
            if (Sprite != null) Destroy(Sprite);
            if (Material != null) Destroy(Material);
        }
    }
}

/*
 * Gives a bounce ball, a drill and electric immunity their blood-themed looks. BloodRock follows
 * its ball each frame with a speed-dependent glow and a streak trail. Its static helpers play the
 * hop effect and shatter the ball into sprite pieces, dust and haze. BloodElectric throws sparks,
 * rate-limited across all callers. BloodDrillLook shows an animated claw at the drill tip only
 * while the drill's owner is berserk under SelfStabManager.
 */
using System;
using HarmonyLib;
using BoplFixedMath;
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    // Blood Rock (ball): red glow and trail while moving, shatters into rock pieces.
    internal sealed class BloodRock : MonoBehaviour
    {
        private SpriteRenderer ren, glow;
        private Vector3 lastPos;
        private float timer;
        /// <summary>
        /// Shattered counts every Shatter call on a non-null ball; nothing in these files lowers
        /// it.
        /// </summary>
        internal static int Shattered;

        public static void Attach(BounceBall ball)
        {
            // Attach adds at most one BloodRock per ball.
            if (ball != null && ball.GetComponent<BloodRock>() == null)
                ball.gameObject.AddComponent<BloodRock>();
        }

        // The rock ball breaks apart outward.
        public static void Shatter(BounceBall ball)
        {
            if (ball == null) return;
            Shattered++;
            Vector3 c = ball.transform.position;
            SpriteRenderer ren = ball.GetComponent<SpriteRenderer>();
            // The spread radius is the larger half-extent of the sprite, or 1 when the ball has no
            // renderer.
            float r = ren != null ? Mathf.Max(ren.bounds.extents.x, ren.bounds.extents.y) : 1f;
            int layer = BloodFx.EffectLayer;
            int rocks = 0;
            // If slicing the sprite throws, the error is logged at debug level and rocks stays 0,
            // so the effect falls back to the heavier dust below.
            try { rocks = ShatterPieces(ren, c); } catch (Exception e) { Plugin.Log.LogDebug("Kaya parcalanamadi: " + e.Message); }
            // With rock pieces present only 10 dust bits are thrown; otherwise 26 stand in for the
            // missing pieces.
            int dust = rocks > 0 ? 10 : 26;
            for (int i = 0; i < dust; i++)
            {
                Vector2 dir = VisualRandom.InsideUnitCircle();
                if (dir == Vector2.zero) dir = Vector2.up;
                Color col = Color.Lerp(new Color(0.42f, 0.36f, 0.33f, 1f), new Color(0.22f, 0.19f, 0.18f, 1f), VisualRandom.Range(0f, 1f));
                Debris p = Debris.Spawn(BloodArt.BlobSmall, c + (Vector3)(dir * r * 0.6f),
                    VisualRandom.Range(0.08f, 0.20f) * Mathf.Max(1f, r), col, layer, 32);
                p.GetComponent<SpriteRenderer>().sharedMaterial = IceArt.DefaultSpriteMaterial;
                p.Velocity = dir.normalized * VisualRandom.Range(6f, 16f) + Vector2.up * VisualRandom.Range(2f, 7f);
                p.Gravity = 28f;
                p.Spin = VisualRandom.Range(-600f, 600f);
                p.MaxLife = VisualRandom.Range(0.6f, 1.1f);
                p.FadeStart = 0.6f;
            }
            // Six large, growing grey puffs with drag make a short dust haze behind the debris.
            for (int i = 0; i < 6; i++)
            {
                Debris p = Debris.Spawn(IceArt.Glow, c + (Vector3)(VisualRandom.InsideUnitCircle() * r),
                    VisualRandom.Range(1.2f, 2f) * r, new Color(0.5f, 0.45f, 0.42f, 0.5f), layer, 30);
                p.Velocity = VisualRandom.InsideUnitCircle() * 2.5f + Vector2.up;
                p.Drag = 2f;
                p.Growth = 1f;
                p.MaxLife = VisualRandom.Range(0.6f, 0.9f);
                p.FadeStart = 0.2f;
            }
            BloodFx.Burst(c, 22, 12f, 0.35f, layer, 33, Vector2.up * 0.3f);
            BloodFx.Flash(c, 4f * r, layer, 31, 0.8f);
            BloodSounds.Play(BloodSounds.Kind.Crunch, 1f, 0.75f);
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.8f, 1.2f);
            IceVisuals.ShakeCamera(0.5f);
        }

        // 4x4 grid of the atlas sprite — the rock breaks into small rocks.
        private static int ShatterPieces(SpriteRenderer ren, Vector3 pos)
        {
            int pieces = 0;
            // Without a renderer, sprite or texture, no pieces are made and the caller uses its
            // dust-only fallback.
            if (ren == null || ren.sprite == null || ren.sprite.texture == null) return 0;
            Sprite atlas = ren.sprite;
            Rect full = atlas.textureRect;
            // The sprite's rect inside its texture is cut into 16 equal cells; using textureRect
            // keeps the cells inside the right area of an atlas.
            float w = full.width / 4f, h = full.height / 4f;
            Transform t = ren.transform;
            for (int gx = 0; gx < 4; gx++)
            {
                for (int gy = 0; gy < 4; gy++)
                {
                    // Cell centres map to −0.75, −0.25, 0.25 and 0.75 on each axis. Only the four
                    // corners exceed 1.1 (0.75² + 0.75² = 1.125), so a valid sprite yields 12
                    // pieces.
                    float nx = (gx + 0.5f) / 4f * 2f - 1f, ny = (gy + 0.5f) / 4f * 2f - 1f;
                    if (nx * nx + ny * ny > 1.1f) continue; // corners stay with the round part
                    Rect cell = new Rect(full.x + gx * w, full.y + gy * h, w, h);
                    // Each piece gets a new Sprite, and, when the ball has a material, a new
                    // Material copy. DestroySpriteOnDestroy frees both when the debris is
                    // destroyed.
                    Sprite piece = Sprite.Create(atlas.texture, cell, new Vector2(0.5f, 0.5f), atlas.pixelsPerUnit);
                    // local offset of the piece from the sprite center (units)
                    Vector3 local = new Vector3((cell.center.x - full.x) / atlas.pixelsPerUnit - atlas.pivot.x / atlas.pixelsPerUnit,
                                                (cell.center.y - full.y) / atlas.pixelsPerUnit - atlas.pivot.y / atlas.pixelsPerUnit, 0f);
                    // The cell centre is measured from the rect origin, and the pivot, which is
                    // also in pixels from that origin, is subtracted, so pieces start where their
                    // part of the ball was drawn.
                    Vector3 world = t.TransformPoint(local);
                    Debris p = Debris.Spawn(piece, world, Mathf.Abs(t.lossyScale.x), Color.white, ren.sortingLayerID, ren.sortingOrder + 1);
                    p.transform.rotation = t.rotation;
                    SpriteRenderer sr = p.GetComponent<SpriteRenderer>();
                    Material m = ren.sharedMaterial != null ? new Material(ren.sharedMaterial) : null;
                    if (m != null) sr.sharedMaterial = m;
                    // Pieces fly away from the ball centre. A piece exactly at the centre gets a
                    // random direction instead of a zero vector.
                    Vector2 away = ((Vector2)(world - pos)).normalized;
                    if (away == Vector2.zero) away = VisualRandom.InsideUnitCircle().normalized;
                    p.Velocity = away * VisualRandom.Range(7f, 15f) + Vector2.up * VisualRandom.Range(3f, 8f);
                    p.Gravity = 30f;
                    p.Spin = VisualRandom.Range(-500f, 500f);
                    p.Growth = -0.6f;
                    p.MaxLife = VisualRandom.Range(1.0f, 1.5f);
                    p.FadeStart = 0.75f;
                    var cleaner = p.gameObject.AddComponent<DestroySpriteOnDestroy>();
                    cleaner.Sprite = piece;
                    cleaner.Material = m;
                    pieces++;
                }
            }
            return pieces;
        }

        // Short blood-red ring and burst around the ball.
        public static void Hop(BounceBall ball)
        {
            Vector3 c = ball.transform.position;
            BloodFx.Ring(c, 0.6f, 6f, new Color(1f, 0.15f, 0.3f, 0.9f), BloodFx.EffectLayer, 30, 0.30f);
            BloodFx.Burst(c, 8, 5f, 0.25f, BloodFx.EffectLayer, 31);
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 0.8f, 1.1f);
        }

        private void Start()
        {
            ren = GetComponent<SpriteRenderer>();
            // lastPos starts at the current position, so the first frame measures no motion.
            lastPos = transform.position;
            GameObject go = new GameObject("BloodRockGlow");
            go.transform.SetParent(transform, false);
            glow = go.AddComponent<SpriteRenderer>();
            glow.sprite = IceArt.Glow;
            glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            glow.sortingLayerID = ren != null ? ren.sortingLayerID : 0;
            glow.sortingOrder = ren != null ? ren.sortingOrder - 1 : 0;
        }

        private void LateUpdate()
        {
            if (ren == null || glow == null) return;
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            // Speed is estimated from how far the ball moved since the last frame; a zero frame
            // time gives zero velocity instead of dividing by zero.
            Vector2 vel = dt > 0f ? (Vector2)(pos - lastPos) / dt : Vector2.zero;
            lastPos = pos;
            float speed = vel.magnitude;
            // Glow size and alpha rise with speed up to 40 units/s: from 1.8 to 2.8 times the
            // ball's larger side, and from 0.30 to 0.60 alpha.
            float scale = Mathf.Max(ren.bounds.size.x, ren.bounds.size.y) * (1.8f + Mathf.Clamp01(speed / 40f))
                           / IceArt.Glow.bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            glow.transform.localScale = new Vector3(scale, scale, 1f);
            // The world rotation is reset each frame so the glow does not turn with a spinning
            // ball.
            glow.transform.rotation = Quaternion.identity;
            glow.color = new Color(1f, 0.10f, 0.25f, 0.30f + 0.30f * Mathf.Clamp01(speed / 40f));
            timer -= dt;
            // Streaks repeat at most every 0.04 s, and only between 10 and 300 units/s. A position
            // jump of 300 or more in one frame spawns none.
            if (timer <= 0f && speed > 10f && speed < 300f)
            {
                timer = 0.04f;
                // Each streak starts half an x-extent behind the ball along its motion, with
                // random sideways scatter. It is aligned with the velocity and drawn two orders
                // below the ball, behind the glow.
                Debris streak = Debris.Spawn(BloodArt.Streak,
                    pos - (Vector3)(vel.normalized * ren.bounds.extents.x * 0.5f) +
                    (Vector3)(VisualRandom.InsideUnitCircle() * ren.bounds.extents.y * 0.5f),
                    VisualRandom.Range(1f, 1.8f), new Color(1f, 0.2f, 0.36f, 0.65f),
                    ren.sortingLayerID, ren.sortingOrder - 2);
                streak.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
                streak.MaxLife = 0.2f;
                if (VisualRandom.Range(0f, 1f) < 0.3f)
                    BloodFx.Blob(pos, -vel.normalized * 3f + Vector2.up * 2f, VisualRandom.Range(0.12f, 0.22f),
                                 ren.sortingLayerID, ren.sortingOrder + 1);
            }
        }

        private void OnDestroy()
        {
            // The glow is a child object, so this also removes it when only the component is
            // destroyed.
            if (glow != null) Destroy(glow.gameObject);
        }
    }

    // Blood sparks shown when electricity is shrugged off.
    internal static class BloodElectric
    {
        private static float last;
        public static void Immune(Vector3 pos)
        {
            // The 0.12 s limit is kept in one static time shared by every call, so sparks at
            // different positions also throttle each other.
            if (Time.time - last < 0.12f) return;
            last = Time.time;
            int layer = BloodFx.EffectLayer;
            for (int i = 0; i < 6; i++)
                BloodFx.Ember(pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.5f),
                              VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(4f, 9f), layer, 33);
            IceVisuals.Twinkle(pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.4f), 0.8f, layer, 34);
            BloodSounds.Play(BloodSounds.Kind.Sizzle, 0.6f, 1.3f);
        }
    }

    // Drill in berserk: spinning blood claw at the tip.
    internal sealed class BloodDrillLook : MonoBehaviour
    {
        private Drill drill;
        private SpriteRenderer ren, bit;
        private float t;

        public static void Attach(Drill drill)
        {
            if (drill != null && drill.GetComponent<BloodDrillLook>() == null)
                drill.gameObject.AddComponent<BloodDrillLook>();
        }

        private void Start()
        {
            drill = GetComponent<Drill>();
            ren = GetComponent<SpriteRenderer>();
            GameObject go = new GameObject("BloodDrillBit");
            go.transform.SetParent(transform, false);
            bit = go.AddComponent<SpriteRenderer>();
            bit.sharedMaterial = IceArt.DefaultSpriteMaterial;
            bit.sortingLayerID = ren != null ? ren.sortingLayerID : 0;
            bit.sortingOrder = ren != null ? ren.sortingOrder + 2 : 10;
            BloodSounds.Play(BloodSounds.Kind.Crunch, 0.7f, 0.8f);
        }

        private void LateUpdate()
        {
            if (drill == null || bit == null) return;
            // The berserk lookup uses the player id from the drill's patched info, and runs only
            // when SelfStabManager.Any is true.
            bool berserk = SelfStabManager.Any && SelfStabManager.IsBerserk(Patch_HitboxCombo_BigDrill.DrillInfo(drill).playerId);
            bit.enabled = berserk && ren != null && ren.enabled;
            if (!bit.enabled) return;
            t += Time.deltaTime;
            // The claw sprite swaps between two frames every 1/24 s, using the parity of the
            // elapsed ticks.
            bit.sprite = ((int)(t * 24f) & 1) == 0 ? BloodArt.DrillBitA : BloodArt.DrillBitB;
            // The tip position is the drill offset scaled by the tuning reach, placed in the
            // drill's local space.
            Vector2 offset = (Vector2)drill.drillOffset * (float)SelfStabTuning.DrillTipReach;
            // points the tip toward the drill direction
            float ang = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
            bit.transform.localPosition = new Vector3(offset.x, offset.y, 0f);
            bit.transform.localRotation = Quaternion.Euler(0f, 0f, ang);
            // The claw grows with reach but never below 0.6; an offset of length 1 gives a 1.4 ×
            // 1.05 claw.
            float reach = Mathf.Max(0.6f, offset.magnitude) * 1.4f;
            bit.transform.localScale = new Vector3(reach, reach * 0.75f, 1f);
            // a fleshy "shred" dripping from the tip
            if (VisualRandom.Range(0f, 1f) < Time.deltaTime * 14f)
            {
                // The drip spawns near the claw's far end, in the claw's own local units. Its
                // chance per frame is frame time × 14, about 14 drips a second at short frame
                // times.
                Vector3 tip = bit.transform.TransformPoint(new Vector3(0.45f, 0f, 0f));
                BloodFx.Ember(tip, (Vector2)(tip - transform.position).normalized * VisualRandom.Range(3f, 7f) + VisualRandom.InsideUnitCircle() * 2f,
                              bit.sortingLayerID, bit.sortingOrder + 1);
            }
        }
    }
}

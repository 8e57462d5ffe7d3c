/*
 * Melts ice platforms that a beam touches. Each tick shrinks a tracked platform's scale in
 * proportion to its starting scale, fast if the beam touched it since the last tick and slowly if
 * not, with the rate divided by a resistance that freeze hits raise. BeamHit opens a record on the
 * first hit and sets a per-tick flag, and Tick reads that flag and clears it. A freeze hit arrives
 * through a Harmony prefix on an external ice combo method; it regrows a melting platform and
 * suppresses the original handler. A child visual tints, drips and steams the platform, and
 * shatters into debris when the platform is deactivated.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

// Buzul platform ışını emer: emerken erir ve incelir, erimesi bitince yok olur.
// Donma vuruşu eriyen buzulu yeniden büyütür ve erimeye karşı direncini artırır.
namespace MiraVia.Abilities.SelfStab
{
    internal static class GlacierMelt
    {
        /// <summary>
        /// One record per platform being melted, kept until the platform dies or fully melts.
        /// </summary>
        internal sealed class Melt
        {
            public StickyRoundedRectangle Platform;
            /// <summary>
            /// Captured at the first beam hit, so a platform that was already resized treats that
            /// size as 100%; every growth, shrink and limit is a multiple of it.
            /// </summary>
            public Fix Original;   // erimeden önceki ölçek
            /// <summary>
            /// Starts at zero and only grows, with no cap. The melt rate is divided by one plus
            /// this value, so a Resist of 1 halves it.
            /// </summary>
            public Fix Resist;     // donma tepkileriyle sertleşen direnç
            public bool Seen;      // bu kare ışın gördü mü
            public Vec2 LastHit;
            public Vec2 LastDir;
            public GlacierMeltVisual Visual;
            /// <summary>
            /// All four checks must pass, covering both the platform and its rr object; Tick
            /// discards records that fail.
            /// </summary>
            public bool Alive => Platform != null && !Platform.IsDestroyed
                                 && Platform.gameObject.activeInHierarchy
                                 && Platform.rr != null && !Platform.rr.IsDestroyed;
        }

        /// <summary>
        /// Holds at most one record per platform, because BeamHit always calls Find before adding.
        /// </summary>
        private static readonly List<Melt> melts = new List<Melt>();

        // Teşhis.
        internal static int DebugVanished;
        internal static int DebugFreezeGrows;

        public static int Count => melts.Count;

        /// <summary>
        /// Linear search that returns the first record matching the platform, or null.
        /// </summary>
        public static Melt Find(StickyRoundedRectangle platform)
        {
            foreach (var m in melts)
                if (m.Platform == platform) return m;
            return null;
        }

        public static bool IsGlacier(StickyRoundedRectangle platform) =>
            platform != null
            && platform.platformType == PlatformType.Ice
            && platform.GetComponent<Boulder>() == null // boulder = gerçek taş sistemi yönetsin
            && !FreezeBridge.IsTemporarilyIced(platform); // geçici buz donmuş kol, platform değil

        // İlk vuruşta erime kaydı açar; her vuruşta ışını gördüğünü işaretler.
        // Tick bununla erime oranını belirler.
        public static void BeamHit(StickyRoundedRectangle platform, Vec2 entry, Vec2 dir)
        {
            var m = Find(platform);
            if (m == null)
            {
                // Only the first hit creates the record and the visual; later hits reuse them.
                m = new Melt { Platform = platform, Original = platform.rr.Scale };
                melts.Add(m);
                m.Visual = GlacierMeltVisual.Create(platform);
            }
            m.Seen = true;
            // Each hit overwrites the previous one, so only the last hit before a tick drives the
            // steam position and direction.
            m.LastHit = entry;
            m.LastDir = dir;
        }

        /// <summary>
        /// Returns false without changing anything for an untracked or dead platform, which lets
        /// the patched original run. Example with Original 1, current scale 0.5 and a grow of 0.3:
        /// the new scale is 0.8, unless GlacierMaxScale is below 0.8, in which case it is capped
        /// there.
        /// </summary>
        public static bool FreezeHit(StickyRoundedRectangle platform)
        {
            var m = Find(platform);
            if (m == null || !m.Alive) return false;
            platform.rr.Scale = Fix.Min(platform.rr.Scale + m.Original
                                        * SelfStabTuning.GlacierFreezeGrow,
                                        m.Original * SelfStabTuning.GlacierMaxScale);
            m.Resist += SelfStabTuning.GlacierFreezeResist;
            m.Visual?.Refrozen();
            DebugFreezeGrows++;
            return true;
        }

        public static void Tick(Fix dt)
        {
            // While time is stopped, nothing melts and Seen stays set, so a hit made during the
            // stop still counts as beam melting on the first tick afterwards.
            if (melts.Count == 0 || GameTime.IsTimeStopped()) return;
            // Loops backwards so that RemoveAt does not shift records that have not been visited
            // yet.
            for (int i = melts.Count - 1; i >= 0; i--)
            {
                var m = melts[i];
                if (!m.Alive) { melts.RemoveAt(i); continue; }
                // Example with a beam rate of 0.6 and Resist 0.5: the rate is 0.6 / 1.5 = 0.4 of
                // Original per second.
                var rate = (m.Seen ? SelfStabTuning.GlacierBeamMelt
                                   : SelfStabTuning.GlacierIdleMelt) / (Fix.One + m.Resist);
                // The visual is told the beam state before Seen is cleared. When the beam is off,
                // the visual keeps its previous hit point and direction.
                m.Visual?.SetBeam(m.Seen, (Vector2)m.LastHit, (Vector2)m.LastDir);
                m.Seen = false;
                // The shrink is linear in Original, not in the current scale. With rate 0.4,
                // Original 2 and dt 0.1, the scale drops by 0.08.
                var scale = m.Platform.rr.Scale - rate * m.Original * dt;
                var gone = scale <= m.Original * SelfStabTuning.GlacierMinScale;
                if (!gone)
                {
                    m.Platform.rr.Scale = scale;
                    // If the scale reads back more than 0.001 above what was just written, the
                    // shrink did not take effect, and the platform is treated as melted instead of
                    // being left stuck.
                    gone = m.Platform.rr.Scale > scale + (Fix)0.001; // ölçek tutmadı
                }
                if (gone)
                {
                    m.Visual?.Vanish();
                    // The platform is deactivated rather than destroyed; Alive is false from then
                    // on.
                    m.Platform.gameObject.SetActive(false); // platform yok olur
                    melts.RemoveAt(i);
                    DebugVanished++;
                }
            }
        }

        /// <summary>
        /// Destroys the visuals and forgets every record, but platform scales are not restored.
        /// </summary>
        public static void ResetAll()
        {
            foreach (var m in melts)
                if (m.Visual != null) UnityEngine.Object.Destroy(m.Visual.gameObject);
            melts.Clear();
        }

        internal static string DebugState()
        {
            // Reports only the first record.
            if (melts.Count == 0) return "yok";
            var m = melts[0];
            if (!m.Alive) return "olu";
            return $"{m.Platform.name} olcek {(float)m.Platform.rr.Scale:0.00}/{(float)m.Original:0.00}"
                 + $" direnc {(float)m.Resist:0.00} buzul {IsGlacier(m.Platform)}"
                 + $" y {(float)m.Platform.rr.position.y:0.0}";
        }

        // Ölçek/orijinal — 1'in altı hangi oranda eridiğini gösterir.
        internal static float DebugScaleOf(StickyRoundedRectangle platform)
        {
            var m = Find(platform);
            // Untracked or dead platforms report 1, meaning not melted.
            return m == null || !m.Alive ? 1f : (float)(platform.rr.Scale / m.Original);
        }
    }

    // Buz kombo sistemi varsa: eriyen buzula gelen donma vuruşu onu büyütür,
    // o durumda orijinal çalışmaz; diğer platformlarda orijinal aynen çalışır.
    [HarmonyPatch]
    internal static class Patch_IcePlatforms_GlacierFreeze
    {
        private static System.Reflection.MethodBase target;

        /// <summary>
        /// Resolves the target through reflection. Returning false makes Harmony skip the whole
        /// patch when the combo type or its method cannot be found.
        /// </summary>
        private static bool Prepare()
        {
            var t = FreezeBridge.FindType("Combos.IcePlatforms");
            target = t != null ? AccessTools.Method(t, "OnPlatformHit", new[] { typeof(StickyRoundedRectangle) }) : null;
            return target != null;
        }

        private static System.Reflection.MethodBase TargetMethod() => target;

        /// <summary>
        /// High priority places this prefix ahead of lower-priority prefixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(StickyRoundedRectangle platform)
        {
            // A freeze hit sets a space platform glitching; the ray's shooter is not known here, so its blasts have no
            // owner.
            Shared.SpaceTrash.FreezeHit(platform, -1);
            // Returns false to skip the original only when GlacierMelt actually regrew a tracked,
            // live platform.
            return !GlacierMelt.FreezeHit(platform);
        }
    }

    // Buzulun görselleri: erirken damlar, ışın altında buhar çıkarır;
    // erimesi bitince parçalanıp dağılır.
    internal sealed class GlacierMeltVisual : MonoBehaviour
    {
        private StickyRoundedRectangle platform;
        private SpriteRenderer ren;
        private Color baseColor;
        private bool beam;
        private Vector2 hit, dir;
        private float dripTimer, steamTimer, wet, soundTimer;

        public static GlacierMeltVisual Create(StickyRoundedRectangle platform)
        {
            // Parented with worldPositionStays false, so the object sits at the platform's local
            // origin, follows it, and is destroyed along with it.
            var go = new GameObject("MitarelMod_GlacierMelt");
            go.transform.SetParent(platform.transform, false);
            var v = go.AddComponent<GlacierMeltVisual>();
            v.platform = platform;
            v.ren = platform.GetComponent<SpriteRenderer>();
            // The colour is captured here, before any tint is applied, so OnDestroy can restore
            // it.
            v.baseColor = v.ren != null ? v.ren.color : Color.white;
            BloodSounds.Play(BloodSounds.Kind.Sizzle, 1f, 0.8f);
            BloodSounds.Play(BloodSounds.Kind.Hiss, 0.8f, 0.9f);
            return v;
        }

        public void SetBeam(bool on, Vector2 at, Vector2 d)
        {
            beam = on;
            // When the beam is off, the last hit point and direction are kept.
            if (on) { hit = at; dir = d; }
        }

        // Donma tepkisi: parla, çatları parlat — "tuttum, direnç arttı" hissi.
        public void Refrozen()
        {
            if (ren == null) return;
            var b = ren.bounds;
            // Ten twinkles at random points inside the sprite bounds, drawn above the platform.
            for (int i = 0; i < 10; i++)
                FreezeRay.IceVisuals.Twinkle(new Vector3(
                        FreezeRay.VisualRandom.Range(b.min.x, b.max.x),
                        FreezeRay.VisualRandom.Range(b.min.y, b.max.y), 0),
                    1f, ren.sortingLayerID, ren.sortingOrder + 5);
            var puff = FreezeRay.Debris.Spawn(FreezeRay.IceArt.Glow, b.center,
                Mathf.Max(b.size.x, b.size.y) * 0.6f, new Color(0.8f, 0.95f, 1f, 0.7f),
                ren.sortingLayerID, ren.sortingOrder + 4);
            puff.Growth = 2f;
            puff.MaxLife = 0.35f;
            // Dries the wet tint by 0.5, so the glow restarts from a lower blend.
            wet = Mathf.Max(0f, wet - 0.5f);
            BloodSounds.Play(BloodSounds.Kind.Crunch, 0.7f, 1.6f);
        }

        public void Vanish()
        {
            if (ren == null) return;
            var b = ren.bounds;
            // All shards use the same layer, placed five orders above the platform sprite.
            int layer = ren.sortingLayerID, order = ren.sortingOrder + 5;
            // Parçalar: sınırların içinden dökülür, suya damlayıp söner.
            for (int i = 0; i < 22; i++)
            {
                var at = new Vector3(
                    FreezeRay.VisualRandom.Range(b.min.x, b.max.x),
                    FreezeRay.VisualRandom.Range(b.min.y, b.max.y), 0);
                var d = FreezeRay.Debris.Spawn(FreezeRay.IceArt.RandomChunk(), at,
                    FreezeRay.VisualRandom.Range(0.25f, 0.55f),
                    new Color(0.8f, 0.93f, 1f, 0.9f), layer, order);
                d.Velocity = new Vector2(FreezeRay.VisualRandom.Range(-5f, 5f),
                                         FreezeRay.VisualRandom.Range(1f, 6f)); // fırlar
                d.Gravity = 22f;
                d.Spin = FreezeRay.VisualRandom.Range(-300f, 300f);
                d.MaxLife = 1.2f;
                d.FadeStart = 0.5f;
                // Shards splash at the scene's water height.
                d.SplashY = (float)SceneBounds.WaterHeight;
            }
            // Damlalar.
            for (int i = 0; i < 30; i++)
                Drop(new Vector3(
                         FreezeRay.VisualRandom.Range(b.min.x, b.max.x),
                         FreezeRay.VisualRandom.Range(b.min.y, b.max.y), 0),
                     FreezeRay.VisualRandom.Range(-3f, 3f), FreezeRay.VisualRandom.Range(0f, 4f),
                     0.35f);
            // Son patlama: beyaz sis.
            var puff = FreezeRay.Debris.Spawn(FreezeRay.IceArt.Glow, b.center,
                Mathf.Max(b.size.x, b.size.y), new Color(0.85f, 0.97f, 1f, 0.6f), layer, order);
            puff.Growth = 2.5f;
            puff.MaxLife = 0.4f;
            BloodSounds.Play(BloodSounds.Kind.Splat, 1f, 0.6f);
            BloodSounds.Play(BloodSounds.Kind.Hiss, 1f, 0.7f);
            FreezeRay.IceVisuals.ShakeCamera(0.3f);
        }

        /// <summary>
        /// Reads ren without checking it; every caller has already returned early when ren is null.
        /// </summary>
        private void Drop(Vector3 at, float vx, float vy, float size)
        {
            var drop = FreezeRay.Debris.Spawn(FreezeRay.IceArt.Drop, at, size,
                new Color(0.7f, 0.9f, 1f, 0.9f), ren.sortingLayerID, ren.sortingOrder + 4);
            drop.Velocity = new Vector2(vx, vy);
            drop.Gravity = 20f;
            drop.Stretch = true;                 // damla gibi uzar
            drop.MaxLife = 2.5f;
            drop.FadeStart = 0.85f;
            drop.SplashY = (float)SceneBounds.WaterHeight;
        }

        private void LateUpdate()
        {
            // Nothing animates once the platform is deactivated or its renderer is missing.
            if (platform == null || ren == null || !platform.gameObject.activeInHierarchy) return;
            float dt = Time.deltaTime;
            // Wetness reaches 1 in about 0.67 s under the beam, or about 3.3 s when idle.
            wet = Mathf.Min(1f, wet + dt * (beam ? 1.5f : 0.3f));
            // Açık buz tonuna kayan, titreyen parıltı: "erimek üzere" hissi.
            float sp = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f);
            // At full wetness the blend toward pale ice swings between 0.35 and 0.5 as sp pulses.
            ren.color = Color.Lerp(baseColor,
                new Color(0.82f, 0.97f, 1f, baseColor.a), wet * (0.35f + 0.15f * sp));
            var b = ren.bounds;
            dripTimer -= dt;
            if (dripTimer <= 0f)
            {
                // Drips every 0.03 s under the beam, otherwise every 0.12 s, starting just above
                // the bottom edge and kept away from the outer 10% of the width.
                dripTimer = beam ? 0.03f : 0.12f;
                float x = FreezeRay.VisualRandom.Range(b.min.x + b.size.x * 0.1f,
                                                        b.max.x - b.size.x * 0.1f);
                Drop(new Vector3(x, b.min.y + b.size.y * 0.1f, 0),
                     FreezeRay.VisualRandom.Range(-0.3f, 0.3f), -0.5f,
                     FreezeRay.VisualRandom.Range(0.18f, 0.3f));
                // A 30% chance of an extra drip from a random side edge, pushed outward from the
                // centre.
                if (FreezeRay.VisualRandom.Range(0f, 1f) < 0.3f) // kenardan da damlar
                {
                    float side = FreezeRay.VisualRandom.Range(0f, 1f) < 0.5f ? b.min.x : b.max.x;
                    Drop(new Vector3(side, FreezeRay.VisualRandom.Range(b.min.y, b.max.y), 0),
                         (side < b.center.x ? -1f : 1f) * FreezeRay.VisualRandom.Range(0.3f, 1f),
                         0f, 0.22f);
                }
            }
            if (beam)
            {
                steamTimer -= dt;
                if (steamTimer <= 0f)
                {
                    // Under the beam, steam puffs every 0.04 s near the hit point, pushed back
                    // against the ray direction and upward.
                    steamTimer = 0.04f;
                    var at = (Vector3)hit
                             + (Vector3)FreezeRay.VisualRandom.InsideUnitCircle() * 0.4f;
                    var puff = FreezeRay.Debris.Spawn(FreezeRay.IceArt.Glow, at,
                        FreezeRay.VisualRandom.Range(0.6f, 1.1f),
                        new Color(0.92f, 0.96f, 1f, 0.45f),
                        ren.sortingLayerID, ren.sortingOrder + 6);
                    puff.Velocity = -dir * FreezeRay.VisualRandom.Range(1f, 3f)
                                    + Vector2.up * FreezeRay.VisualRandom.Range(1f, 2.5f);
                    puff.Drag = 1.2f;
                    puff.Growth = 1.3f;
                    puff.MaxLife = FreezeRay.VisualRandom.Range(0.6f, 1f);
                    puff.FadeIn = 0.1f;
                    puff.FadeStart = 0.3f;
                    // The spray drop is thrown horizontally against the ray, with jitter added.
                    Drop(hit, -dir.x * FreezeRay.VisualRandom.Range(2f, 5f)
                         + FreezeRay.VisualRandom.Range(-1.5f, 1.5f),
                         FreezeRay.VisualRandom.Range(1f, 4f), 0.22f);
                }
                soundTimer -= dt;
                if (soundTimer <= 0f)
                {
                    // Sizzles at most every 0.35 s, with a slightly raised pitch.
                    soundTimer = 0.35f;
                    BloodSounds.Play(BloodSounds.Kind.Sizzle, 0.6f,
                        FreezeRay.VisualRandom.Range(1.1f, 1.3f));
                }
            }
        }

        private void OnDestroy()
        {
            // Restores the colour captured at creation.
            if (ren != null) ren.color = baseColor; // erime tonu platformda kalmasın
        }
    }
}

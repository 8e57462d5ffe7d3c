using System;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Shared blood language (arterial red, with the same pink core the ice shards use so it still
    /// reads as magic). Used by self-stab, the red boulder and the red explosion.
    /// </summary>
    internal static class BloodFx
    {
        public static readonly int EffectLayer = SortingLayer.NameToID("explosion");

        /// <summary>Arterial deep reds with a few darker ones mixed in.</summary>
        public static Color Shade()
        {
            float depth = VisualRandom.Range(0f, 1f);
            // Squaring the random value biases the mix toward white, which keeps the sprite's own
            // red. Only about 30% of picks end up more than halfway toward the darker tint.
            return Color.Lerp(Color.white, new Color(0.55f, 0.42f, 0.44f, 1f), depth * depth);
        }

        /// <summary>Any scale from a mist fleck to a chunk torn out of someone.</summary>
        public static void Blob(Vector3 pos, Vector2 velocity, float size, int layer, int order)
        {
            // The 0.22 threshold picks the larger sprite only for chunky blobs. Spray flecks, 0.05
            // to 0.13, always use the small one.
            Debris d = Debris.Spawn(size > 0.22f ? BloodArt.Blob : BloodArt.BlobSmall,
                pos, size, Shade(), layer, order);
            d.Velocity = velocity;
            d.Gravity = 26f;
            d.Drag = 0.5f;
            d.Stretch = true;
            d.PopIn = 0.06f;
            d.MaxLife = VisualRandom.Range(1.1f, 1.6f);
            d.FadeStart = 0.8f;
            // The bigger splats dry into the map with the rest of the blood.
            if (size >= 0.12f) LandAsStain(d, pos, size);
        }

        /// <summary>Slow drops that hang, stretch downwards, and fall.</summary>
        public static void Drip(Vector3 pos, int layer, int order, float size = 0.3f)
        {
            Debris d = Debris.Spawn(BloodArt.Drop, pos, size, Shade(), layer, order);
            d.HangTime = VisualRandom.Range(0.05f, 0.2f);
            d.Velocity = new Vector2(VisualRandom.Range(-0.4f, 0.4f), -0.5f);
            d.Gravity = 14f;
            d.MaxLife = VisualRandom.Range(1f, 1.5f);
            d.FadeStart = 0.8f;
            LandAsStain(d, pos, size * 0.8f);
        }

        /// <summary>
        /// A directional spray: everything stretches along its own speed (speed lines), followed by
        /// a mist cloud. `dir` is normalised here.
        /// </summary>
        public static void Spray(Vector3 pos, Vector2 dir, int count, int layer, int order)
        {
            // Normalising a zero vector leaves it zero, so every particle would spray nowhere.
            // Defaulting to up keeps the spray visible.
            if (dir == Vector2.zero) dir = Vector2.up;
            dir.Normalize();
            Vector2 side = new Vector2(-dir.y, dir.x);
            for (int i = 0; i < count; i++)
            {
                Vector2 velocity = (dir + side * VisualRandom.Range(-0.38f, 0.38f)) *
                    VisualRandom.Range(4f, 12f);
                Debris d = Debris.Spawn(BloodArt.BlobSmall, pos,
                    VisualRandom.Range(0.05f, 0.13f), Shade(), layer, order);
                d.Velocity = velocity;
                d.Gravity = 22f;
                d.Drag = 1.4f;
                d.Stretch = true;
                d.MaxLife = VisualRandom.Range(0.45f, 0.8f);
                d.FadeStart = 0.6f;
            }
            // The mist scales with the spray: 12 droplets give 4 mist puffs, and zero droplets
            // still give 2.
            int mist = 2 + count / 6;
            for (int i = 0; i < mist; i++)
            {
                Debris d = Debris.Spawn(IceArt.Glow, pos +
                    (Vector3)(dir * VisualRandom.Range(0.1f, 0.4f)),
                    VisualRandom.Range(0.35f, 0.6f), new Color(0.5f, 0f, 0.05f, 0.35f), layer, order - 1);
                d.Velocity = dir * VisualRandom.Range(1.5f, 3.5f) + side * VisualRandom.Range(-1f, 1f);
                d.Drag = 3f;
                d.Growth = 1.6f;
                d.MaxLife = VisualRandom.Range(0.25f, 0.4f);
            }
        }

        /// <summary>The sticky little trails that hang behind a body fragment while the hit lands.</summary>
        public static void Trickle(Vector3 pos, int layer, int order, float size)
        {
            Debris d = Debris.Spawn(BloodArt.Drop, pos, size, Shade(), layer, order);
            d.HangTime = VisualRandom.Range(0.15f, 0.45f);
            d.Velocity = new Vector2(VisualRandom.Range(-0.12f, 0.12f), -VisualRandom.Range(0.35f, 0.7f));
            d.Gravity = 1.6f;
            d.Drag = 0.4f;
            d.GrowX = -0.12f;
            d.MaxLife = VisualRandom.Range(1.1f, 1.7f);
            d.FadeStart = 0.65f;
        }

        /// <summary>
        /// Arranges for a blob to turn into a ground stain if it lands near the map, the way a real
        /// drop or puddle would - the cheap alternative to real blood decals. No ground and it just
        /// evaporates.
        /// </summary>
        public static void LandAsStain(Debris d, Vector3 from, float size)
        {
            // This cheap check stops any ground raycast once the cap is reached. TryCreate checks
            // the cap again when the drop lands, because other stains may have filled it in the
            // meantime.
            if (BloodStain.Count >= BloodStain.Max) return;
            if (!GroundBelow(from, 14f, out float y, out _, out _)) return;
            d.SplashY = y;
            // The callback captures the original size, not the fragment's, so a stain's size is
            // set when the blob is spawned.
            d.OnLand = p => BloodStain.TryCreate(p, size);
        }

        /// <summary>
        /// Shared by everything that wants to know where the ground is. The normal comes from the
        /// hit collider's own analytic normal wherever there is one, and stays straight up otherwise.
        /// </summary>
        public static bool GroundBelow(Vector3 from, float maxDist,
            out float y, out Vector2 normal, out Transform platform)
        {
            y = 0f;
            normal = Vector2.up;
            platform = null;
            try
            {
                DetPhysics physics = DetPhysics.Get();
                if (physics == null) return false;
                var ray = physics.RaycastToClosestRoundedRect(
                    new Vec2((Fix)from.x, (Fix)from.y), Vec2.down, (Fix)maxDist);
                // A miss, a hit with no transform, or a transform that is already destroyed all
                // count as no ground. The outs keep their defaults of 0, up and null.
                if (!(bool)ray || ray.pp.fixTrans == null || ray.pp.fixTrans.IsDestroyed) return false;
                Vector2 nearPos = (Vector2)ray.nearPos;
                y = nearPos.y;
                platform = ray.pp.fixTrans.transform;
                IPhysicsCollider col = ray.pp.monobehaviourCollider;
                if (col != null && !col.IsDestroyed)
                {
                    Vector2 n = (Vector2)Vec2.NormalizedSafe(
                        PhysTools.NormalAtPoint(col, ray.nearPos));
                    // A degenerate normal makes NormalizedSafe return zero here, and then the
                    // default straight-up normal is kept.
                    if (n != Vector2.zero) normal = n;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A firework-like burst used for the explosion's internals: debris flung out in every
        /// direction with a little bias, plus a few drips.
        /// </summary>
        public static void Burst(Vector3 pos, int count, float speed, float size,
            int layer, int order, Vector2 bias = default)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 dir = VisualRandom.InsideUnitCircle().normalized;
                // InsideUnitCircle can return the exact center, which normalises to zero. Without
                // this, that blob would get only bias and lift.
                if (dir == Vector2.zero) dir = Vector2.up;
                Vector2 velocity = (dir + bias) * speed * VisualRandom.Range(0.5f, 1.2f) +
                                   Vector2.up * speed * 0.35f;
                Blob(pos + (Vector3)(dir * 0.1f), velocity,
                    size * VisualRandom.Range(0.55f, 1.25f), layer, order);
            }
            // With integer division, fewer than 3 particles give no drips. 22 particles give 7.
            for (int i = 0; i < count / 3; i++)
                Drip(pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.3f),
                    layer, order, size * 1.2f);
        }

        /// <summary>A bright pop at the moment things die.</summary>
        public static void Flash(Vector3 pos, float size, int layer, int order, float alpha = 0.75f)
        {
            Debris d = Debris.Spawn(IceArt.Glow, pos, size, new Color(1f, 0.25f, 0.35f, alpha), layer, order);
            d.MaxLife = 0.22f;
            d.Growth = 3f;
            d.FadeStart = 0f;
        }

        public static Debris Ring(Vector3 pos, float size, float growth, Color color, int layer, int order,
            float life = 0.4f)
        {
            Debris d = Debris.Spawn(BloodArt.Ring, pos, size, color, layer, order);
            d.Growth = growth;
            d.MaxLife = life;
            d.FadeStart = 0.2f;
            return d;
        }

        /// <summary>Dark red smoke that drifts upwards and lingers.</summary>
        public static void Smoke(Vector3 pos, float size, int layer, int order)
        {
            Debris d = Debris.Spawn(IceArt.Glow, pos +
                (Vector3)(VisualRandom.InsideUnitCircle() * size * 0.3f),
                size, new Color(0.32f, 0.03f, 0.18f, 0.55f), layer, order);
            d.Velocity = VisualRandom.InsideUnitCircle() * 1.5f + Vector2.up * VisualRandom.Range(0.5f, 1.8f);
            d.Drag = 1.5f;
            d.Growth = 0.9f;
            d.MaxLife = VisualRandom.Range(0.9f, 1.4f);
            d.FadeIn = 0.1f;
            d.FadeStart = 0.3f;
        }

        /// <summary>Hot embers that the blast throws around - sparks in place of fire.</summary>
        public static void Ember(Vector3 pos, Vector2 velocity, int layer, int order)
        {
            Debris d = Debris.Spawn(IceArt.Sparkle, pos, VisualRandom.Range(0.25f, 0.5f),
                new Color(1f, 0.35f, 0.4f, 1f), layer, order);
            d.Velocity = velocity;
            d.Gravity = 6f;
            d.Drag = 1.2f;
            d.MaxLife = VisualRandom.Range(0.4f, 0.8f);
            d.Pulse = true;
        }
    }

    /// <summary>
    /// Dried blood on the ground. A shared cap keeps the number of stains bounded, and every stain
    /// fades out of existence.
    /// </summary>
    internal sealed class BloodStain : MonoBehaviour
    {
        public const int Max = 70;
        public static int Count;

        private SpriteRenderer ren;
        private Color color;
        private float age;
        private float life;

        /// <summary>Resizable platforms get no stains.</summary>
        public static bool Resizable(Transform platform) =>
            platform != null && platform.GetComponent<ResizablePlatform>() != null;

        /// <summary>Needs a floor underneath the landing point.</summary>
        public static bool TryCreate(Vector3 landing, float size)
        {
            // The probe starts 0.7 above the landing point and reaches 1.4, so it checks 0.7 on
            // either side of it. A drop that settled slightly below the surface still finds that
            // surface.
            if (!BloodFx.GroundBelow(landing + Vector3.up * 0.7f, 1.4f,
                    out float y, out Vector2 normal, out Transform platform)) return false;
            // The drop did find ground, so this returns true even when the cap is full or the
            // platform is resizable. Only the stain is skipped.
            if (Count >= Max || Resizable(platform)) return true; // landed, but no stain here
            GameObject go = new GameObject("MitarelMod_BloodStain");
            go.transform.position = new Vector3(landing.x, y, 0f);
            go.transform.rotation =
                Quaternion.Euler(0f, 0f, Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f);
            BloodStain s = go.AddComponent<BloodStain>();
            s.ren = go.AddComponent<SpriteRenderer>();
            s.ren.sprite = VisualRandom.Range(0f, 1f) < 0.5f ? BloodArt.Splat : BloodArt.Wound;
            s.ren.sharedMaterial = IceArt.DefaultSpriteMaterial;
            s.ren.sortingLayerID = SortingLayer.NameToID("effect");
            s.ren.sortingOrder = 1;
            s.color = BloodFx.Shade();
            // Wide and shallow like a smear along the ground, not a neat circle.
            float w = size * VisualRandom.Range(2.2f, 3.2f) / Mathf.Max(0.01f, s.ren.sprite.bounds.size.x);
            go.transform.localScale = new Vector3(w,
                w * VisualRandom.Range(0.32f, 0.45f), 1f);
            // Parenting keeps world position, so the stain rides a moving platform. It also dies
            // with the platform, and OnDestroy still gives back its slot.
            go.transform.SetParent(platform, true);
            s.life = VisualRandom.Range(6f, 9f);
            Count++;
            // A few darker bits clinging to it, the way a splatter reads at a glance.
            for (int i = 0; i < 3; i++)
            {
                Debris c = Debris.Spawn(BloodArt.BlobSmall,
                    go.transform.position + (Vector3)(normal * 0.05f), VisualRandom.Range(0.05f, 0.09f),
                    BloodFx.Shade(), s.ren.sortingLayerID, 2);
                c.Velocity = normal * VisualRandom.Range(1.5f, 3f) +
                             new Vector2(-normal.y, normal.x) * VisualRandom.Range(-2.5f, 2.5f);
                c.Gravity = 22f;
                c.Stretch = true;
                c.MaxLife = 0.25f;
            }
            return true;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Fade-in over the first 0.05 s, full until 70% of life, then a linear fade across the
            // last 30%. With life 8 s, alpha starts dropping at 5.6 s and reaches zero at 8 s.
            float show = Mathf.Clamp01(age / 0.05f) * (1f - Mathf.Clamp01((age - life * 0.7f) / (life * 0.3f)));
            // Wet to dried: brighter and more solid first, then it darkens out and fades.
            Color c = Color.Lerp(color, new Color(0.45f, 0.3f, 0.3f, 1f), Mathf.Clamp01(age / life));
            c.a = 0.95f * show;
            ren.color = c;
            // Only x grows, by about 50% per second over the first half second, so a fresh stain
            // spreads about 28% wider and no taller.
            if (age < 0.5f)
            {
                Vector3 s = transform.localScale;
                transform.localScale = new Vector3(s.x * (1f + 0.5f * Time.deltaTime), s.y, s.z);
            }
            if (age >= life) Destroy(gameObject);
        }

        /// <summary>
        /// Every destroyed stain gives its slot back to the shared cap, including stains that go
        /// with their platform. The floor at zero keeps the count from going negative.
        /// </summary>
        private void OnDestroy() => Count = Mathf.Max(0, Count - 1);
    }

    /// <summary>Paints explosions red.</summary>
    internal static class BerserkExplosions
    {
        public static int PendingOwner = -1;

        private static readonly Color Tint = new Color(1f, 0.3f, 0.42f, 1f);

        /// <summary>
        /// Tints an explosion's sprites and particles red and adds the red effects, once per explosion.
        /// </summary>
        public static void MarkRed(Explosion explosion)
        {
            // The marker component makes repeat calls a no-op. Without it, the sprite and particle
            // colors would be multiplied by Tint again on every call.
            if (explosion == null || explosion.GetComponent<RedExplosionFx>() != null) return;
            explosion.gameObject.AddComponent<RedExplosionFx>();
            foreach (SpriteRenderer sr in explosion.GetComponentsInChildren<SpriteRenderer>(true))
                sr.color *= Tint;
            foreach (ParticleSystem ps in explosion.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.MinMaxGradient g = main.startColor;
                g.color *= Tint;
                main.startColor = g;
            }
        }
    }

    /// <summary>
    /// The red explosion's extra language on every boom that wears it: a flash, pressure rings in
    /// the same place, dark smoke that lingers, a burst of blood and flying embers.
    /// </summary>
    internal sealed class RedExplosionFx : MonoBehaviour
    {
        private void Start()
        {
            SpriteRenderer ball = GetComponent<SpriteRenderer>();
            // With no sprite the size falls back to 3. The floor of 2 keeps a small or
            // not-yet-scaled sprite from shrinking the rings to nothing.
            float size = ball != null ? Mathf.Max(ball.bounds.size.x, ball.bounds.size.y) : 3f;
            size = Mathf.Max(2f, size);
            int layer = BloodFx.EffectLayer;
            int order = 30;
            Vector3 pos = transform.position;
            BloodFx.Flash(pos, size * 1.4f, layer, order, 0.9f);
            BloodFx.Ring(pos, size * 0.4f, 6f,
                new Color(1f, 0.15f, 0.3f, 1f), layer, order + 1, 0.35f);
            BloodFx.Ring(pos, size * 0.25f, 4f,
                new Color(0.55f, 0.05f, 0.45f, 0.9f), layer, order + 1, 0.5f);
            BloodFx.Ring(pos, size * 0.15f, 9f,
                new Color(1f, 0.85f, 0.9f, 0.9f), layer, order + 2, 0.2f);
            for (int i = 0; i < 6; i++)
                BloodFx.Smoke(pos, size * 0.45f, layer, order - 1);
            BloodFx.Burst(pos, 22, 11f, 0.42f, layer, order + 3);
            for (int i = 0; i < 14; i++)
                BloodFx.Ember(pos, VisualRandom.InsideUnitCircle() * VisualRandom.Range(6f, 14f),
                    layer, order + 4);
            IceVisuals.ShakeCamera(0.55f);
            BloodSounds.Play(BloodSounds.Kind.Boom, 1f, 1f);
        }
    }

    /// <summary>
    /// The pool under a kill. It lives until its own fade says otherwise: the player script only
    /// asks it to finish, never decides when it goes away.
    /// </summary>
    internal sealed class BloodPoolVisual : MonoBehaviour
    {
        private SpriteRenderer pool;
        private SpriteRenderer swirl;
        private SpriteRenderer rim;
        private float radius;
        private float age;
        /// <summary>
        /// Fade is the state flag. Any negative value means alive, and 0 or more counts seconds
        /// since Finish, up to 0.5.
        /// </summary>
        private float fade = -1f; // -1: alive; otherwise seconds of fading out
        private float bubbleTimer;

        public static BloodPoolVisual Create(Vec2 position, Fix radius)
        {
            BloodPoolVisual v = new GameObject("MitarelMod_BloodPool") { transform = { position = (Vector2)position } }
                .AddComponent<BloodPoolVisual>();
            v.radius = (float)radius;
            v.pool = v.Make("Pool", IceArt.Glow, 0);
            v.swirl = v.Make("Swirl", BloodArt.Ring, 1);
            v.rim = v.Make("Rim", BloodArt.Ring, 2);
            v.Apply();
            return v;
        }

        private SpriteRenderer Make(string name, Sprite sprite, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = SortingLayer.NameToID("effect");
            sr.sortingOrder = 5 + order;
            return sr;
        }

        /// <summary>Called by the player effect when the spring ends: fade out, then clean up here.</summary>
        public void Finish() { if (this != null && fade < 0f) fade = 0f; }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Once finished, fade out and then remove the whole object.
            if (fade >= 0f)
            {
                fade += dt;
                // Returning right after Destroy keeps Apply and bubble spawning from running on an
                // object that is being removed.
                if (fade >= 0.5f) { Destroy(gameObject); return; }
            }
            Apply();
            bubbleTimer -= dt;
            // No new bubbles once fading starts, so none outlive the pool.
            if (bubbleTimer <= 0f && fade < 0f)
            {
                bubbleTimer = VisualRandom.Range(0.05f, 0.12f);
                Vector3 p = transform.position +
                            (Vector3)(VisualRandom.InsideUnitCircle() * radius * 0.85f);
                // Bubbles spawn inside the pool and rise a little while they pulse.
                Debris b = Debris.Spawn(BloodArt.BlobSmall, p, VisualRandom.Range(0.1f, 0.22f),
                    Color.white, pool.sortingLayerID, pool.sortingOrder + 3);
                b.Velocity = Vector2.up * VisualRandom.Range(0.4f, 1.2f);
                b.Pulse = true;
                b.MaxLife = VisualRandom.Range(0.35f, 0.6f);
            }
        }

        private void Apply()
        {
            float fadeT = fade >= 0f ? fade / 0.5f : 0f;
            // The pool shows over its first 0.2 s and then scales down linearly across the 0.5 s
            // fade.
            float show = Mathf.Clamp01(age / 0.2f) * (fade >= 0f ? 1f - fadeT : 1f);
            float d = radius * 2f;
            // Only translucent layers: a dark core, a turning swirl and a pulsing rim.
            Vector3 gs = IceArt.Glow.bounds.size;
            // Dividing by the Glow sprite size makes the core 1.3 times the pool's diameter in
            // world units, so it spills past the rim.
            pool.transform.localScale = new Vector3(d * 1.3f / gs.x, d * 1.3f / gs.y, 1f);
            pool.color = new Color(0.45f, 0.02f, 0.12f, 0.55f * show);
            float pulse = 1f + 0.04f * Mathf.Sin(age * 6f);
            swirl.transform.localScale = Vector3.one * d * 0.8f * pulse;
            swirl.transform.localRotation = Quaternion.Euler(0f, 0f, age * 90f);
            swirl.color = new Color(0.85f, 0.08f, 0.3f, 0.45f * show);
            rim.transform.localScale = Vector3.one * d * pulse;
            rim.color = new Color(0.4f, 0.03f, 0.35f, 0.6f * show);
        }
    }

    /// <summary>
    /// Boulders thrown by the bloody body: dripping, wet-red, with a burst and a sound when they
    /// appear and a ring and a trail when they're hurled.
    /// </summary>
    internal sealed class BloodBoulderLook : MonoBehaviour
    {
        private SpriteRenderer ren;
        private float dripTimer;
        private float trailTime;
        private Vector3 lastPos;

        public static void Attach(Boulder boulder)
        {
            // Attaching once per boulder keeps repeat calls from stacking bursts, tints and
            // shakes.
            if (boulder == null || boulder.GetComponent<BloodBoulderLook>() != null) return;
            BloodBoulderLook look = boulder.gameObject.AddComponent<BloodBoulderLook>();
            look.ren = boulder.GetComponent<SpriteRenderer>();
            if (look.ren != null)
            {
                look.ren.color = look.ren.color * new Color(1f, 0.72f, 0.78f, 1f);
                BloodFx.Burst(boulder.transform.position, 18, 7f, 0.4f,
                    look.ren.sortingLayerID, look.ren.sortingOrder + 2);
                // lastPos is set only when a renderer exists. Without one, Update returns right
                // away, so it is never read.
                look.lastPos = boulder.transform.position;
            }
            IceVisuals.ShakeCamera(0.35f);
            BloodSounds.Play(BloodSounds.Kind.Stab, 0.6f, 0.6f);
        }

        /// <summary>Called when the boulder is actually thrown.</summary>
        public static void Thrown(Boulder boulder)
        {
            // Thrown does nothing for a boulder that never got Attach.
            if (!(boulder != null && boulder.GetComponent<BloodBoulderLook>() is BloodBoulderLook look)) return;
            look.trailTime = 1.2f;
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 1f, 0.7f);
            if (look.ren != null)
                BloodFx.Ring(boulder.transform.position, Mathf.Max(look.ren.bounds.size.x,
                        look.ren.bounds.size.y) * 0.6f, 4f, new Color(1f, 0.15f, 0.3f, 0.9f),
                    look.ren.sortingLayerID, look.ren.sortingOrder + 2, 0.3f);
        }

        /// <summary>
        /// The live boulder in the ring with the highest hierarchy number, i.e. the newest one.
        /// </summary>
        public static Boulder Newest(RingBufferSimple<Boulder> ring)
        {
            Boulder best = null;
            for (int i = 0; i < ring.Length; i++)
            {
                Boulder b = ring[i];
                if (b == null || b.IsDestroyed) continue;
                // Ties keep the earlier entry. An empty ring, or one with only dead boulders,
                // gives null.
                if (best == null || b.HierarchyNumber > best.HierarchyNumber) best = b;
            }
            return best;
        }

        private void Update()
        {
            if (ren == null) return;
            Vector3 at = transform.position;
            if (trailTime > 0f)
            {
                trailTime -= Time.deltaTime;
                Vector2 moved = (Vector2)(at - lastPos);
                // Skipping near-still frames avoids normalising a tiny vector, whose angle would
                // be noise.
                if (moved.sqrMagnitude > 0.0001f)
                {
                    // Streaks spawn behind the boulder along its motion and one order below it, so
                    // the trail never covers it.
                    Debris t = Debris.Spawn(BloodArt.Streak, at - (Vector3)(moved.normalized * ren.bounds.extents.x * 0.6f) +
                            (Vector3)(VisualRandom.InsideUnitCircle() * ren.bounds.extents.y * 0.6f),
                        VisualRandom.Range(2f, 3.5f), new Color(1f, 0.15f, 0.32f, 0.75f),
                        ren.sortingLayerID, ren.sortingOrder - 1);
                    t.transform.rotation =
                        Quaternion.Euler(0f, 0f, Mathf.Atan2(moved.y, moved.x) * Mathf.Rad2Deg);
                    t.MaxLife = 0.2f;
                }
            }
            // Updated every frame, even when no trail is drawn, so the first trail frame after a
            // throw measures one frame of movement.
            lastPos = at;
            dripTimer -= Time.deltaTime;
            if (dripTimer > 0f) return;
            dripTimer = VisualRandom.Range(0.08f, 0.2f);
            Bounds b = ren.bounds;
            // Drips come from across the bottom 15% of the sprite. The x is pulled 10% toward the
            // center, so drips rarely leave from the very edges.
            BloodFx.Drip(new Vector3(VisualRandom.Range(b.min.x, b.max.x) * 0.9f + b.center.x * 0.1f, b.min.y +
                                                                                                       b.size.y * 0.15f, 0f), ren.sortingLayerID, ren.sortingOrder + 1, VisualRandom.Range(0.25f, 0.4f));
        }
    }
}

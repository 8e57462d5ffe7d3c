/*
 * Draws a black hole's visuals. Start builds a glow behind the hole's sprite and a ring in front
 * of it as separate root objects, then plays the arrival ring, a blood burst and two sounds. Each
 * LateUpdate sizes, places and colors both objects from the hole renderer's current bounds and
 * sends blood drops inward from the rim. OnDestroy removes the two objects because they are not
 * children of the hole. The static Live counter goes up in OnEnable and down in OnDisable, so Any
 * reports whether any instance is currently enabled.
 */
using UnityEngine;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    // The Blood Black Hole's look: a pulsing glow and a spinning ring around the hole's sprite,
    // with blood drops drawn in from around it.
    internal sealed class BloodBlackHole : MonoBehaviour
    {
        /// <summary>
        /// Counts enabled instances, not created ones. A disabled but still existing hole does not
        /// count.
        /// </summary>
        internal static int Live;
        public int SpawnTick;
        private SpriteRenderer hole;
        private SpriteRenderer glow;
        private SpriteRenderer ring;
        private float t;
        private float dropTimer;

        // A short grace window right after spawning.
        public bool InGrace => (Fix)(Updater.SimulationTicks - SpawnTick) * GameTime.FixedTimeStep < SelfStabTuning.BlackHoleOwnerGrace;
        public static bool Any => Live > 0;

        private void OnEnable() { Live++; }
        private void OnDisable() { Live--; }

        private void Start()
        {
            hole = GetComponent<SpriteRenderer>();
            // Without a SpriteRenderer both values fall back to 0, so the glow still sorts at -1
            // and the ring at +1, one either side of the hole.
            int layer = hole != null ? hole.sortingLayerID : 0;
            int order = hole != null ? hole.sortingOrder : 0;
            glow = Make("BloodHoleGlow", IceArt.Glow, layer, order - 1);
            ring = Make("BloodHoleRing", BloodArt.Ring, layer, order + 1);

            // The annihilating arrival.
            var center = transform.position;
            BloodFx.Ring(center, 1f, 9f, new Color(1f, 0.12f, 0.3f, 1f), layer: BloodFx.EffectLayer, order: 30, life: 0.5f);
            BloodFx.Burst(center, 24, 9f, 0.4f, layer: BloodFx.EffectLayer, order: 31);
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.8f, 0.6f);
            BloodSounds.Play(BloodSounds.Kind.Gurgle, 0.8f, 0.7f);
        }

        /// <summary>
        /// Creates an unparented object. It inherits no scale from the hole, so LateUpdate must
        /// place it each frame and OnDestroy must remove it.
        /// </summary>
        private SpriteRenderer Make(string name, Sprite sprite, int layer, int order)
        {
            var go = new GameObject(name);
            var ren = go.AddComponent<SpriteRenderer>();
            ren.sprite = sprite;
            ren.sharedMaterial = IceArt.DefaultSpriteMaterial;
            ren.sortingLayerID = layer;
            ren.sortingOrder = order;
            return ren;
        }

        private void LateUpdate()
        {
            // Without the hole renderer nothing is updated, and the glow and ring stay wherever
            // Make left them.
            if (hole == null) return;
            t += Time.deltaTime;

            // Everything is sized and placed live from the hole renderer's own bounds.
            var b = hole.bounds;
            float diameter = Mathf.Max(b.size.x, b.size.y);
            Vector3 c = b.center;
            // Pulse swings between 0 and 1 with a period of 2π/5, about 1.26 s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5f);

            glow.transform.position = c;
            // Dividing by the glow sprite's own width makes it span 1.9 to 2.05 hole diameters.
            // For example, a diameter of 2 and a glow width of 4 give gs = 0.95 at pulse 0.
            float gs = diameter * (1.9f + 0.15f * pulse) / IceArt.Glow.bounds.size.x;
            glow.transform.localScale = new Vector3(gs, gs, 1f);
            glow.color = new Color(1f, 0.08f, 0.25f, 0.45f + 0.15f * pulse);

            ring.transform.position = c;
            // The ring spins clockwise at 160 degrees per second. Its scale is squashed 8% on y.
            ring.transform.rotation = Quaternion.Euler(0f, 0f, -t * 160f);
            float rs = diameter * (0.75f + 0.05f * pulse);
            ring.transform.localScale = new Vector3(rs, rs * 0.92f, 1f);
            ring.color = new Color(0.9f, 0.05f, 0.3f, 0.75f);

            // Blood drawn in from around the rim.
            dropTimer -= Time.deltaTime;
            if (dropTimer <= 0f)
            {
                // Only one drop spawns each time the timer runs out, so a slow frame never emits
                // several at once.
                dropTimer = 0.06f;
                float a = VisualRandom.Range(0f, Mathf.PI * 2f);
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // A drop starts 0.9 diameters out and moves inward at 1.6 diameters per second.
                // Over its 0.55 s life it covers 0.88 diameters, so it ends near the centre.
                var d = Debris.Spawn(BloodArt.BlobSmall, c + (Vector3)(dir * diameter * 0.9f), VisualRandom.Range(0.12f, 0.22f),
                    Color.white, glow.sortingLayerID, glow.sortingOrder + 3);
                d.Velocity = -dir * diameter * 1.6f;
                d.MaxLife = 0.55f;
                d.FadeStart = 0.6f;
            }
        }

        private void OnDestroy()
        {
            if (glow != null) Destroy(glow.gameObject);
            if (ring != null) Destroy(ring.gameObject);
        }
    }
}

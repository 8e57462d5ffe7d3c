/*
 * Draws a space-trash platform's heating, glitching, exploding and warping look as one child
 * object that carries five extra sprite layers over the platform's own renderer. Attach creates or
 * reclaims that child, and Setup builds the layers. Each frame, LateUpdate runs exactly one mode,
 * in priority order: warp fade, then glitch, then heat read from SpaceTrash.HeatOf. Remove,
 * StartGlitch and WarpIn only set the flags and timers that LateUpdate reads, while SmallBoom and
 * Blast spawn one-off Debris bursts. The look destroys itself when its platform is gone, when a
 * removing look has cooled to zero heat, or at the end of a warp.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Shared
{
    // The look of a piece of space trash. It heats up to lava, throwing sparks and
    // smoke as it goes, can glitch, and blows up (see Blast).
    internal sealed class SpaceTrashLook : MonoBehaviour
    {
        private StickyRoundedRectangle platform;
        /// <summary>
        /// ren is the platform's own renderer and supplies sprite, flips, sorting and bounds; the
        /// other five are overlays created by Setup and recoloured every frame.
        /// </summary>
        private SpriteRenderer ren, hot, fill, cyan, red, glow;
        /// <summary>
        /// Seconds since this look started; drives the pulse, the glitch flashing and the glow
        /// flicker.
        /// </summary>
        private float t;
        private float smokeTimer;
        private float sparkTimer;
        private float errorTimer;
        private bool glitching;
        /// <summary>
        /// Once set, heat mode destroys the look as soon as heat reaches zero, and a finished warp
        /// destroys it outright; Attach clears it again.
        /// </summary>
        private bool removing;
        /// <summary>
        /// Counts error beeps in the current glitch; StartGlitch resets it, and LateUpdate caps it
        /// at three.
        /// </summary>
        private int errorBeeps;

        public static SpaceTrashLook Attach(StickyRoundedRectangle p)
        {
            var existing = p.GetComponentInChildren<SpaceTrashLook>(true); // its own layers are children
            if (existing != null)
            {
                existing.removing = false; // reclaimed for thrown debris
                return existing;
            }
            var go = new GameObject("MitarelMod_SpaceTrashLook");
            go.transform.SetParent(p.transform, false);
            var look = go.AddComponent<SpaceTrashLook>();
            look.platform = p;
            look.Setup();
            return look;
        }

        private void Setup()
        {
            ren = platform.GetComponent<SpriteRenderer>();
            if (ren == null) 
            {
                return;
            }

            // Overlays are sorted around the platform: glow one step behind it, then hot, fill and
            // both glitch copies above it, so the glow shows as a halo behind the sprite.
            int layer = ren.sortingLayerID, order = ren.sortingOrder;
            glow = Make("Glow", IceArt.Glow, layer, order - 1);
            hot = Make("Hot", ren.sprite, layer, order + 2);
            fill = Make("HotFill", Capsule, layer, order + 3);
            // The fill keeps the generated capsule's own orientation, while the other overlays
            // copy the platform's flips in Make.
            fill.flipX = fill.flipY = false;
            cyan = Make("GlitchA", ren.sprite, layer, order + 4);
            red = Make("GlitchB", ren.sprite, layer, order + 4);
            // Everything starts invisible; LateUpdate gives the layers their colour on the next
            // frame.
            hot.color = fill.color = cyan.color = red.color = glow.color = Color.clear;
        }

        private SpriteRenderer Make(string name, Sprite sprite, int layer, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order;
            // With no platform renderer, both flips stay false.
            sr.flipX = ren != null && ren.flipX;
            sr.flipY = ren != null && ren.flipY;
            return sr;
        }

        private static Sprite square;
        private static Sprite Square
        {
            get
            {
                if (square != null) {
                    return square;
                }
                // A 4x4 white texture at 4 pixels per unit gives a one-unit square; point
                // filtering keeps the glitch pixels hard-edged.
                Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                Color[] pixels = new Color[16];
                for (int i = 0; i < 16; i++)
                {
                    pixels[i] = Color.white;
                }
                tex.SetPixels(pixels);
                tex.Apply();
                tex.filterMode = FilterMode.Point;
                square = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
                // Created once and shared by every look; the flag keeps Unity from unloading it as
                // an unused asset while it is cached here.
                square.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return square;
            }
        }

        private static Sprite capsule;
        private static Sprite Capsule
        {
            get
            {
                if (capsule != null) {
                    return capsule;
                }
                const int W = 256, H = 64;
                Color[] px = new Color[W * H];
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        // The centre is clamped 32 pixels in from each end, so the middle is a
                        // flat bar and both ends are half-circles of radius 32.
                        float cx = Mathf.Clamp(x + 0.5f, 32f, W - 32f);
                        float dx = x + 0.5f - cx;
                        float dy = y + 0.5f - H * 0.5f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / 32f;
                        // d is the distance from the bar's spine in radii. Alpha holds near full
                        // until the last sixth of the radius and dims towards the rim: at d=0.9,
                        // clamp01(0.6)*lerp(1,0.75,0.9)=0.6*0.775≈0.47.
                        px[y * W + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * 6f) * Mathf.Lerp(1f, 0.75f, d));
                    }
                }
                Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                tex.SetPixels(px);
                tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                // With pixels-per-unit equal to the width, the sprite is 1 unit long and 0.25
                // units tall, which is why FitFill divides the height by 0.25.
                capsule = Sprite.Create(tex, new Rect(0f, 0f, W, H), new Vector2(0.5f, 0.5f), W); // 1 unit long
                capsule.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return capsule;
            }
        }

        // The fill is a capsule sized after the platform's rounded-rect extents,
        // read each frame.
        // Counter-scaled and unflipped, so it stays still when the platform is mirrored.
        private void FitFill()
        {
            if (platform == null || platform.rr == null) {
                return;
            }
            Vec2 ext = platform.rr.CalcExtents();
            float r = (float)platform.rr.radius;
            // w and h are full outer sizes, with the rounded corner radius added to each
            // half-extent.
            float w = ((float)ext.x + r) * 2f, h = ((float)ext.y + r) * 2f;
            Vector3 ls = transform.lossyScale;
            float sx = Mathf.Max(0.001f, Mathf.Abs(ls.x)), sy = Mathf.Max(0.001f, Mathf.Abs(ls.y));
            // Dividing by lossy scale cancels the parent's scale. Example: ext.x=3 and r=1 give
            // w=8; with lossy scale x=2, local x = 8*0.97/2 = 3.88, so the fill spans 97% of the
            // width. The height is 90% of the outer height.
            fill.transform.localScale = new Vector3(w * 0.97f / sx, h * 0.9f / 0.25f / sy, 1f);
            // Centres the fill on the rounded rectangle's own position rather than on the
            // transform.
            fill.transform.localPosition = transform.InverseTransformPoint((Vector2)platform.rr.position);
        }

        public void Remove()
        {
            // Unity's overloaded null check also catches a look that has already been destroyed.
            if (this == null) {
                return;
            }
            // The look is not destroyed here; heat mode lets it fade and destroys it once heat is
            // zero.
            removing = true;
        }

        public void StartGlitch()
        {
            glitching = true;
            // Resetting the timer to zero makes the first beep play on the next glitch frame.
            errorBeeps = 0;
            errorTimer = 0f;
        }

        // Game sounds, by name - played only if the game has a sound by that name
        private static void GameSound(string name, float pitchVariation = 0.1f)
        {
            var am = AudioManager.Get();
            if (am == null) {
                return;
            }
            // Looks the name up first and plays only the first match, so a missing sound name is
            // silently skipped.
            foreach (Sound s in am.sounds) 
            {
                if (s.name == name)
                {
                    am.Play(name, 0f, pitchVariation);
                    break;
                }
            }
        }

        private Vector3 RandomPointOn()
        {
            Bounds b = ren != null ? ren.bounds : new Bounds(transform.position, Vector3.one);
            // Points are spread along the platform's own right axis within 85% of its larger
            // half-extent, then jittered within a 0.4-unit circle.
            Vector3 axis = platform.transform.right;
            float half = Mathf.Max(b.extents.x, b.extents.y) * 0.85f;
            return platform.transform.position
                + axis * VisualRandom.Range(-half, half)
                + (Vector3)(VisualRandom.InsideUnitCircle() * 0.4f);
        }

        /// <summary>
        /// The larger side of the platform sprite's world bounds, with 4 as the fallback when there
        /// is no renderer.
        /// </summary>
        private float Size => ren != null ? Mathf.Max(ren.bounds.size.x, ren.bounds.size.y) : 4f;

        private void LateUpdate()
        {
            // The look goes with its platform; a look whose Setup found no renderer is also
            // destroyed here.
            if (platform == null || platform.IsDestroyed || ren == null)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            t += dt;
            int explosionLayer = SortingLayer.NameToID("explosion");

            // warp is -1 while idle and otherwise counts up in seconds; this mode overrides glitch
            // and heat until it ends.
            if (warp >= 0f) // warping away (see WarpIn)
            {
                warp += dt;
                // k fades from 1 to 0 over 0.6 seconds, so the cyan flash and glow shrink out
                // together.
                float k = 1f - Mathf.Clamp01(warp / 0.6f);
                cyan.color = new Color(0.40f, 1f, 1f, 0.8f * k);
                cyan.transform.localPosition = Vector3.zero;
                red.color = hot.color = fill.color = Color.clear;
                glow.color = new Color(0.40f, 1f, 1f, 0.5f * k);
                SetGlowSize(1.3f);
                if (warp >= 0.6f)
                {
                    warp = -1f;
                    // WarpIn sets removing, so the look normally goes here; if Attach reclaimed it
                    // during the warp, it stays and falls back to the other modes.
                    if (removing || SpaceTrash.Find(platform) == null)
                    {
                        Destroy(gameObject);
                    }
                }
                return;
            }

            // Glitching holds until Blast clears it. The flash is on for 70% of each of 23 cycles
            // per second, and both glitch copies jump randomly every frame.
            if (glitching)
            {
                // a micro-malfunction
                bool flash = Mathf.Repeat(t * 23f, 1f) < 0.7f;
                float shift = 0.25f;
                cyan.transform.localPosition = new Vector3(
                    VisualRandom.Range(-shift, shift), VisualRandom.Range(-shift * 0.5f, shift * 0.5f), 0f);
                red.transform.localPosition = new Vector3(
                    VisualRandom.Range(-shift, shift), VisualRandom.Range(-shift * 0.5f, shift * 0.5f), 0f);
                fill.color = Color.clear;

                cyan.color = new Color(0f, 1f, 1f, flash ? 0.55f : 0.10f);
                red.color = new Color(1f, 0f, 0.4f, flash ? 0.55f : 0.15f);
                hot.color = VisualRandom.Range(0f, 1f) < 0.15f
                    ? new Color(1f, 1f, 1f, 0.7f) : new Color(1f, 0.1f, 0.1f, 0.25f);
                glow.color = new Color(1f, 0.1f, 0.2f, 0.35f + 0.25f * Mathf.Sin(t * 40f));
                SetGlowSize(1.2f);

                // The chance scales with frame time to about 40 pixels a second; at 60 fps,
                // dt*40≈0.67 per frame, with at most one per frame.
                if (VisualRandom.Range(0f, 1f) < dt * 40f)
                {
                    Color pixelColor = VisualRandom.Range(0f, 1f) < 0.5f
                        ? new Color(0f, 1f, 1f, 0.9f) : new Color(1f, 0f, 0.45f, 0.9f);
                    Debris px = Debris.Spawn(Square, RandomPointOn(), VisualRandom.Range(0.15f, 0.5f),
                        pixelColor, explosionLayer, 20);
                    px.GrowX = VisualRandom.Range(1f, 4f);
                    px.MaxLife = VisualRandom.Range(0.05f, 0.15f);
                }

                errorTimer -= dt;
                // Beeps come at most three per glitch, 0.2 seconds apart.
                if (errorTimer <= 0f && errorBeeps < 3)
                {
                    errorTimer = 0.2f;
                    errorBeeps++;
                    GameSound("smallError", 0.05f);
                }

                Sparks(dt * 30f, explosionLayer);
                return;
            }

            float heat = SpaceTrash.HeatOf(platform);
            // A removed look keeps glowing until the platform has fully cooled.
            if (removing && heat <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            // the pulse
            float beat = 0.85f + 0.15f * Mathf.Sin(t * 30f + Mathf.Sin(t * 7f) * 3f);

            // Hot and glowing. More heat = more orange and red = further into lava
            Color c = heat < 0.6f
                ? Color.Lerp(new Color(0.75f, 0.05f, 0.02f, 1f),
                             new Color(1f, 0.18f, 0.05f, 1f), heat / 0.6f)
                : Color.Lerp(new Color(1f, 0.18f, 0.05f, 1f),
                             new Color(1f, 0.75f, 0.35f, 1f), (heat - 0.6f) / 0.4f);
            // The pulse beat swings between 0.7 and 1.0. Example: heat 0.5 with beat 1 gives
            // 0.5^0.6*1.05≈0.69 alpha on the hot layer.
            c.a = Mathf.Clamp01(Mathf.Pow(heat, 0.6f) * 1.05f * beat);
            hot.color = c;
            hot.transform.localPosition = Vector3.zero;
            FitFill();
            Color ic = c;
            // The inner fill uses the same colour, kept fainter than the hot layer.
            ic.a = Mathf.Clamp01(Mathf.Pow(heat, 0.9f) * 0.62f * beat);
            fill.color = ic;

            cyan.color = red.color = Color.clear;
            glow.color = new Color(1f, 0.2f, 0.05f, Mathf.Clamp01(0.9f * heat * beat));
            SetGlowSize(1.3f + 0.5f * heat);

            // Above all, smoke. Faster (and thicker) the hotter it gets
            smokeTimer -= dt;
            // No smoke below 0.08 heat. The interval shrinks from 0.25 s when cool to 0.05 s at
            // heat 1; heat 0.5 gives one puff every 0.15 s.
            if (smokeTimer <= 0f && heat > 0.08f)
            {
                smokeTimer = Mathf.Lerp(0.25f, 0.05f, heat);
                Debris puff = Debris.Spawn(IceArt.Glow, RandomPointOn(),
                    VisualRandom.Range(0.8f, 1.4f) * (0.7f + heat * 0.6f),
                    new Color(0.16f, 0.15f, 0.15f, 0.35f + 0.25f * heat), explosionLayer, 2);
                puff.Velocity = Vector2.up * VisualRandom.Range(1.5f, 3f) + VisualRandom.InsideUnitCircle() * 0.6f;
                puff.Drag = 0.8f;
                puff.Growth = 1.3f;
                puff.MaxLife = VisualRandom.Range(0.9f, 1.5f);
                puff.FadeIn = 0.1f;
                puff.FadeStart = 0.3f;
            }

            // The spark chance per frame grows with heat; at heat 1 and 60 fps it is about 0.42.
            Sparks(dt * 25f * heat, explosionLayer);
        }

        private void SetGlowSize(float k)
        {
            // Turns a world size of Size*k into local scale by dividing out the glow sprite's
            // width and this object's lossy x scale; the y scale is 0.6 of x, which makes the glow
            // elliptical.
            float s = Size * k /
                Mathf.Max(0.001f, IceArt.Glow.bounds.size.x) /
                Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            glow.transform.localScale = new Vector3(s, s * 0.6f, 1f);
        }

        private void Sparks(float chance, int layer)
        {
            // chance is a per-call probability, and at most one spark spawns per call, so bursts
            // call this in a loop.
            if (VisualRandom.Range(0f, 1f) >= chance) {
                return;
            }
            Debris spark = Debris.Spawn(IceArt.Glow, RandomPointOn(), VisualRandom.Range(0.12f, 0.22f),  
                new Color(1f, 0.8f, 0.3f, 1f), layer, 22);
            spark.Velocity = new Vector2(VisualRandom.Range(-5f, 5f), VisualRandom.Range(3f, 9f));
            spark.Gravity = 20f;
            spark.MaxLife = VisualRandom.Range(0.3f, 0.6f);
            spark.Stretch = true;
        }

        // A small bang with a flash
        public void SmallBoom()
        {
            if (this == null || platform == null) {
                return;
            }
            int explosionLayer = SortingLayer.NameToID("explosion");
            Vector3 at = platform.transform.position;

            // The last argument is the sorting order; across SmallBoom and Blast, smoke at 21 sits
            // under chunks at 23, fireballs at 24 and flashes at 25–26.
            Debris flash = Debris.Spawn(IceArt.Glow, at, Size * 0.7f,
                new Color(1f, 0.85f, 0.6f, 0.9f), explosionLayer, 25);
            flash.Growth = 2f;
            flash.MaxLife = 0.25f;
            for (int i = 0; i < 18; i++) {
                Sparks(1f, explosionLayer);
            }
            GameSound("explosion", 0.1f);
            IceVisuals.ShakeCamera(0.45f);
        }

        // ── detonation ────────────
        public void Blast()
        {
            if (this == null || platform == null) {
                return;
            }
            // Blast does not set removing, so once these overlays are cleared, the next frame
            // redraws them from heat.
            glitching = false; // no more malfunctioning after going off
            int explosionLayer = SortingLayer.NameToID("explosion");
            Vector3 at = platform.transform.position;
            Vector3 axis = platform.transform.right;
            float span = Size;

            Debris flash = Debris.Spawn(IceArt.Glow, at, span * 1.3f,
                new Color(1f, 0.95f, 0.8f, 1f), explosionLayer, 26);
            flash.Growth = 2.5f;
            flash.MaxLife = 0.3f;

            for (int i = 0; i < 9; i++)
            {
                Vector3 spot = at + axis * VisualRandom.Range(-span * 0.45f, span * 0.45f)
                    + (Vector3)(VisualRandom.InsideUnitCircle() * 0.8f);
                Debris big = Debris.Spawn(IceArt.Glow, spot, VisualRandom.Range(1.5f, 3f),
                    Color.Lerp(new Color(1f, 0.35f, 0.05f, 0.95f), new Color(1f, 0.85f, 0.3f, 0.95f),
                        VisualRandom.Range(0f, 1f)), explosionLayer, 24);
                big.Velocity = VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 1.5f;
                big.Growth = 1.6f;
                big.MaxLife = VisualRandom.Range(0.35f, 0.6f);
                big.FadeStart = 0.3f;
            }

            for (int i = 0; i < 22; i++)
            {
                Vector3 spot = at + axis * VisualRandom.Range(-span * 0.45f, span * 0.45f);
                Color col = Color.Lerp(new Color(0.33f, 0.38f, 0.45f, 1f),
                    new Color(0.60f, 0.62f, 0.66f, 1f), VisualRandom.Range(0f, 1f));
                Debris chunk = Debris.Spawn(IceArt.RandomChunk(), spot, VisualRandom.Range(0.3f, 0.75f),
                    col, explosionLayer, 23);
                chunk.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(8f, 20f)
                    + Vector2.up * 4f;
                chunk.Gravity = 22f;
                chunk.Spin = VisualRandom.Range(-900f, 900f);
                chunk.MaxLife = VisualRandom.Range(0.8f, 1.4f);
                chunk.FadeStart = 0.7f;
            }
            for (int i = 0; i < 30; i++) {
                Sparks(1f, explosionLayer);
            }

            // Smoke, lingering
            for (int i = 0; i < 10; i++)
            {
                Vector3 spot = at + axis * VisualRandom.Range(-span * 0.4f, span * 0.4f);
                Debris puff = Debris.Spawn(IceArt.Glow, spot, VisualRandom.Range(2f, 3.5f),
                    new Color(0.15f, 0.14f, 0.14f, 0.6f), explosionLayer, 21);
                puff.Velocity = VisualRandom.InsideUnitCircle() * 2f + Vector2.up * 2f;
                puff.Drag = 1f;
                puff.Growth = 1.2f;
                puff.MaxLife = VisualRandom.Range(1.2f, 1.8f);
                puff.FadeIn = 0.15f;
                puff.FadeStart = 0.3f;
            }
            GameSound("explosion", 0.1f);
            GameSound("debris", 0.1f);
            IceVisuals.ShakeCamera(0.9f);
            // Hides every overlay at once so the look is blank when the explosion starts.
            hot.color = fill.color = cyan.color = red.color = glow.color = Color.clear;
        }

        /// <summary>
        /// Kept at -1 until WarpIn starts a warp; LateUpdate then counts it up and sets it back to
        /// -1 after 0.6 seconds.
        /// </summary>
        private float warp = -1f;

        // Warps away: a burst of twinkles and a fading cyan flash, then the look goes.
        public void WarpIn()
        {
            if (this == null) {
                return;
            }
            // Starting the warp also marks the look for removal, so it is destroyed when the fade
            // ends unless Attach reclaims it first.
            warp = 0f;
            removing = true;
            for (int i = 0; i < 10; i++) {
                IceVisuals.Twinkle(RandomPointOn(), 1f, SortingLayer.NameToID("explosion"), 20);
            }
            GameSound("teleport2");
        }
    }
}

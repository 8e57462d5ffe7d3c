/*
 * Builds every sprite this ability draws at runtime, with no image assets. Each texture method
 * fills a row-major Color array (bottom row first) from a per-pixel shape formula, NewTexture
 * uploads it and ToSprite wraps it in a sprite. The public properties share one lazy cache of
 * static fields, so each sprite is built on its first read and reused after that. Warmup reads all
 * of them except KnifeHilt, which is cut from the Knife texture. The textures that use randomness
 * take fixed seeds, so their shapes come out the same every time they are built.
 */
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // Everything for this ability gets generated as code, so there is not a
    // single extra png / asset bundle next to the dll. All the shapes are
    // basically signed distance functions (or noise stuff), so the pixels are
    // not too random.
    //
    // Orientation for the sprites, for future me: every texture here has the
    // "front" on the right. The big circles are symmetric anyway.
    internal static class BloodArt
    {
        /// <summary>
        /// BloodRed and BloodDark are the two ends that the wound, blob, drop and splat shades
        /// blend between. BloodPurple is used only for the flame's cool outer edge.
        /// </summary>
        public static readonly Color BloodRed = new Color(0.62f, 0.02f, 0.07f);
        public static readonly Color BloodDark = new Color(0.26f, 0.00f, 0.03f);
        public static readonly Color BloodPurple = new Color(0.45f, 0.05f, 0.42f);

        /// <summary>
        /// One cache slot per public sprite. Each stays null until its property is first read, and
        /// the property then fills it.
        /// </summary>
        private static Sprite blob;
        private static Sprite blobSmall;
        private static Sprite drop;
        private static Sprite knife;
        private static Sprite splat;
        private static Sprite ring;
        private static Sprite streak;
        private static Sprite hand;
        private static Sprite puddle;
        private static Sprite flame;
        private static Sprite arm;
        private static Sprite puff;
        private static Sprite bubble;
        private static Sprite drillA;
        private static Sprite drillB;
        private static Sprite wound;
        private static Sprite crack;
        private static Sprite tunnel;
        private static Sprite holeMask;
        private static Sprite holeRim;
        private static Sprite knifeHilt;

        /// <summary>
        /// Unity overloads != for its objects, so a sprite that has been destroyed compares equal
        /// to null and is rebuilt on the next read instead of being handed back dead. HoleMask and
        /// HoleRim share the same 128x64 size, centre pivot and HoleEdge curve, so the rim lines up
        /// with the mask when both are drawn at the same place and scale.
        /// </summary>
        public static Sprite HoleMask =>
            holeMask != null ? holeMask : (holeMask = ToSprite(HoleTexture(false), new Vector2(.5f, .5f)));

        public static Sprite HoleRim =>
            holeRim != null ? holeRim : (holeRim = ToSprite(HoleTexture(true), new Vector2(.5f, .5f)));

        public static Sprite Wound =>
            wound != null ? wound : (wound = ToSprite(WoundTexture(), new Vector2(.5f, .5f)));

        /// <summary>
        /// The pivot (0, .5) sits at the crack's thick left end. Seed 7 fixes the zigzag and the
        /// branches.
        /// </summary>
        public static Sprite Crack =>
            crack != null ? crack : (crack = ToSprite(CrackTexture(7), new Vector2(0f, .5f)));

        public static Sprite Tunnel =>
            tunnel != null ? tunnel : (tunnel = ToSprite(TunnelTexture(), new Vector2(.5f, .5f)));

        /// <summary>
        /// Both drill frames share the same size and the same pivot at .15 in the wide back end, so
        /// swapping between them on one renderer does not shift the bit.
        /// </summary>
        public static Sprite DrillBitA =>
            drillA != null ? drillA : (drillA = ToSprite(DrillTexture(0f), new Vector2(.15f, .5f)));

        public static Sprite DrillBitB =>
            drillB != null ? drillB : (drillB = ToSprite(DrillTexture(.5f), new Vector2(.15f, .5f)));

        public static Sprite Puff =>
            puff != null ? puff : (puff = ToSprite(PuffTexture(), new Vector2(.5f, .5f)));

        public static Sprite Bubble =>
            bubble != null ? bubble : (bubble = ToSprite(BubbleTexture(), new Vector2(.5f, .5f)));

        /// <summary>
        /// Arm skips ToSprite because it needs slicing borders and a pixels-per-unit value of 48
        /// instead of the longer side.
        /// </summary>
        public static Sprite Arm =>
            arm != null ? arm : (arm = ArmSprite());

        public static Sprite Ring =>
            ring != null ? ring : (ring = ToSprite(RingTexture(128), new Vector2(.5f, .5f)));

        /// <summary>
        /// The pivot at (1, .5) is the thick, solid right end, so the faded tail trails off to the
        /// left of the anchor point.
        /// </summary>
        public static Sprite Streak =>
            streak != null ? streak : (streak = ToSprite(StreakTexture(), new Vector2(1f, .5f)));

        public static Sprite SlimeHand =>
            hand != null ? hand : (hand = ToSprite(HandTexture(), new Vector2(.5f, .5f)));

        public static Sprite Puddle =>
            puddle != null ? puddle : (puddle = ToSprite(PuddleTexture(), new Vector2(.5f, .2f)));

        /// <summary>
        /// The pivot at (.5, 1) is the flame's wide top, so the pointed tongue hangs below the
        /// anchor.
        /// </summary>
        public static Sprite Flame =>
            flame != null ? flame : (flame = ToSprite(FlameTexture(), new Vector2(.5f, 1f)));

        /// <summary>
        /// Blob is 96 px with a .4 highlight. BlobSmall is 48 px and passes shine 0, which skips
        /// the highlight entirely.
        /// </summary>
        public static Sprite Blob =>
            blob != null ? blob : (blob = ToSprite(BlobTexture(96, .4f), new Vector2(.5f, .5f)));

        public static Sprite BlobSmall =>
            blobSmall != null ? blobSmall : (blobSmall = ToSprite(BlobTexture(48, 0f), new Vector2(.5f, .5f)));

        /// <summary>
        /// The pivot at .85 of the height lies in the narrow tail above the round bulb.
        /// </summary>
        public static Sprite Drop =>
            drop != null ? drop : (drop = ToSprite(DropTexture(), new Vector2(.5f, .85f)));

        public static Sprite Splat =>
            splat != null ? splat : (splat = ToSprite(SplatTexture(), new Vector2(.5f, .3f)));

        public static Sprite Knife =>
            knife != null ? knife : (knife = ToSprite(KnifeTexture(), new Vector2(.2f, .5f)));

        // same texture, cropped to the left 44% (handle, guard and the start
        // of the blade), with the pivot kept at the same spot on the grip
        public static Sprite KnifeHilt
        {
            get
            {
                if (knifeHilt != null)
                {
                    return knifeHilt;
                }

                // Worked example: the Knife texture is 256x64, so w = round(112.64) = 113. The
                // pivot x becomes 256*.2/113 ≈ .453 of the crop, which is the same pixel column as
                // the full knife's .2. Pixels per unit stay at 256, matching ToSprite's value, so
                // the hilt and the full knife draw at the same scale.
                Texture2D tex = Knife.texture;
                int w = Mathf.RoundToInt(tex.width * .44f);
                knifeHilt = Sprite.Create(tex, new Rect(0f, 0f, w, tex.height),
                    new Vector2(tex.width * .2f / w, .5f), tex.width);
                // This keeps Resources.UnloadUnusedAssets from freeing the sprite while only this
                // static field holds it.
                knifeHilt.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return knifeHilt;
            }
        }

        // builds all the textures up front so the first use does not stutter
        public static void Warmup()
        {
            // Order does not matter here, since the properties do not depend on each other.
            // Reading KnifeHilt later builds Knife first if needed; after Warmup, Knife is already
            // built.
            _ = Blob;
            _ = BlobSmall;
            _ = Drop;
            _ = Splat;
            _ = Knife;
            _ = Ring;
            _ = Streak;
            _ = SlimeHand;
            _ = Puddle;
            _ = Flame;
            _ = Arm;
            _ = Puff;
            _ = Bubble;
            _ = DrillBitA;
            _ = DrillBitB;
            _ = Wound;
            _ = Crack;
            _ = Tunnel;
            _ = HoleMask;
            _ = HoleRim;
        }

        /// <summary>
        /// Returns the band's half-height at u for one side. The side value ±1 shifts the phase by
        /// ±1.7, so the top and bottom edges wobble differently. The sine terms keep the result
        /// between .66 and .94.
        /// </summary>
        private static float HoleEdge(float u, int side)
        {
            float p = side * 1.7f;
            return .8f + .09f * Mathf.Sin(u * 41f + p) * Mathf.Sin(u * 17f + .6f + p)
                   + .05f * Mathf.Sin(u * 97f + p * 2f);
        }

        // the hole the blood comes out of. A horizontal band with wobbly top
        // and bottom edges so it looks a bit torn. The mask is plain white
        // inside the edge; the rim version is a light band right inside the
        // edge and a fading brownish band right outside it.
        private static Texture2D HoleTexture(bool rim)
        {
            Color[] px = new Color[128 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // u runs across from 0 to 1. d runs from -1 at the bottom row to 1 at the top,
                    // with the band centred on d = 0, so r is the distance from the middle row.
                    float u = (x + .5f) / 128f;
                    float d = (y + .5f) / 64f * 2f - 1f;
                    float r = Mathf.Abs(d);
                    float edge = HoleEdge(u, d >= 0f ? 1 : -1);
                    Color c;
                    if (!rim)
                    {
                        c = r < edge ? Color.white : Color.clear;
                    }
                    else
                    {
                        // band is r minus edge, which is negative inside the hole. Worked example:
                        // with edge = .8, a pixel at r = .75 gives band = -.05 and lands in the
                        // pale inner strip.
                        float band = r - edge;
                        if (band > -.07f && band < 0f)
                        {
                            c = new Color(1f, .95f, .85f);
                        }
                        else if (band >= 0f && band < .16f)
                        {
                            // The outer band fades alpha linearly from 1 to 0 over .16. Worked
                            // example: band = .08 gives alpha .5. Where the edge is near .94, the
                            // fade runs past the texture border, since r never exceeds .984 there.
                            c = new Color(.55f, .4f, .35f, 1f - band / .16f);
                        }
                        else
                        {
                            c = Color.clear;
                        }
                    }
                    px[y * 128 + x] = c;
                }
            }
            return NewTexture(128, 64, px);
        }

        // round wound with a wobbly edge: near black in the middle going to
        // blood red, darker and fading out at the rim
        private static Texture2D WoundTexture()
        {
            Color[] px = new Color[96 * 96];
            // Seed 5 makes the seven phase offsets, and so the wound outline, the same on every
            // build.
            System.Random rng = new System.Random(5);
            float[] seeds = new float[7];
            for (int i = 0; i < seeds.Length; i++)
            {
                seeds[i] = (float)rng.NextDouble();
            }
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    float u = (x + .5f) / 96f * 2f - 1f;
                    float v = (y + .5f) / 96f * 2f - 1f;
                    float ang = Mathf.Atan2(v, u);
                    float dent = 0f;
                    for (int i = 0; i < seeds.Length; i++)
                    {
                        // The terms add wobbles with 2 to 8 lobes, each smaller than the one
                        // before. Their total is at most about .224, so the edge radius .82 + dent
                        // stays between roughly .6 and 1.04 and can touch the texture border.
                        dent += Mathf.Sin(ang * (i + 2) + seeds[i] * 6.28f) * .06f / (1f + i * .4f);
                    }
                    // Dividing by the wobbly radius makes r = 1 exactly on the edge, so the colour
                    // thresholds below follow the dents.
                    float r = Mathf.Sqrt(u * u + v * v) / (.82f + dent);
                    if (r > 1f)
                    {
                        px[y * 96 + x] = Color.clear;
                        continue;
                    }
                    // In normalized r, the colour is near black below .15 and full BloodRed from
                    // .75. Past .8 it darkens toward BloodDark by up to 60%, and alpha drops from
                    // 1 at .85 to 0 at 1.
                    Color c = Color.Lerp(new Color(.12f, 0f, .02f), BloodRed, Smooth(.15f, .75f, r));
                    c = Color.Lerp(c, BloodDark, Smooth(.8f, 1f, r) * .6f);
                    c.a = 1f - Smooth(.85f, 1f, r);
                    px[y * 96 + x] = c;
                }
            }
            return NewTexture(96, 96, px);
        }

        // a jagged near black crack with a red fringe, thinning from left to
        // right, with a few branches. Pivot is on the left end
        private static Texture2D CrackTexture(int seed)
        {
            const int w = 256;
            const int h = 64;
            Color[] px = new Color[w * h];
            System.Random rng = new System.Random(seed);
            const int n = 14;
            float[] offsets = new float[n + 1];
            for (int i = 0; i <= n; i++)
            {
                // The 15 control points sit evenly along u. Their vertical offset is up to ±.35 at
                // the left end, shrinking linearly to ±.175 at the right end, so the zigzag calms
                // down as the crack thins.
                offsets[i] = (float)(rng.NextDouble() * 2 - 1) * .35f * (1f - i / (float)n * .5f);
            }
            // a few branches coming off the trunk
            System.Collections.Generic.List<Vector4> branches =
                new System.Collections.Generic.List<Vector4>();
            for (int b = 0; b < 3; b++)
            {
                // Each branch is packed as x = start u, z = signed slope and w = length in u; y is
                // left at 0. Branches 0 and 2 start around .2–.3 and .7–.8 and go up, while branch
                // 1 starts around .45–.55 and goes down.
                branches.Add(new Vector4(.2f + .25f * b + (float)rng.NextDouble() * .1f, 0f,
                    (b % 2 == 0 ? 1f : -1f) * (.5f + (float)rng.NextDouble() * .4f),
                    .18f + (float)rng.NextDouble() * .12f));
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w;
                    float v = (y + .5f) / h * 2f - 1f;

                    // The trunk height is a straight-line blend between the two nearest control
                    // points. Worked example: u = .5 gives path = 7, so trunk = offsets[7].
                    float path = u * n;
                    // Clamped to n - 1 so that when u is close to 1, i0 + 1 still indexes offsets[n]
                    // and not past the end.
                    int i0 = Mathf.Min(n - 1, (int)path);
                    float trunk = Mathf.Lerp(offsets[i0], offsets[i0 + 1], path - i0);
                    // The trunk's half-thickness shrinks from .16 at the left to .02 at the right,
                    // in the same -1..1 vertical units as v.
                    float half = Mathf.Lerp(.16f, .02f, u);
                    float dist = Mathf.Abs(v - trunk) - half;

                    foreach (Vector4 br in branches)
                    {
                        // Branch root is the midpoint of the trunk segment it starts on. Both
                        // indices are clamped so a branch starting near u = 1 stays inside offsets.
                        float start = Mathf.Lerp(offsets[Mathf.Min(n - 1, (int)(br.x * n))],
                            offsets[Mathf.Min(n, (int)(br.x * n) + 1)], .5f);
                        float t = (u - br.x) / br.w;
                        if (t < 0f || t > 1f)
                        {
                            continue;
                        }
                        // The branch rises or falls linearly from its root. Worked example: w =
                        // .25 and z = .7 move it by .25*.7*4 = .7 in v over its length. Its
                        // half-thickness tapers from .08 to .01.
                        float at = start + t * br.w * br.z * 4f;
                        // Taking the minimum of the signed distances joins the branch to the
                        // trunk, so one dist drives the colour below.
                        dist = Mathf.Min(dist,
                            Mathf.Abs(v - at) - Mathf.Lerp(.08f, .01f, t));
                    }

                    Color col;
                    // Negative dist is the near-black crack body. The next .07 outside it is a red
                    // fringe whose alpha falls linearly to 0.
                    if (dist < 0f)
                    {
                        col = new Color(.04f, 0f, .01f, 1f);
                    }
                    else if (dist < .07f)
                    {
                        col = new Color(.55f, .02f, .06f, 1f - dist / .07f);
                    }
                    else
                    {
                        col = Color.clear;
                    }
                    px[y * w + x] = col;
                }
            }
            return NewTexture(w, h, px);
        }

        // a dark tunnel mouth with wobbly top and bottom edges and a glowing
        // orange band just inside the edge
        private static Texture2D TunnelTexture()
        {
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + .5f) / 64f;
                    // r is the distance from the middle row, from 0 to about 1, so the mouth is
                    // mirrored top to bottom.
                    float r = Mathf.Abs((y + .5f) / 64f * 2f - 1f);
                    // The two sines multiply to a value in [-1, 1], so the edge swings between .66
                    // and .90 across the width.
                    float edge = .78f + .12f * Mathf.Sin(u * 37f) * Mathf.Sin(u * 13f + 1.3f);
                    Color c;
                    // The inner 70% of the edge height is the dark throat, getting slightly redder
                    // toward the glow band.
                    if (r < edge * .7f)
                    {
                        c = Color.Lerp(new Color(.02f, .01f, .02f), new Color(.12f, .03f, .04f),
                            r / (edge * .7f));
                    }
                    else if (r < edge)
                    {
                        // The outer 30% runs from bright orange at its inner side to dull brown at
                        // the edge. Worked example: with edge = .8, r = .68 is halfway through the
                        // band.
                        c = Color.Lerp(new Color(.85f, .25f, .08f), new Color(.3f, .12f, .08f),
                            (r - edge * .7f) / (edge * .3f));
                    }
                    else
                    {
                        c = Color.clear;
                    }
                    px[y * 64 + x] = c;
                }
            }
            return NewTexture(64, 64, px);
        }

        // A tapered drill bit pointing right, with a dark lip around it and
        // diagonal bands that the phase shifts, so two phases alternated look
        // like it spins.
        private static Texture2D DrillTexture(float phase)
        {
            const int tw = 128;
            const int th = 96;
            Color[] px = new Color[tw * th];
            // The outline's half-height is .92 at u = 0 and shrinks linearly to 0 at u = 1, which
            // is the tip.
            const float tip = .92f;
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    float u = (x + .5f) / tw;
                    float v = (y + .5f) / th * 2f - 1f;

                    // distance inside the tapered outline
                    float e = tip * (1f - u) - Mathf.Abs(v);
                    // The leftmost 4% is cut flat. Pixels more than .03 outside the wedge are
                    // dropped; the band -.03 < e < 0 is kept for the alpha fade.
                    if (u < .04f || e < -.03f)
                    {
                        px[y * tw + x] = Color.clear;
                        continue;
                    }

                    Color c;
                    // This .06 band inside the slope, plus the 4% strip behind the flat back,
                    // forms the dark lip.
                    if (e < .06f || u < .08f)
                    {
                        // the dark lip along the outline
                        c = new Color(.08f, .02f, .03f, 1f);
                    }
                    else
                    {
                        // steel and red bands along a diagonal, shifted by
                        // the phase
                        float spiral = Mathf.Repeat(u * 5f + v * .9f + phase, 1f);
                        // Steel is lighter on the bottom half and darker toward the top. The red
                        // bands shade the same way.
                        Color steel = Color.Lerp(new Color(.78f, .74f, .76f),
                            new Color(.45f, .42f, .46f), Mathf.Clamp01(v * .5f + .5f));
                        Color hot = new Color(.75f, .05f, .15f);
                        c = spiral < .45f ? steel
                            : Color.Lerp(hot, new Color(.4f, 0f, .08f), Mathf.Clamp01(v * .5f + .5f));

                        // and a lighter stripe along the upper half
                        if (v > .25f * (1f - u) && v < .45f * (1f - u))
                        {
                            c = Color.Lerp(c, Color.white, .35f);
                        }
                    }
                    // soft fade right at the outline
                    c.a = Mathf.Clamp01((e + .03f) / .03f);
                    px[y * tw + x] = c;
                }
            }
            return NewTexture(tw, th, px);
        }

        // a cloud puff made of five overlapping circles: light fill with a
        // dark outline
        private static Texture2D PuffTexture()
        {
            const int tw = 128;
            const int th = 128;
            Color[] px = new Color[tw * th];
            // These are parallel arrays: circle i has centre (cx[i], cy[i]) and radius rr[i], in
            // -1..1 texture units.
            float[] cx = { 0f, -.42f, .42f, -.2f, .24f };
            float[] cy = { .12f, -.05f, -.02f, -.36f, -.34f };
            float[] rr = { .5f, .38f, .4f, .36f, .36f };
            // The texture spans 2 units over 128 px, so aa is exactly one pixel.
            float aa = 1f / 64f;
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    float u = (x + .5f) / tw * 2f - 1f;
                    float v = (y + .5f) / th * 2f - 1f;
                    // d starts far outside, then takes the maximum of radius minus distance over
                    // the circles. That gives the union of the circles as one signed distance,
                    // positive inside.
                    float d = -10f;
                    for (int i = 0; i < cx.Length; i++)
                    {
                        d = Mathf.Max(d,
                            rr[i] - Mathf.Sqrt((u - cx[i]) * (u - cx[i]) + (v - cy[i]) * (v - cy[i])));
                    }
                    if (d < -aa)
                    {
                        px[y * tw + x] = Color.clear;
                        continue;
                    }
                    float core = .07f;
                    Color c;
                    // Pixels deeper than .07 inside are fill. The band from -aa to .07 is the dark
                    // outline, so the outline is about 4.5 px wide.
                    if (d > core)
                    {
                        // white, shading toward blue-gray at the bottom and
                        // just inside the outline
                        float b = Smooth(.1f, -.6f, v) * .22f
                                  + Smooth(core + .12f, core, d) * .12f;
                        c = Color.Lerp(Color.white, new Color(.72f, .74f, .80f), b);
                    }
                    else
                    {
                        c = new Color(.16f, .16f, .20f);
                    }
                    // Only the outermost pixel of the outline gets partial alpha.
                    c.a = Smooth(-aa, aa, d);
                    px[y * tw + x] = c;
                }
            }
            return NewTexture(tw, th, px);
        }

        // a fat round bubble with a bright little spot on the top left
        private static Texture2D BubbleTexture()
        {
            const int s = 64;
            Color[] px = new Color[s * s];
            // The texture spans 2 units over 64 px, so aa is one pixel.
            float aa = 2f / s;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float u = (x + .5f) / s * 2f - 1f;
                    float v = (y + .5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    if (r > .92f + aa)
                    {
                        px[y * s + x] = Color.clear;
                        continue;
                    }
                    Color c;
                    // The dark rim is the ring from .8 to .92. Inside it the bubble is white and
                    // translucent, with alpha rising from .45 in the middle to .8 near the rim.
                    if (r > .8f)
                    {
                        c = new Color(.12f, .14f, .12f);
                    }
                    else
                    {
                        c = new Color(1f, 1f, 1f, .45f + .35f * Smooth(.3f, .8f, r));
                    }
                    // The highlight disc sits at (-.32, .34), top left since rows run bottom to
                    // top. It overrides both fill and rim with opaque white.
                    float hx = u + .32f;
                    float hy = v - .34f;
                    if (Mathf.Sqrt(hx * hx + hy * hy) < .18f)
                    {
                        c = Color.white;
                    }
                    // Multiplying by the edge fade (reversed edges) softens the outer rim over two
                    // pixels, highlight included.
                    c.a *= Smooth(.92f + aa, .92f - aa, r);
                    px[y * s + x] = c;
                }
            }
            return NewTexture(s, s, px);
        }

        /// <summary>
        /// This mutates the texture's filter, wrap and unload flags, so it should get freshly built
        /// textures only.
        /// </summary>
        private static Sprite ToSprite(Texture2D tex, Vector2 pivot)
        {
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // pixels per unit is the longer side, so every sprite is one unit
            // along its longer side
            Sprite spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot,
                Mathf.Max(tex.width, tex.height));
            spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return spr;
        }

        /// <summary>
        /// px must hold exactly w*h colours in row order, bottom row first.
        /// </summary>
        private static Texture2D NewTexture(int w, int h, Color[] px)
        {
            // false turns mipmaps off, so only the full-size level exists.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            // Apply uploads the pixels to the GPU. Without it the texture would draw with its
            // initial contents instead of px.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// This is the standard smoothstep. edge0 may be larger than edge1, which flips the ramp so
        /// it falls as x grows. The edges must differ, or the division is by zero.
        /// </summary>
        private static float Smooth(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        private static Texture2D BlobTexture(int size, float shine)
        {
            Color[] px = new Color[size * size];
            // Normalized units are size/2 px, so the 2*aa fade band is 1.5 px at any size.
            float aa = 1.5f / size;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + .5f) / size * 2f - 1f;
                    float v = (y + .5f) / size * 2f - 1f;
                    float ang = Mathf.Atan2(v, u);
                    // r is divided by a radius that wobbles ±.05 around .9 with three lobes, so r
                    // = 1 lands on the lumpy outline.
                    float r = Mathf.Sqrt(u * u + v * v)
                              / (.9f + .05f * Mathf.Sin(ang * 3f + .7f));
                    float a = 1f - Smooth(1f - aa * 2f, 1f, r);
                    if (a <= 0f)
                    {
                        px[y * size + x] = Color.clear;
                        continue;
                    }
                    // darker toward the rim and the lower right
                    float shade = Smooth(.55f, 1f, r) * .8f
                                  + Mathf.Clamp01(-v * .4f + u * .2f) * .35f;
                    Color c = Color.Lerp(BloodRed, BloodDark, Mathf.Clamp01(shade));
                    if (shine > 0f)
                    {
                        float hx = u + .32f;
                        float hy = v - .34f;
                        // The highlight is an ellipse around (-.32, .34), narrowed horizontally by
                        // the 1.4 factor, and blended in by up to the shine amount.
                        float s = Mathf.Sqrt(hx * hx * 1.4f + hy * hy) / .22f;
                        c = Color.Lerp(c, new Color(1f, .85f, .88f), shine * (1f - Smooth(.6f, 1f, s)));
                    }
                    c.a = a;
                    px[y * size + x] = c;
                }
            }
            return NewTexture(size, size, px);
        }

        private static Texture2D DropTexture()
        {
            const int tw = 48;
            const int th = 96;
            Color[] px = new Color[tw * th];
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    float u = (x + .5f) / tw * 2f - 1f;
                    // v runs from 0 at the bottom row to 1 at the top, unlike u, which is centred.
                    float v = (y + .5f) / th;
                    // round bulb at the bottom, comes to a point at the top
                    float half = v < .42f
                        ? Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((.42f - v) / .42f, 2f)))
                        : Mathf.Lerp(1f, .05f, (v - .42f) / .58f);
                    float d = Mathf.Abs(u) - half * .95f;
                    // Alpha is full up to .06 inside the outline and reaches 0 at .02 outside it.
                    float a = 1f - Smooth(-.06f, .02f, d);
                    if (v < .005f || a <= 0f)
                    {
                        px[y * tw + x] = Color.clear;
                        continue;
                    }
                    // darker toward the edge, with a little highlight on the
                    // left side of the bulb
                    float shade = Smooth(-.35f, 0f, d) * .7f;
                    Color c = Color.Lerp(BloodRed, BloodDark, shade);
                    // The highlight is a plain rectangle in u and v on the left side of the bulb,
                    // lightened 60% toward pink.
                    if (u < -.15f && u > -.55f && v > .18f && v < .38f)
                    {
                        c = Color.Lerp(c, new Color(1f, .82f, .86f), .6f);
                    }
                    c.a = a;
                    px[y * tw + x] = c;
                }
            }
            return NewTexture(tw, th, px);
        }

        private static Texture2D SplatTexture()
        {
            const int w = 128;
            const int h = 64;
            Color[] px = new Color[w * h];
            // Seed 7 fixes where the six satellite blobs land.
            System.Random rng = new System.Random(7);
            // a few small blobs around the big one so it's not a perfect circle
            Vector3[] extra = new Vector3[6];
            for (int i = 0; i < extra.Length; i++)
            {
                // Each satellite blob's centre x is in -.9..0.9 and y in -.1..0.4, and its radius,
                // in z, is .05 to .12.
                extra[i] = new Vector3((float)rng.NextDouble() * 1.8f - .9f,
                    (float)rng.NextDouble() * .5f - .1f, .05f + (float)rng.NextDouble() * .07f);
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w * 2f - 1f;
                    float v = (y + .5f) / h * 2f - 1f;
                    float ang = Mathf.Atan2(v, u);
                    // Scaling v by 2.2 squashes the main splat into a flat ellipse. The 5- and
                    // 9-lobe sines on the radius ragged its edge.
                    float r = Mathf.Sqrt(u * u + v * 2.2f * (v * 2.2f))
                              / (.7f + .12f * Mathf.Sin(ang * 5f) + .06f * Mathf.Sin(ang * 9f + 1f));
                    float a = 1f - Smooth(.96f, 1.02f, r);
                    foreach (Vector3 e in extra)
                    {
                        // Scaling the vertical term by 4 halves each satellite's height, so the
                        // small blobs are flattened like the main one.
                        float d = Mathf.Sqrt((u - e.x) * (u - e.x) + (v - e.y) * (v - e.y) * 4f) / e.z;
                        // Taking the maximum alpha merges the satellites with the main shape
                        // without making any pixel more opaque than its strongest shape.
                        a = Mathf.Max(a, 1f - Smooth(.9f, 1.05f, d));
                    }
                    if (a <= 0f)
                    {
                        px[y * w + x] = Color.clear;
                        continue;
                    }
                    // The colour darkens toward the main ellipse's rim and toward the bottom half,
                    // where v < 0. Satellites far out take the rim shade.
                    Color c = Color.Lerp(BloodRed, BloodDark, Smooth(.5f, 1f, r) * .7f
                                                             + Mathf.Clamp01(-v) * .3f);
                    c.a = a;
                    px[y * w + x] = c;
                }
            }
            return NewTexture(w, h, px);
        }

        private static Texture2D RingTexture(int size)
        {
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + .5f) / size * 2f - 1f;
                    float v = (y + .5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The tent peaks at r = .82 and reaches 0 at .70 and .94, and the smoothstep
                    // rounds its shape. Worked example: r = .88 gives tent .5 and alpha .5. Colour
                    // stays white; only alpha varies.
                    float tent = Mathf.Clamp01(1f - Mathf.Abs(r - .82f) / .12f);
                    px[y * size + x] = new Color(1f, 1f, 1f, tent * tent * (3f - 2f * tent));
                }
            }
            return NewTexture(size, size, px);
        }

        // a white streak, thick and solid at the right end, thinning and
        // fading out toward the left
        private static Texture2D StreakTexture()
        {
            const int w = 128;
            const int h = 16;
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float t = (x + .5f) / w;
                    float dy = Mathf.Abs((y + .5f) / h * 2f - 1f);
                    // The half-thickness grows from .15 at the left to 1 at the right, with a soft
                    // edge over .25. The left third also fades in. Worked example: at t = .05, dy
                    // = 0 gives alpha ≈ .77 * .15 ≈ .12.
                    float a = Mathf.Clamp01((Mathf.Lerp(.15f, 1f, t) - dy) / .25f) * Mathf.Clamp01(t * 3f);
                    px[y * w + x] = new Color(1f, 1f, 1f, a);
                }
            }
            return NewTexture(w, h, px);
        }

        // slime green fill: the brighter green on top, a slightly darker
        // green toward the bottom
        private static Color SlimeFill(float shade)
        {
            // shade 0 gives the bright green and shade 1 the darker one. SlimeShape only ever
            // passes 0 or 1.
            return Color.Lerp(new Color(0f, .88f, 0f), new Color(0f, .75f, 0f), shade);
        }

        // every slime part: green fill inside, a black outline band around
        // it, softened at the outer rim
        private static Texture2D SlimeShape(int w, int h, System.Func<float, float, float> inside,
            float outline)
        {
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w * 2f - 1f;
                    float v = (y + .5f) / h * 2f - 1f;
                    // inside returns a signed distance that is positive inside the shape. The
                    // outline argument is how far in the black band reaches.
                    float d = inside(u, v);
                    Color c;
                    // Past outline the pixel is fill. From -.02 up to outline it is the black
                    // band, fully opaque from .01 inward and fading out at -.02.
                    if (d > outline)
                    {
                        // The switch is a hard cut at v = -.45, so the darker green is a flat
                        // bottom strip rather than a gradient.
                        c = SlimeFill(v < -.45f ? 1f : 0f);
                    }
                    else if (d > -.02f)
                    {
                        float a = Smooth(-.02f, .01f, d);
                        c = new Color(0, 0, 0, a);
                    }
                    else
                    {
                        c = Color.clear;
                    }
                    px[y * w + x] = c;
                }
            }
            return NewTexture(w, h, px);
        }

        // the slime arm: one capsule-shaped sprite, 96x48 px at 48 px/unit
        private static Sprite ArmSprite()
        {
            // a capsule lying along the x axis
            Texture2D tex = SlimeShape(96, 48, (u, v) =>
            {
                // Doubling u maps the 96 px width onto -2..2, giving 24 px per unit on both axes
                // so the capsule is not stretched. Clamping x gives the nearest point on the
                // centre segment from x = -1 to 1.
                float x = u * 2f;
                float cx = Mathf.Clamp(x, -1f, 1f);
                float cv = v * 2f;
                // The vertical term works out to |v|, so this is .92 minus the distance to the
                // segment. The caps reach about 22 px beyond x = ±1.
                return .92f - Mathf.Sqrt((x - cx) * (x - cx) + (v - cv) * (v - cv));
            }, .18f);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // 24px borders on the left and right, so the rounded ends don't
            // get stretched when the sprite is sliced
            Sprite spr = Sprite.Create(tex, new Rect(0f, 0f, 96f, 48f), new Vector2(.5f, .5f),
                48f, 0u, SpriteMeshType.FullRect, new Vector4(24f, 0f, 24f, 0f));
            spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return spr;
        }

        // a round slime hand with two small lumps on top
        private static Texture2D HandTexture()
        {
            return SlimeShape(96, 96, (u, v) =>
            {
                // The body is a slightly squashed ellipse centred a little below the middle. The
                // lumps are circles of radius .24 at (-.25, .45) and (.18, .5).
                float body = .62f - Mathf.Sqrt(u * u * 1.1f + (v + .08f) * (v + .08f) * 1.3f);
                float leftLump = .24f - Mathf.Sqrt((u + .25f) * (u + .25f) + (v - .45f) * (v - .45f));
                float rightLump = .24f - Mathf.Sqrt((u - .18f) * (u - .18f) + (v - .5f) * (v - .5f));
                // Taking the maximum of the signed distances joins the lumps to the body into one
                // outlined shape.
                return Mathf.Max(body, Mathf.Max(leftLump, rightLump));
            }, .09f);
        }

        // flat wobbly slime pool
        private static Texture2D PuddleTexture()
        {
            return SlimeShape(160, 48, (u, v) =>
            {
                float ang = Mathf.Atan2(v, u);
                // The pool is an ellipse centred at v = -.35 and half as tall as it is wide. Its
                // radius wobbles with 6 and 11 lobes.
                float rr = Mathf.Sqrt(u * u + (v + .35f) * (v + .35f) * 4f)
                           / (.9f + .06f * Mathf.Sin(ang * 6f) + .04f * Mathf.Sin(ang * 11f + 1f));
                // Halving (1 - rr) makes the .04 outline cover rr from .92 to 1, with fill for rr
                // < .92.
                return (1f - rr) * .5f;
            }, .04f);
        }

        // a flame tongue, pointed at the bottom and widening upward, hot pale
        // core in the middle, red and then purple toward the edges
        private static Texture2D FlameTexture()
        {
            const int tw = 64;
            const int th = 160;
            Color[] px = new Color[tw * th];
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    float u = (x + .5f) / tw * 2f - 1f;
                    float v = (y + .5f) / th;
                    // v runs from 0 at the bottom to 1 at the top. Worked example: v = .5 gives
                    // half ≈ .66 * .95 ≈ .63, and the full width is .95 at the top.
                    float half = Mathf.Pow(v, .6f) * .95f;
                    // side is 1 on the centre line and 0 on the outline. The .001 floor keeps the
                    // division finite.
                    float side = 1f - Mathf.Abs(u) / Mathf.Max(.001f, half);
                    if (side <= 0f)
                    {
                        px[y * tw + x] = Color.clear;
                        continue;
                    }
                    // Heat drops toward the sides and toward the bottom. On the centre line it
                    // crosses .7 at v = .5, so the pale core fills the upper half of the middle.
                    float heat = side * Mathf.Lerp(.4f, 1f, v);
                    Color c;
                    // Above .7 the colour goes from pink to near white. From .35 to .7 it goes
                    // from BloodRed to pink, and below .35 from purple to BloodRed.
                    if (heat > .7f)
                    {
                        c = Color.Lerp(new Color(1f, .55f, .6f), new Color(1f, .95f, .85f),
                            (heat - .7f) / .3f);
                    }
                    else if (heat > .35f)
                    {
                        c = Color.Lerp(BloodRed, new Color(1f, .55f, .6f), (heat - .35f) / .35f);
                    }
                    else
                    {
                        c = Color.Lerp(BloodPurple, BloodRed, heat / .35f);
                    }
                    // Alpha fades over the outer quarter of each side and the bottom 20% of the
                    // height, so both the point and the edges are soft.
                    c.a = Smooth(0f, .25f, side) * Smooth(0f, .2f, v);
                    px[y * tw + x] = c;
                }
            }
            return NewTexture(tw, th, px);
        }

        // knife with the handle on the left, a crossguard, and the blade
        // tapering to a point on the right, with a dark outline around it all
        private static Texture2D KnifeTexture()
        {
            const int tw = 256;
            const int th = 64;
            Color[] px = new Color[tw * th];
            // the knife's own mask first, so the outline knows where it is
            float[] mask = new float[tw * th];
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    float u = (x + .5f) / tw;
                    float v = (y + .5f) / th * 2f - 1f;

                    Color c = Color.clear;
                    float inside;
                    if (u < .36f)
                    {
                        // wooden handle with a small sine wiggle and darker seams
                        float half = .36f + .04f * Mathf.Sin(u * 30f);
                        float dist = Mathf.Abs(v) - half;
                        // rim grows positive left of u = .035, so taking the maximum with dist
                        // cuts the handle's left end flat there.
                        float rim = (.035f - u) * 6f;
                        inside = -Mathf.Max(dist, rim);
                        Color wood = new Color(.36f, .19f, .10f);
                        Color edge = new Color(.20f, .10f, .05f);
                        c = Color.Lerp(wood, edge, Smooth(-.2f, .35f, v) * .7f);
                        // The seams repeat 22 times across u, each 12% of a period wide, darkened
                        // 60% toward the edge brown.
                        if (Mathf.Repeat(u * 22f, 1f) < .12f)
                        {
                            c = Color.Lerp(c, edge, .6f);
                        }
                    }
                    else if (u < .42f)
                    {
                        // the crossguard
                        inside = .62f - Mathf.Abs(v);
                        c = new Color(.16f, .16f, .20f);
                        if (v > .2f)
                        {
                            c = new Color(.36f, .36f, .42f);
                        }
                    }
                    else
                    {
                        // the blade, tapering toward the tip
                        float t = (u - .42f) / .58f;
                        float hw = .36f - .05f * t;
                        float lower = -.42f + .78f * Mathf.Pow(t, 2.2f);
                        inside = Mathf.Min(hw - v, v - lower);
                        // s is 0 at the lower edge and 1 at the top. The lower edge stays near
                        // white, and the colour shades toward the top.
                        float s = (v - lower) / Mathf.Max(.001f, hw - lower);
                        Color steel = new Color(.72f, .75f, .8f);
                        Color shade = new Color(.48f, .50f, .56f);
                        c = Color.Lerp(new Color(.97f, .98f, 1f), steel, Smooth(0f, .3f, s));
                        c = Color.Lerp(c, shade, Smooth(.7f, 1f, s) * .7f);
                        // a darker line along the blade
                        if (s > .52f && s < .6f && t < .75f)
                        {
                            c = shade;
                        }
                    }

                    px[y * tw + x] = c;
                    mask[y * tw + x] = inside;
                }
            }
            // dark outline: every pixel outside the knife gets darker the
            // closer it is to the knife, fading out about 4 pixels away
            Color[] outP = new Color[tw * th];
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    int i = y * tw + x;
                    // Only pixels more than .04 inside keep their colour. The knife's outermost
                    // sliver (0 < mask ≤ .04) goes through the outline pass too and turns dark.
                    if (mask[i] > .04f)
                    {
                        outP[i] = px[i];
                        continue;
                    }
                    // This scans a 9x9 window for the nearest pixel that passes the .04 test. If
                    // none is found, near stays 99 and the pixel ends up fully transparent.
                    float near = 99f;
                    for (int dy = -4; dy <= 4; dy++)
                    {
                        int yy = y + dy;
                        if (yy < 0 || yy >= th)
                        {
                            continue;
                        }
                        for (int dx = -4; dx <= 4; dx++)
                        {
                            int xx = x + dx;
                            if (xx < 0 || xx >= tw || mask[yy * tw + xx] <= .04f)
                            {
                                continue;
                            }
                            near = Mathf.Min(near, Mathf.Sqrt(dx * dx + dy * dy));
                        }
                    }
                    // Alpha is 1 up to 3 px from the knife and falls to 0 at 4.2 px. Worked
                    // example: the diagonal neighbour (3, 3) is about 4.24 px away and gets no
                    // outline.
                    float a = 1f - Smooth(3f, 4.2f, near);
                    outP[i] = new Color(.05f, .03f, .05f, a);
                }
            }
            return NewTexture(tw, th, outP);
        }
    }
}

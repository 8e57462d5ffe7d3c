using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab;

// Repaints the Self Stab spikes as blades and thorns. Each painted sprite keeps the
// original sprite's pivot and world size, upsampled so the painted detail stays crisp.
internal static class SeppukuSpikeArt
{
    static readonly Dictionary<Sprite, Sprite> blades = new Dictionary<Sprite, Sprite>();
    static readonly Dictionary<Sprite, Sprite> thorns = new Dictionary<Sprite, Sprite>();
    static Sprite gash;

    public static Sprite Blade(Sprite original) { return Make(original, blades, BladeTexture); }

    public static Sprite Thorn(Sprite original) { return Make(original, thorns, ThornTexture); }

    public static Sprite Gash
    {
        get
        {
            if (gash != null) return gash;
            var tex = GashTexture(192, 112);
            // PPU equals the texture width, so the gash is one world unit wide and 112/192 of a
            // unit tall.
            gash = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
            gash.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return gash;
        }
    }

    // Base half-width of the blade at height fraction v in [0,1], without its serration;
    // mirrors the blade's geometry.
    public static float BladeHalfWidth(float v) { return 0.6f * Mathf.Pow(Mathf.Clamp01(v), 0.72f); }

    static Sprite Make(Sprite original, Dictionary<Sprite, Sprite> cache, Func<int, int, Texture2D> paint)
    {
        // A null source gives a null result and is never cached.
        if (original == null) return null;
        // A cached sprite that Unity has destroyed compares equal to null, so it is painted again
        // and the entry is overwritten.
        if (cache.TryGetValue(original, out var cached) && cached != null) return cached;

        var rect = original.rect;
        // Upsample so the longer side reaches about 384 px, never shrinking (k is at least 1). A
        // 48x96 rect gives k = 4 and a 192x384 texture; a 500-wide rect keeps k = 1. The inner Max
        // guards a zero-sized rect.
        float k = Mathf.Max(1f, 384f / Mathf.Max(1f, Mathf.Max(rect.width, rect.height)));
        // Each side is at least 16 px, so a tiny or degenerate rect still paints a usable texture.
        int w = Mathf.Max(16, Mathf.RoundToInt(rect.width * k));
        int h = Mathf.Max(16, Mathf.RoundToInt(rect.height * k));

        var tex = paint(w, h);
        // Keep the original pivot as a fraction and the same world size; PPU scales with
        // the upsample so the body lands exactly where the spike was.
        var pivot = new Vector2(original.pivot.x / rect.width, original.pivot.y / rect.height);
        // PPU grows by the same factor as the width, so w / PPU equals rect.width / original PPU
        // and the world size is unchanged. With 100 PPU and a 48-px rect upsampled to 192, PPU
        // becomes 400.
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, original.pixelsPerUnit * w / rect.width);
        // Painted sprites live for the whole session in static caches, so they must survive
        // Resources.UnloadUnusedAssets.
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        cache[original] = sprite;
        return sprite;
    }

    // -- rasterisation -------------------------------------------------------

    static Texture2D NewTexture(int w, int h, Color[] px)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels(px);
        tex.Apply();
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    static float Smooth(float a, float b, float x)
    {
        // This divides by zero when a equals b; reversed bounds (a > b) give a falling edge, which
        // the rim and glint bands rely on.
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    static Color Over(Color under, Color over, float a)
    {
        a = Mathf.Clamp01(a);
        // Only the colour channels blend; the under colour's alpha is kept, because each painter
        // sets alpha from edge coverage afterwards.
        return new Color(Mathf.Lerp(under.r, over.r, a), Mathf.Lerp(under.g, over.g, a), Mathf.Lerp(under.b, over.b, a), under.a);
    }

    // A dark-red steel blade that widens along its height, with a sawtooth serration, a
    // pale streak on the dark face, a bright edge on the light face, an ember ridge down
    // the middle, a few dark pits and a dark rim.
    static Texture2D BladeTexture(int w, int h)
    {
        var px = new Color[w * h];
        // One texel in u-space, where u spans [-1,1] across the width; edge antialiasing is about
        // two texels wide.
        float texel = 2f / w;
        // The rim width grows with textures wider than 96 px so the rim keeps a similar look at
        // higher resolution.
        float aa = 3.2f * texel * Mathf.Max(1f, w / 96f);

        var steelLo = new Color(0.07f, 0.0f, 0.02f, 1f);
        var steelHi = new Color(0.30f, 0.01f, 0.06f, 1f);
        var steelHi2 = new Color(0.66f, 0.04f, 0.10f, 1f);
        var glint = new Color(1.0f, 0.86f, 0.88f, 1f);
        var ember = new Color(1.0f, 0.32f, 0.22f, 1f);

        for (int j = 0; j < h; j++)
        {
            float v = (j + 0.5f) / h;
            // Must match BladeHalfWidth, which other code uses to follow the blade's outline.
            float half = 0.6f * Mathf.Pow(v, 0.72f);
            // Sawtooth serration through the middle of the blade.
            float point = v * 12f - Mathf.Floor(v * 12f);
            // The serration fades in near the base and out near the tip, so both ends stay smooth.
            // It falls from 0.075 to 0 across each of the 12 segments.
            float serration = 0.075f * (1f - point) * Smooth(0.08f, 0.25f, v) * (1f - Smooth(0.86f, 0.98f, v));

            for (int i = 0; i < w; i++)
            {
                float u = (i + 0.5f) / w * 2f - 1f;
                float sign = u >= 0f ? 1f : -1f; // + = light face, - = dark face
                float limit = half + serration;
                float distToEdge = limit - Mathf.Abs(u);

                // Pixels more than one texel outside the edge are fully transparent and skip
                // shading.
                if (distToEdge < -texel) { px[j * w + i] = Color.clear; continue; }

                // Alpha ramps from 0 at one texel outside the edge to 1 at one texel inside.
                float alpha = Mathf.Clamp01((distToEdge + texel) / (2f * texel));
                // The Max stops a division by zero where the limit is zero.
                float acrossT = Mathf.Abs(u) / Mathf.Max(1e-4f, limit);
                var c = Color.Lerp(steelHi, steelHi2, Smooth(0.15f, 0.95f, acrossT));

                // Wavy pale streak on the dark face.
                float d = -limit * 0.55f + 0.035f * Mathf.Sin(v * 34f) + 0.02f * Mathf.Sin(v * 71f + 1f);
                if (sign < 0f)
                    c = Over(c, new Color(0.9f, 0.25f, 0.3f, 1f), Mathf.Exp(-Mathf.Pow((u - d) / (1.6f * texel + 0.012f), 2f)) * 0.7f);

                // Bright edge band on the light face plus a ridge highlight.
                if (sign > 0f)
                    c = Over(c, glint, Smooth(aa * 2.6f, aa * 1.1f, distToEdge) * Smooth(0.03f, 0.18f, v));
                float ridgeW = 0.018f + 0.05f * v;
                c = Over(c, ember, Mathf.Exp(-Mathf.Pow(u / ridgeW, 2f)) * Smooth(0.05f, 0.35f, v) * 0.95f);

                // Dark pits.
                for (int p = 0; p < 3; p++)
                {
                    float pu = (p - 1) * 0.28f * half + 0.05f * Mathf.Sin(v * 9f + p);
                    float pv = 0.55f + 0.15f * p;
                    // Pit p only appears above height 1 - pv, so the three pits start at 0.45,
                    // 0.30 and 0.15 of the height.
                    if (v > 1f - pv) c = Over(c, new Color(0.18f, 0f, 0.03f, 1f), Mathf.Exp(-Mathf.Pow((u - pu) / (0.022f + 0.01f * p), 2f)) * 0.8f);
                }

                // Dark rim along the edge.
                c = Over(c, steelLo, Smooth(aa, aa * 0.4f, distToEdge));
                // Alpha is set last, because Over keeps the under colour's alpha and Lerp would
                // otherwise blend it.
                c.a = alpha;
                px[j * w + i] = c;
            }
        }
        return NewTexture(w, h, px);
    }

    // A leaning thorn with teeth on one side, a bone edge on the other, an ember spine,
    // a raw red base and a dark rim.
    static Texture2D ThornTexture(int w, int h)
    {
        var px = new Color[w * h];
        float texel = 2f / w;
        float aa = 3.4f * texel * Mathf.Max(1f, w / 96f);

        var shadow = new Color(0.07f, 0.0f, 0.02f, 1f);
        var flank = new Color(0.30f, 0.01f, 0.06f, 1f);
        var flank2 = new Color(0.72f, 0.05f, 0.11f, 1f);
        var bone = new Color(1.0f, 0.86f, 0.88f, 1f);
        var ember = new Color(1.0f, 0.32f, 0.22f, 1f);
        var raw = new Color(1.0f, 0.16f, 0.20f, 1f);

        for (int j = 0; j < h; j++)
        {
            float v = (j + 0.5f) / h;
            // Thorn leaning sideways, widening along its height.
            float shift = 0.42f * (1f - v) * (1f - v) - 0.1f;
            // The +0.01 keeps the half-width above zero at the base row.
            float half = 0.5f * Mathf.Pow(v, 0.85f) + 0.01f;
            float tooth = v * 7f - Mathf.Floor(v * 7f);
            float notch = 0.06f * (1f - tooth) * Smooth(0.12f, 0.3f, v) * (1f - Smooth(0.7f, 0.85f, v));

            for (int i = 0; i < w; i++)
            {
                float u = (i + 0.5f) / w * 2f - 1f - shift;
                // Teeth only on the left side.
                float limit = half + (u < 0f ? notch : 0f);
                float distToEdge = limit - Mathf.Abs(u);

                if (distToEdge < -texel) { px[j * w + i] = Color.clear; continue; }

                float alpha = Mathf.Clamp01((distToEdge + texel) / (2f * texel));
                float side = u / Mathf.Max(1e-4f, limit);
                var c = Color.Lerp(flank, flank2, Smooth(-0.6f, 0.9f, side));

                // Bone edge on the smooth side.
                if (u > 0f) c = Over(c, bone, Smooth(aa * 2.4f, aa * 1.1f, distToEdge) * Smooth(0.04f, 0.2f, v));
                // Ember spine and raw red near the base.
                float ridgeW = 0.02f + 0.06f * v;
                // The spine sits slightly left of centre, toward the toothed side.
                c = Over(c, ember, Mathf.Exp(-Mathf.Pow((u + 0.1f * half) / ridgeW, 2f)) * Smooth(0.08f, 0.4f, v) * 0.9f);
                c = Over(c, raw, (1f - Smooth(0.05f, 0.3f, v)) * 0.55f);

                // Dark rim along the edge.
                c = Over(c, shadow, Smooth(aa, aa * 0.4f, distToEdge));
                c.a = alpha;
                px[j * w + i] = c;
            }
        }
        return NewTexture(w, h, px);
    }

    // A wound closed at its ends: raw-to-burgundy flesh with ragged lips, a dark inner
    // slit with a red flash, and thin dark cracks running out from both ends.
    static Texture2D GashTexture(int w, int h)
    {
        var px = new Color[w * h];
        float texel = 2f / w;
        float aspect = (float)h / w;

        var ink = new Color(0.05f, 0f, 0.01f, 1f);
        var rim = new Color(0.12f, 0f, 0.02f, 1f);
        var flesh = new Color(0.62f, 0.03f, 0.09f, 1f);
        var raw = new Color(1.0f, 0.38f, 0.42f, 1f);

        for (int j = 0; j < h; j++)
        {
            for (int i = 0; i < w; i++)
            {
                float x = (i + 0.5f) / w * 2f - 1f;
                // Scaling by the aspect keeps y in the same units as x, so the shapes are not
                // stretched by the 192x112 texture.
                float y = ((j + 0.5f) / h * 2f - 1f) * aspect;
                float body = Mathf.Clamp01(1f - Mathf.Abs(x) / 0.82f);
                // Ragged lips: a jagged inner edge and a rougher outer one.
                float sag = 0.035f * Mathf.Sin(x * 41f + 1.3f) + 0.025f * Mathf.Sin(x * 77f);
                // The sag only applies where body > 0, so the lips close to zero at the ends (|x|
                // >= 0.82).
                float upper = 0.16f * Mathf.Pow(body, 0.6f) + (body > 0f ? sag * body : 0f);
                float lower = upper + 0.085f * Mathf.Pow(body, 0.35f) + 0.03f * Mathf.Abs(Mathf.Sin(x * 23f + y * 9f));
                float band = Mathf.Abs(y);

                Color c = Color.clear;
                float toOuter = lower - band;
                if (toOuter > -texel && body > 0f)
                {
                    var fleshHere = Color.Lerp(raw, flesh, Smooth(upper, lower, band));
                    fleshHere = Over(fleshHere, ink, Smooth(2.4f * texel, 0.6f * texel, toOuter));
                    fleshHere.a = Mathf.Clamp01((toOuter + texel) / (2f * texel));
                    c = fleshHere;
                }
                float toInner = upper - band; // inside the band — underside shadow
                if (toInner > -texel && body > 0f)
                {
                    var down = Color.Lerp(ink, rim, Smooth(0f, upper, band) * 0.7f);
                    down = Over(down, new Color(1f, 0.25f, 0.3f, 1f), Mathf.Exp(-((x + 0.25f) * (x + 0.25f) / 0.02f + (y - upper * 0.4f) * (y - upper * 0.4f) / 0.0008f)) * 0.6f);
                    float da = Mathf.Clamp01((toInner + texel) / (2f * texel));
                    // Over existing flesh the slit blends in by its own coverage; on empty pixels
                    // it becomes the alpha.
                    c = c.a > 0f ? Color.Lerp(c, new Color(down.r, down.g, down.b, 1f), da) : new Color(down.r, down.g, down.b, da);
                }
                // Cracks are drawn only where the wound is mostly transparent, and each keeps the
                // stronger of its own alpha and the existing one.
                if (c.a < 0.5f)
                {
                    // Thin dark cracks running out from both ends.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float t = x * side - 0.78f;
                        // Cracks run from |x| = 0.78 to 0.98 and fade to zero at their outer end.
                        if (t < 0f || t > 0.2f) continue;
                        float crackDist = Mathf.Abs(y - side * (0.08f * Mathf.Sin(t * 30f) + t * 0.25f));
                        float a = Smooth(1.6f * texel, 0.4f * texel, crackDist) * (1f - t / 0.2f) * 0.9f;
                        if (a > c.a) c = new Color(ink.r, ink.g, ink.b, a);
                    }
                }
                px[j * w + i] = c;
            }
        }
        return NewTexture(w, h, px);
    }
}

namespace MiraVia.Abilities.FreezeRay {
    using UnityEngine;

    // Shared sprites for the effects, drawn in code like BloodArt's: white or light grey so
    // every caller can tint them. Built on first use and cached; every sprite is one unit
    // along its longer side, with the "front" on the right.
    internal static class IceArt {
        private static Sprite glow;
        private static Sprite drop;
        private static Sprite sparkle;
        private static Sprite beamGlow;
        private static Sprite[] chunks;
        private static Material defaultSpriteMaterial;

        // soft white round glow, brightest in the middle
        public static Sprite Glow =>
            glow != null ? glow : (glow = ToSprite(GlowTexture(64), new Vector2(.5f, .5f)));

        // water drop, bulb in front (right) and a short tail behind, so Debris.Stretch
        // pulls it out along its flight
        public static Sprite Drop =>
            drop != null ? drop : (drop = ToSprite(DropTexture(), new Vector2(.5f, .5f)));

        // small four-point star
        public static Sprite Sparkle =>
            sparkle != null ? sparkle : (sparkle = ToSprite(SparkleTexture(32), new Vector2(.5f, .5f)));

        // 16 x 128 px, so with the longer side as one unit it is 0.125 units wide along x,
        // the width DoubleMagnet divides by when stretching it between two points
        public static Sprite BeamGlow =>
            beamGlow != null ? beamGlow : (beamGlow = ToSprite(BeamTexture(16, 128), new Vector2(.5f, .5f)));

        public static Material DefaultSpriteMaterial {
            get {
                if (defaultSpriteMaterial != null) return defaultSpriteMaterial;
                defaultSpriteMaterial = new Material(Shader.Find("Sprites/Default"));
                // Cached across scenes like the textures, so an unused-asset unload must not take it.
                defaultSpriteMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return defaultSpriteMaterial;
            }
        }

        // one of a few light grey fragments (shards, rubble, scrap once tinted)
        public static Sprite RandomChunk() {
            if (chunks == null) {
                chunks = new Sprite[3];
                for (int i = 0; i < chunks.Length; i++) chunks[i] = ToSprite(ChunkTexture(32, i + 1), new Vector2(.5f, .5f));
            }
            // Range up to 2.99 truncates to 0, 1 or 2.
            return chunks[(int)VisualRandom.Range(0f, chunks.Length - .01f)];
        }

        private static Texture2D GlowTexture(int size) {
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float u = (x + .5f) / size * 2f - 1f;
                    float v = (y + .5f) / size * 2f - 1f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                    // Quadratic falloff that reaches zero exactly at the edge, so no square shows.
                    float a = (1f - r) * (1f - r);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            return NewTexture(size, size, px);
        }

        private static Texture2D DropTexture() {
            const int tw = 64;
            const int th = 48;
            Color[] px = new Color[tw * th];
            for (int y = 0; y < th; y++) {
                for (int x = 0; x < tw; x++) {
                    // u runs 0 (tail) to 1 (front), v is -1..1 across
                    float u = (x + .5f) / tw;
                    float v = (y + .5f) / th * 2f - 1f;
                    // round bulb over the front 55%, narrowing to a point at the back
                    float half = u > .45f
                        ? Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((u - .45f) / .55f, 2f)))
                        : Mathf.Pow(u / .45f, .8f);
                    float d = Mathf.Abs(v) - half * .9f;
                    float a = 1f - Smooth(-.08f, .02f, d);
                    if (a <= 0f) {
                        px[y * tw + x] = Color.clear;
                        continue;
                    }
                    // slightly darker rim and a highlight near the top of the bulb
                    float shade = Smooth(-.4f, 0f, d) * .25f;
                    Color c = new Color(1f - shade, 1f - shade, 1f - shade * .5f);
                    float hx = (u - .7f) / .12f, hy = (v - .4f) / .2f;
                    if (hx * hx + hy * hy < 1f) c = Color.white;
                    c.a = a * .9f;
                    px[y * tw + x] = c;
                }
            }
            return NewTexture(tw, th, px);
        }

        private static Texture2D SparkleTexture(int size) {
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float u = (x + .5f) / size * 2f - 1f;
                    float v = (y + .5f) / size * 2f - 1f;
                    // An astroid (sqrt|u| + sqrt|v| = 1) gives four thin curved points on the axes.
                    float s = Mathf.Sqrt(Mathf.Abs(u)) + Mathf.Sqrt(Mathf.Abs(v));
                    float star = 1f - Smooth(.75f, 1f, s);
                    float r = Mathf.Sqrt(u * u + v * v);
                    float core = Mathf.Pow(Mathf.Clamp01(1f - r / .5f), 2f) * .6f;
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(star, core)));
                }
            }
            return NewTexture(size, size, px);
        }

        private static Texture2D BeamTexture(int w, int h) {
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++) {
                // Only the profile across the beam varies; along x it is flat so stretching keeps
                // it even from end to end.
                float v = Mathf.Abs((y + .5f) / h * 2f - 1f);
                float a = Mathf.Clamp01(Mathf.Exp(-v * v * 6f) * (1f - v) * 1.1f);
                for (int x = 0; x < w; x++) px[y * w + x] = new Color(1f, 1f, 1f, a);
            }
            return NewTexture(w, h, px);
        }

        // An angular fragment: a star-shaped polygon of 5 to 7 corners with fixed-seed radii,
        // lit from the top left with a darker edge.
        private static Texture2D ChunkTexture(int size, int seed) {
            System.Random rng = new System.Random(seed);
            int n = 5 + rng.Next(3);
            float[] ang = new float[n];
            float[] rad = new float[n];
            for (int i = 0; i < n; i++) {
                ang[i] = (i + (float)rng.NextDouble() * .6f) / n * Mathf.PI * 2f;
                rad[i] = .55f + (float)rng.NextDouble() * .4f;
            }
            Color[] px = new Color[size * size];
            float aa = 2f / size;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float u = (x + .5f) / size * 2f - 1f;
                    float v = (y + .5f) / size * 2f - 1f;
                    float a0 = Mathf.Atan2(v, u);
                    if (a0 < ang[0]) a0 += Mathf.PI * 2f;
                    // Corner radius interpolated along the straight edge between the two corners
                    // around this angle.
                    int k = n - 1;
                    for (int i = 0; i < n - 1; i++) if (a0 < ang[i + 1]) { k = i; break; }
                    float aNext = k + 1 < n ? ang[k + 1] : ang[0] + Mathf.PI * 2f;
                    float rNext = k + 1 < n ? rad[k + 1] : rad[0];
                    Vector2 p0 = new Vector2(Mathf.Cos(ang[k]), Mathf.Sin(ang[k])) * rad[k];
                    Vector2 p1 = new Vector2(Mathf.Cos(aNext), Mathf.Sin(aNext)) * rNext;
                    Vector2 e = p1 - p0;
                    // signed distance to the edge line, positive outside (corners run anticlockwise)
                    float d = (e.x * (v - p0.y) - e.y * (u - p0.x)) / e.magnitude * -1f;
                    float a = 1f - Smooth(-aa, aa, d);
                    if (a <= 0f) {
                        px[y * size + x] = Color.clear;
                        continue;
                    }
                    float light = .8f + .2f * Mathf.Clamp(-u * .6f + v * .8f, -1f, 1f);
                    float edge = Smooth(-.18f, 0f, d) * .3f;
                    float g = Mathf.Clamp01(light - edge);
                    px[y * size + x] = new Color(g, g, g, a);
                }
            }
            return NewTexture(size, size, px);
        }

        private static Sprite ToSprite(Texture2D tex, Vector2 pivot) {
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Generated textures have no scene references; without this an unused-asset unload
            // could destroy the cached texture.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sprite spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot,
                Mathf.Max(tex.width, tex.height));
            spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return spr;
        }

        private static Texture2D NewTexture(int w, int h, Color[] px) {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private static float Smooth(float edge0, float edge1, float x) {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }
    }
}

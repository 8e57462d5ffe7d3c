using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // Goz sprite'larindan "sadece goz" maskesi: beyaz sklera pikselleri kalir,
    // geri kalan her sey seffaf olur. Sonuclar doku ve sprite basina onbellege alinir.
    internal static class EyeMasks
    {
        private static readonly Dictionary<Texture2D, Texture2D> masksByTexture = new Dictionary<Texture2D, Texture2D>();
        private static readonly Dictionary<Sprite, Sprite> masksBySprite = new Dictionary<Sprite, Sprite>();

        // Kaynak sprite'in maske sprite'ini dondurur; yapilamazsa null doner
        // (null sonuc da onbellege alinir).
        public static Sprite Get(Sprite source)
        {
            if (source == null) return null;
            // A null result is also cached, so a sprite that failed once returns null without
            // being rebuilt.
            if (masksBySprite.TryGetValue(source, out Sprite cached)) return cached;

            Sprite made = null;
            try
            {
                Texture2D tex = source.texture;
                // Sprites that share one texture, such as those in an atlas, reuse a single mask
                // texture and its pixel pass.
                if (!masksByTexture.TryGetValue(tex, out Texture2D mask))
                {
                    mask = Build(tex);
                    masksByTexture[tex] = mask;
                }
                Rect r = source.rect;
                // The pivot is in pixels, but Sprite.Create wants it normalized to the rect; for
                // example, pivot (32,16) on a 64x32 rect gives (0.5,0.5).
                made = Sprite.Create(mask, r, new Vector2(source.pivot.x / r.width, source.pivot.y / r.height), source.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
                made.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            catch (System.Exception ex) { Plugin.Log.LogDebug("Goz maskesi yapilamadi: " + ex.Message); }

            // This runs after the catch, so a failure stores null and later calls do not retry.
            masksBySprite[source] = made;
            return made;
        }

        // Piksele bakarak siniflandir: aydinlik (beyaz) ve renksiz (dusuk doygunluk)
        // pikseller goz sklera'si sayilir, kalani seffaflasir. Doygunluk max - min ile
        // olculur; sonuc orijinal alfa ile carpilir.
        private static Texture2D Build(Texture2D tex)
        {
            RenderTexture prev = RenderTexture.active;
            // Blitting into a render target and reading it back gives a CPU-readable copy even
            // when the source texture is not readable.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            readable.Apply();
            // The previously active render target is restored before the temporary is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Color32[] pixels = readable.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                int min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                int max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                // A minimum channel of 120 or less gives 0 and 190 or more gives 1; a minimum of
                // 155 gives 0.5.
                float brightWhite = Mathf.Clamp01((min - 120) / 70f);      // beyaz: min deger yuksek
                // A channel spread of 25 or less gives 1 and 65 or more gives 0; a spread of 45
                // gives 0.5.
                float colorless = Mathf.Clamp01(1f - (max - min - 25) / 40f); // renkli (doygun) ise dusuk
                float scleraness = brightWhite * colorless;
                // RGB is forced to white, so only alpha carries the mask; multiplying by the
                // source alpha keeps transparent areas clear.
                pixels[i] = new Color32(255, 255, 255, (byte)(scleraness * c.a));
            }
            readable.SetPixels32(pixels);
            readable.Apply();
            readable.filterMode = FilterMode.Bilinear;
            readable.wrapMode = TextureWrapMode.Clamp;
            readable.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return readable;
        }
    }
}

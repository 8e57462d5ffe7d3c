using System;
using System.IO;
using UnityEngine;

namespace MiraVia.Core
{
    // Loads an ability icon PNG from the plug-in's icons folder. An empty name, a missing file
    // or one that does not decode gives a generated placeholder in the ability's colour.
    internal static class IconLoader
    {
        public static Sprite LoadOrPlaceholder(string file, Color placeholder, Sprite template)
        {
            if (!string.IsNullOrEmpty(file))
            {
                try
                {
                    string path = Path.Combine(Plugin.PluginDir, "icons", file);
                    if (File.Exists(path))
                    {
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // LoadImage resizes the texture to the PNG's own size.
                        if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                            return ToSprite(tex, template);
                        UnityEngine.Object.Destroy(tex);
                        Plugin.Log.LogWarning("Ikon okunamadi (yer tutucu kullanilacak): " + path);
                    }
                    else Plugin.Log.LogWarning("Ikon dosyasi yok (yer tutucu kullanilacak): " + path);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Ikon yuklenemedi (yer tutucu kullanilacak): " + e.Message);
                }
            }
            int size = template != null ? Mathf.Max(8, (int)Mathf.Max(template.rect.width, template.rect.height)) : 128;
            return ToSprite(Placeholder(size, placeholder), template);
        }

        // Takes the template's pivot and world size (its longer side), so the icon sits where the
        // game's own icons do whatever its pixel size.
        private static Sprite ToSprite(Texture2D tex, Sprite template)
        {
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // The icon lives in a DontDestroyOnLoad prefab, so it must survive unused-asset unloads.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            float longest = Mathf.Max(tex.width, tex.height);
            Vector2 pivot = new Vector2(.5f, .5f);
            float ppu = longest;
            if (template != null)
            {
                Rect r = template.rect;
                pivot = new Vector2(template.pivot.x / r.width, template.pivot.y / r.height);
                ppu = template.pixelsPerUnit * longest / Mathf.Max(r.width, r.height);
            }
            Sprite spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, ppu);
            spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return spr;
        }

        // A filled rounded square in the given colour with a lighter border.
        private static Texture2D Placeholder(int size, Color color)
        {
            Color border = Color.Lerp(color, Color.white, .45f);
            Color[] px = new Color[size * size];
            float half = size * .5f, corner = size * .2f, line = Mathf.Max(1f, size * .06f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // distance outside a rounded square that fills the texture
                    float qx = Mathf.Abs(x + .5f - half) - (half - corner);
                    float qy = Mathf.Abs(y + .5f - half) - (half - corner);
                    float d = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                              + Mathf.Min(Mathf.Max(qx, qy), 0f) - corner;
                    Color c = d > -line ? border : color;
                    c.a = Mathf.Clamp01(-d);
                    px[y * size + x] = c;
                }
            }
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}

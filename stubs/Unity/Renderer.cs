// Stand-in for UnityEngine's Renderer, SpriteRenderer, Material and Shader (the engine can't be had here): only what the plug-in calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        // World-space box around what the renderer draws; a renderer with no shape is a point at its transform.
        public Bounds bounds => WorldBounds(LocalBounds());

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds WorldBounds(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                var p = transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            return b;
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        private Vector2 sizeRaw;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }

        // In Simple mode the size is the sprite's; Sliced/Tiled draw at the size set here.
        public Vector2 size
        {
            get => drawMode == SpriteDrawMode.Simple && sprite != null ? (Vector2)sprite.bounds.size : sizeRaw;
            set => sizeRaw = value;
        }

        internal override Bounds LocalBounds()
        {
            if (sprite == null) return new Bounds(Vector3.zero, Vector3.zero);
            Bounds b = sprite.bounds;
            if (drawMode != SpriteDrawMode.Simple)
                b = new Bounds(Vector2.Scale(new Vector2(0.5f, 0.5f) - sprite.PivotNormalized, sizeRaw), new Vector3(sizeRaw.x, sizeRaw.y, b.size.z));
            Vector3 c = b.center;
            if (flipX) c.x = -c.x;
            if (flipY) c.y = -c.y;
            b.center = c;
            return b;
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static Shader Find(string name)
        {
            // An unknown name still yields a new Shader here, cached per name and made again if
            // the cached one was destroyed; Unity's Shader.Find returns null when no shader has
            // that name.
            if (!Found.TryGetValue(name, out Shader s) || s == null) Found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        // Property values by property id; a property exists once it has a value.
        private Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public Shader shader { get; set; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
        }

        /// <summary>
        /// True only for a property this material has been given a value for through SetColor,
        /// unlike Unity, where HasProperty reports whether the material's shader declares the
        /// property, set or not.
        /// </summary>
        public bool HasProperty(int nameID) => colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.clear;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        internal override void OnCloned() => colors = new Dictionary<int, Color>(colors);
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial class ParticleSystem : Component
    {
        private Color startColorRaw = Color.white;
        private float startSizeMultiplierRaw = 1f;

        public MainModule main => new MainModule(this);

        public partial struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps) => this.ps = ps;

            public MinMaxGradient startColor
            {
                get => new MinMaxGradient(ps.startColorRaw);
                set => ps.startColorRaw = value.color;
            }

            public float startSizeMultiplier
            {
                get => ps.startSizeMultiplierRaw;
                set => ps.startSizeMultiplierRaw = value;
            }
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color) => this.color = color;

            public Color color { get; set; }
        }
    }

    public enum ForceMode2D { Force = 0, Impulse = 1 }
}

// Stand-in for UnityEngine's Sprite (the engine can't be had here): only what the plug-in calls.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed partial class Sprite : Object
    {
        private Vector2 pivotNormalized;

        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        /// <summary>The pivot in pixels inside rect.</summary>
        public Vector2 pivot => Vector2.Scale(pivotNormalized, rect.size);

        // Local-space bounds: the rect in units, placed around the pivot.
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = Vector2.Scale(new Vector2(0.5f, 0.5f) - pivotNormalized, size);
                return new Bounds(center, new Vector3(size.x, size.y, 0.2f));
            }
        }

        internal Vector2 PivotNormalized => pivotNormalized;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        /// <summary>
        /// Here extrude, meshType and border are ignored and no mesh is built; Unity uses them to
        /// generate the sprite's mesh and its border.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pivotNormalized = pivot,
                pixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit
            };
        }
    }
}

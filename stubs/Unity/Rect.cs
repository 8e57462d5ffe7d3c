// Stand-in for UnityEngine's Rect and Bounds (the engine can't be had here): only what the plug-in calls.
using System;

namespace UnityEngine
{
    public partial struct Rect
    {
        private float xMinRaw, yMinRaw, widthRaw, heightRaw;

        public Rect(float x, float y, float width, float height)
        {
            xMinRaw = x;
            yMinRaw = y;
            widthRaw = width;
            heightRaw = height;
        }

        public float x { get => xMinRaw; set => xMinRaw = value; }
        public float y { get => yMinRaw; set => yMinRaw = value; }
        public float width { get => widthRaw; set => widthRaw = value; }
        public float height { get => heightRaw; set => heightRaw = value; }
        public float xMin { get => xMinRaw; set { float xMax = this.xMax; xMinRaw = value; widthRaw = xMax - xMinRaw; } }
        public float yMin { get => yMinRaw; set { float yMax = this.yMax; yMinRaw = value; heightRaw = yMax - yMinRaw; } }
        public float xMax { get => xMinRaw + widthRaw; set => widthRaw = value - xMinRaw; }
        public float yMax { get => yMinRaw + heightRaw; set => heightRaw = value - yMinRaw; }
        public Vector2 min => new Vector2(xMin, yMin);

        public Vector2 size
        {
            get => new Vector2(widthRaw, heightRaw);
            set { widthRaw = value.x; heightRaw = value.y; }
        }

        public Vector2 center
        {
            get => new Vector2(xMinRaw + widthRaw / 2f, yMinRaw + heightRaw / 2f);
            set { xMinRaw = value.x - widthRaw / 2f; yMinRaw = value.y - heightRaw / 2f; }
        }

        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public partial struct Bounds
    {
        private Vector3 centerRaw, extentsRaw;

        public Bounds(Vector3 center, Vector3 size)
        {
            centerRaw = center;
            extentsRaw = size * 0.5f;
        }

        public Vector3 center { get => centerRaw; set => centerRaw = value; }
        public Vector3 extents { get => extentsRaw; set => extentsRaw = value; }
        public Vector3 size { get => extentsRaw * 2f; set => extentsRaw = value * 0.5f; }
        public Vector3 min { get => centerRaw - extentsRaw; set => SetMinMax(value, max); }
        public Vector3 max { get => centerRaw + extentsRaw; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extentsRaw = (max - min) * 0.5f;
            centerRaw = min + extentsRaw;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
}

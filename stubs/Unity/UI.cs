// Stand-in for UnityEngine.UI's Image and RectMask2D (the engine can't be had here): only what the plug-in calls.
namespace UnityEngine.UI
{
    public partial class Image : MonoBehaviour
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Type type { get; set; }
    }

    public partial class RectMask2D : MonoBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }
}

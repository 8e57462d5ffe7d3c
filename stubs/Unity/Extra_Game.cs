// Stand-in for UnityEngine's LayerMask bits (the engine can't be had here): only what the game stand-in calls.
namespace UnityEngine
{
    public partial struct LayerMask
    {
        private int mask;

        /// <summary>Bit i set = layer i included.</summary>
        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}

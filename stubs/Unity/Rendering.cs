// Stand-in for UnityEngine.Rendering (the engine can't be had here): the plug-in imports the namespace but uses nothing from it.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

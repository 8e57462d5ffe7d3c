// Stand-in for the game's ScaleChanger, the grow/shrink ray's effect prefab (the game can't be had here; the name is assumed): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

public partial class ScaleChanger : MonoBehaviour
{
    /// <summary>Factor applied to the scale of what the ray hits (above 1 grows, below shrinks).</summary>
    public Fix multiplier = (Fix)1.5;
}

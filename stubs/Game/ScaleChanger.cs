// Stand-in for the game's ScaleChanger, the grow/shrink ray's effect prefab (the game can't be had here; the name is assumed): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

public partial class ScaleChanger : MonoBehaviour
{
    /// <summary>Factor by which the ray multiplies the scale of what it hits: above 1 grows, below 1 shrinks.</summary>
    public Fix multiplier = Fix.Half;
}

// Stand-in for the game's ScaleChanger, the grow/shrink ray's effect prefab (the game can't be had here; the name is assumed): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

public partial class ScaleChanger : MonoBehaviour
{
    /// <summary>Share by which the ray changes the scale of what it hits: above 0 grows, below 0 shrinks.</summary>
    public Fix multiplier = Fix.Half;
}

// Stand-in for the game's PlayerBody (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>The player's position and its two velocities: what the player does itself and what is done to it.</summary>
public partial class PlayerBody : MonoBehaviour
{
    public FixTransform fixtrans;
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;

    private FixTransform Ft => fixtrans != null ? fixtrans : (fixtrans = GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>());

    public Vec2 position { get { return Ft.position; } set { Ft.position = value; } }
}

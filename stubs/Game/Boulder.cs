// Stand-in for the game's Boulder (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>A thrown boulder (MachoThrow2); its hitbox carries the body's velocity.</summary>
public partial class Boulder : MonoBehaviour
{
    /// <summary>Order of spawning (newer boulders have higher numbers).</summary>
    public int HierarchyNumber;
    public DPhysicsBox hitbox;

    public bool IsDestroyed => this == null;
}

// Stand-in for the game's IPhysicsCollider (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public partial interface IPhysicsCollider
{
    bool IsDestroyed { get; }
    Fix Scale { get; set; }
    /// <summary>The collider as a rounded rectangle (a box has radius 0, a circle zero extents).</summary>
    RoundedRect GetShape();
    PhysicsParent GetPhysicsParent();
}

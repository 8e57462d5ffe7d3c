// Stand-in for the game's DPhysicsCircle (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public partial class DPhysicsCircle : PhysicsColliderBase
{
    public Fix startRadius = Fix.Half;

    public Fix GetStartRadius() => startRadius;
    public Fix radius => startRadius * scale;

    public override RoundedRect GetShape() => ShapeFrom(Vec2.zero, radius);
}

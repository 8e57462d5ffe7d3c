// Stand-in for the game's DPhysicsRoundedRect (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public partial class DPhysicsRoundedRect : PhysicsColliderBase
{
    public Vec2 startExtents = new Vec2(Fix.One, Fix.One);
    public Fix startRadius = Fix.Half;

    public Vec2 CalcExtents() => startExtents * scale;
    public Fix radius => startRadius * scale;

    public RoundedRect GetRoundedRect() => GetShape();
    public override RoundedRect GetShape() => ShapeFrom(CalcExtents(), radius);
}

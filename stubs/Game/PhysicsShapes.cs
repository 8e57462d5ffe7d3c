// Stand-in for the game's collision shapes Box, Circle, RoundedRect, CollisionManifold, PhysicsParent and CollisionInformation (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>Oriented box: right/up are the half-extent axes (unit axis times extent), inverseExtents their reciprocals.</summary>
public partial struct Box
{
    public Vec2 center;
    public Vec2 right;
    public Vec2 up;
    public Vec2 inverseExtents;
    public int layer;

    public Vec2 Extents => new Vec2(Vec2.Magnitude(right), Vec2.Magnitude(up));
    public Vec2 UnitRight => Vec2.SqrMagnitude(right) == Fix.Zero ? Vec2.right : Vec2.NormalizedSafe(right);
    public Vec2 UnitUp => Vec2.SqrMagnitude(up) == Fix.Zero ? Vec2.MulByI(UnitRight) : Vec2.NormalizedSafe(up);

    /// <summary>Closest point of the box (filled) to p.</summary>
    public Vec2 ClosestPoint(Vec2 p)
    {
        Vec2 d = p - center, ex = Extents, r = UnitRight, u = UnitUp;
        Fix lx = Fix.Clamp(Vec2.Dot(d, r), -ex.x, ex.x);
        Fix ly = Fix.Clamp(Vec2.Dot(d, u), -ex.y, ex.y);
        return center + r * lx + u * ly;
    }
}

public partial struct Circle
{
    public Vec2 center;
    public Fix radius;
    public int layer;
}

/// <summary>A box whose edges are rounded by radius (the shape is the box grown by radius).</summary>
public partial struct RoundedRect
{
    public Box box;
    public Fix radius;
    public int layer;

    public bool OverlapPoint(Vec2 p) => Vec2.SqrMagnitude(p - box.ClosestPoint(p)) <= radius * radius;
}

public partial struct CollisionManifold
{
    public Vec2 normal;
    public Fix depth;
    public Vec2 point;
}

public partial struct PhysicsParent
{
    public FixTransform fixTrans;
    public int instanceId;
    public IPhysicsCollider monobehaviourCollider;
}

/// <summary>What a collider is told about a touch: pp is its own physics parent, colliderPP the other collider's.</summary>
public partial struct CollisionInformation
{
    public PhysicsParent pp;
    public PhysicsParent colliderPP;
    public int layer;
}

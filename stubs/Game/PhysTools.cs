// Stand-in for the game's PhysTools (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public static partial class PhysTools
{
    public static bool CollisionTest(Box b1, RoundedRect r2, ref CollisionManifold manifold)
    {
        var a = new RoundedRect { box = b1, radius = Fix.Zero, layer = b1.layer };
        return Overlap(a, r2, ref manifold);
    }

    public static bool CollisionTest(Circle c, RoundedRect rb, ref CollisionManifold manifold)
    {
        var a = new RoundedRect { box = new Box { center = c.center, right = Vec2.zero, up = Vec2.zero }, radius = c.radius, layer = c.layer };
        return Overlap(a, rb, ref manifold);
    }

    /// <summary>
    /// Two rounded rectangles touch when their inner boxes come within the sum of the radii. The closest points are
    /// found by projecting back and forth a few times (exact for a point or circle against anything).
    /// </summary>
    public static bool Overlap(RoundedRect a, RoundedRect b, ref CollisionManifold manifold)
    {
        Vec2 p = a.box.center, q = b.box.ClosestPoint(p);
        for (int i = 0; i < 3; i++) { p = a.box.ClosestPoint(q); q = b.box.ClosestPoint(p); }
        Fix sum = a.radius + b.radius;
        Fix d2 = Vec2.SqrMagnitude(p - q);
        bool inside = d2 == Fix.Zero;
        if (!inside && d2 > sum * sum) return false;
        Fix d = Fix.Sqrt(d2);
        Vec2 n = inside ? Vec2.NormalizedSafe(a.box.center - b.box.center) : (p - q) / d;
        if (Vec2.SqrMagnitude(n) == Fix.Zero) n = Vec2.up;
        manifold.normal = n;             // points from b towards a
        manifold.depth = sum - d;
        manifold.point = q + n * b.radius;
        return true;
    }

    /// <summary>Outward normal of the collider's surface nearest to point.</summary>
    public static Vec2 NormalAtPoint(IPhysicsCollider collider, Vec2 point)
    {
        if (collider == null || collider.IsDestroyed) return Vec2.up;
        RoundedRect rr = collider.GetShape();
        Vec2 c = rr.box.ClosestPoint(point);
        Vec2 n = Vec2.NormalizedSafe(point - c);
        if (Vec2.SqrMagnitude(n) != Fix.Zero) return n;
        // point inside the inner box: use the face it is closest to
        Vec2 d = point - rr.box.center, ex = rr.box.Extents, r = rr.box.UnitRight, u = rr.box.UnitUp;
        Fix lx = Vec2.Dot(d, r), ly = Vec2.Dot(d, u);
        if (ex.x - Fix.Abs(lx) < ex.y - Fix.Abs(ly)) return lx < Fix.Zero ? -r : r;
        return ly < Fix.Zero ? -u : u;
    }
}

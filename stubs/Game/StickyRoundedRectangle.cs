// Stand-in for the game's StickyRoundedRectangle, a platform (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// A platform: a rounded rectangle (rr) players stick to. Positions on it can be given as a distance along its
/// outline ("local platform position"): 0 is the left end of the top edge, growing clockwise.
/// </summary>
public partial class StickyRoundedRectangle : MonoBehaviour
{
    public DPhysicsRoundedRect rr;
    public PlatformType platformType = PlatformType.grass;

    public bool IsDestroyed => this == null;

    private DPhysicsRoundedRect Rr => rr != null ? rr : (rr = GetComponent<DPhysicsRoundedRect>());

    public BoplBody GetGroundBody() => GetComponent<BoplBody>();

    public bool ContainsPoint(Vec2 p) => Rr.GetRoundedRect().OverlapPoint(p);

    /// <summary>The closest point on the platform's outline.</summary>
    public Vec2 GetClosestPoint(Vec2 p)
    {
        RoundedRect s = Rr.GetRoundedRect();
        Vec2 c = s.box.ClosestPoint(p);
        if (c != p) return c + Vec2.NormalizedSafe(p - c) * s.radius;
        // inside the inner box: out through the nearest face
        Vec2 d = p - s.box.center, ex = s.box.Extents, r = s.box.UnitRight, u = s.box.UnitUp;
        Fix lx = Vec2.Dot(d, r), ly = Vec2.Dot(d, u);
        if (ex.x - Fix.Abs(lx) < ex.y - Fix.Abs(ly))
        {
            Vec2 n = lx < Fix.Zero ? -r : r;
            return p + r * ((lx < Fix.Zero ? -ex.x : ex.x) - lx) + n * s.radius;
        }
        Vec2 m = ly < Fix.Zero ? -u : u;
        return p + u * ((ly < Fix.Zero ? -ex.y : ex.y) - ly) + m * s.radius;
    }

    /// <summary>Outward normal of the outline nearest to pos.</summary>
    public Vec2 currentNormal(Vec2 pos) => PhysTools.NormalAtPoint(Rr, pos);

    // ---------------------------------------------------------------- outline coordinates

    private Fix[] Segments(RoundedRect s)
    {
        Vec2 ex = s.box.Extents;
        Fix arc = Fix.PiTimes2 * s.radius / (Fix)4;
        return new[] { ex.x * (Fix)2, arc, ex.y * (Fix)2, arc, ex.x * (Fix)2, arc, ex.y * (Fix)2, arc };
    }

    /// <summary>World point at distance localPos along the outline, moved offset along the outward normal.</summary>
    public Vec2 PositionFromLocalPlayerPos(Fix localPos, Fix offset)
    {
        RoundedRect s = Rr.GetRoundedRect();
        Vec2 ex = s.box.Extents;
        Fix[] seg = Segments(s);
        Fix total = Fix.Zero;
        foreach (var l in seg) total += l;
        if (total <= Fix.Zero) return s.box.center;
        Fix t = localPos - Fix.Floor(localPos / total) * total;
        // corners in local space: top-right, bottom-right, bottom-left, top-left; edges between them
        Vec2[] corner = { new Vec2(ex.x, ex.y), new Vec2(ex.x, -ex.y), new Vec2(-ex.x, -ex.y), new Vec2(-ex.x, ex.y) };
        Vec2[] normal = { Vec2.up, Vec2.right, Vec2.down, Vec2.left };
        Vec2 local = Vec2.zero, n = Vec2.up;
        for (int i = 0; i < 8; i++)
        {
            if (t > seg[i] && i < 7) { t -= seg[i]; continue; }
            int k = i / 2;
            if (i % 2 == 0)
            {
                // edge k runs towards corner k along the clockwise direction (-normal rotated)
                Vec2 dir = -Vec2.MulByI(normal[k]);
                local = corner[k] - dir * (seg[i] - t) + normal[k] * s.radius;
                n = normal[k];
            }
            else
            {
                Fix a0 = Fix.Atan2(normal[k].y, normal[k].x);
                Fix ang = a0 - (s.radius == Fix.Zero ? Fix.Zero : t / s.radius);
                n = new Vec2(ang);
                local = corner[k] + n * s.radius;
            }
            break;
        }
        Vec2 r = s.box.UnitRight, u = s.box.UnitUp;
        Vec2 world = s.box.center + r * local.x + u * local.y;
        Vec2 wn = r * n.x + u * n.y;
        return world + wn * offset;
    }

    /// <summary>Outline distance of the outline point closest to p (inverse of PositionFromLocalPlayerPos).</summary>
    public Fix LocalPlayerPosFromPosition(Vec2 p)
    {
        RoundedRect s = Rr.GetRoundedRect();
        Fix[] seg = Segments(s);
        Fix total = Fix.Zero;
        foreach (var l in seg) total += l;
        Fix best = Fix.Zero, bestD = Fix.MaxValue;
        int steps = 128;
        for (int i = 0; i < steps; i++)
        {
            Fix at = total * (Fix)i / (Fix)steps;
            Fix d = Vec2.SqrMagnitude(PositionFromLocalPlayerPos(at, Fix.Zero) - p);
            if (d < bestD) { bestD = d; best = at; }
        }
        // refine around the best sample
        Fix step = total / (Fix)steps;
        for (int r = 0; r < 12; r++)
        {
            step = step / (Fix)2;
            foreach (Fix at in new[] { best - step, best + step })
            {
                Fix d = Vec2.SqrMagnitude(PositionFromLocalPlayerPos(at, Fix.Zero) - p);
                if (d < bestD) { bestD = d; best = at; }
            }
        }
        return best;
    }
}

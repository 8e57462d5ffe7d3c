// Stand-in for the game's Raycast helpers (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public static partial class Raycast
{
    /// <summary>
    /// Ray (origin + dir * t, dir unit length) against a rounded rectangle. The shape is the union of the box grown
    /// along each axis and the four corner circles; being convex, its interval is [min entry, max exit].
    /// </summary>
    public static bool RayCastRoundedRect(Vec2 origin, Vec2 dir, RoundedRect rr, ref Fix nearDist, ref Fix farDist)
    {
        Box b = rr.box;
        Vec2 ex = b.Extents, r = b.UnitRight, u = b.UnitUp, d = origin - b.center;
        // local frame
        Vec2 o = new Vec2(Vec2.Dot(d, r), Vec2.Dot(d, u));
        Vec2 v = new Vec2(Vec2.Dot(dir, r), Vec2.Dot(dir, u));
        bool any = false;
        Fix near = Fix.MaxValue, far = -Fix.MaxValue;
        void Take(bool hit, Fix n, Fix f) { if (!hit) return; any = true; if (n < near) near = n; if (f > far) far = f; }
        Fix n0 = Fix.Zero, f0 = Fix.Zero;
        Take(Slab(o, v, ex.x + rr.radius, ex.y, out n0, out f0), n0, f0);
        Take(Slab(o, v, ex.x, ex.y + rr.radius, out n0, out f0), n0, f0);
        if (rr.radius > Fix.Zero)
        {
            for (int i = 0; i < 4; i++)
            {
                Vec2 c = new Vec2(i % 2 == 0 ? ex.x : -ex.x, i < 2 ? ex.y : -ex.y);
                Take(CircleHit(o, v, c, rr.radius, out n0, out f0), n0, f0);
            }
        }
        if (!any || far < Fix.Zero) return false;
        nearDist = near;
        farDist = far;
        return true;
    }

    private static bool Slab(Vec2 o, Vec2 v, Fix hx, Fix hy, out Fix near, out Fix far)
    {
        near = -Fix.MaxValue; far = Fix.MaxValue;
        if (!Axis(o.x, v.x, hx, ref near, ref far)) return false;
        if (!Axis(o.y, v.y, hy, ref near, ref far)) return false;
        return near <= far;
    }

    private static bool Axis(Fix o, Fix v, Fix h, ref Fix near, ref Fix far)
    {
        if (v == Fix.Zero) return o >= -h && o <= h;
        Fix t1 = (-h - o) / v, t2 = (h - o) / v;
        if (t1 > t2) { Fix t = t1; t1 = t2; t2 = t; }
        near = Fix.Max(near, t1);
        far = Fix.Min(far, t2);
        return near <= far;
    }

    public static bool CircleHit(Vec2 o, Vec2 v, Vec2 c, Fix radius, out Fix near, out Fix far)
    {
        near = far = Fix.Zero;
        Vec2 m = o - c;
        Fix a = Vec2.Dot(v, v);
        if (a == Fix.Zero) return false;
        Fix bb = Vec2.Dot(m, v);
        Fix cc = Vec2.Dot(m, m) - radius * radius;
        Fix disc = bb * bb - a * cc;
        if (disc < Fix.Zero) return false;
        Fix s = Fix.Sqrt(disc);
        near = (-bb - s) / a;
        far = (-bb + s) / a;
        return true;
    }
}

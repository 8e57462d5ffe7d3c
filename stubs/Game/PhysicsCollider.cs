// Stand-in for the common part of the game's DPhysics colliders (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Shared base of DPhysicsBox, DPhysicsCircle and DPhysicsRoundedRect: position from the FixTransform, a scale and a shape.</summary>
public abstract partial class PhysicsColliderBase : MonoBehaviour, IPhysicsCollider
{
    public Fix scale = Fix.One;

    public bool IsDestroyed => this == null;

    public FixTransform FixTrans => GetComponent<FixTransform>();

    public Vec2 position
    {
        get
        {
            var ft = FixTrans;
            if (ft != null) return ft.position;
            Vector3 p = transform.position;
            return new Vec2((Fix)p.x, (Fix)p.y);
        }
    }

    public Fix rotation { get { var ft = FixTrans; return ft != null ? ft.rotation : Fix.Zero; } }
    public Vec2 right => new Vec2(rotation);
    public Vec2 up => Vec2.MulByI(new Vec2(rotation));

    public Fix Scale { get { return scale; } set { scale = value; } }

    public abstract RoundedRect GetShape();

    /// <summary>The first T on t or one of its parents.</summary>
    public static T FindInParents<T>(Transform t) where T : Component
    {
        for (; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; }
        return null;
    }

    public PhysicsParent GetPhysicsParent()
    {
        return new PhysicsParent { fixTrans = FixTrans, instanceId = GetInstanceID(), monobehaviourCollider = this };
    }

    protected RoundedRect ShapeFrom(Vec2 extents, Fix radius)
    {
        Vec2 r = right, u = up;
        var box = new Box
        {
            center = position,
            right = r * extents.x,
            up = u * extents.y,
            inverseExtents = new Vec2(extents.x == Fix.Zero ? Fix.Zero : Fix.One / extents.x, extents.y == Fix.Zero ? Fix.Zero : Fix.One / extents.y),
            layer = gameObject.layer
        };
        return new RoundedRect { box = box, radius = radius, layer = gameObject.layer };
    }
}

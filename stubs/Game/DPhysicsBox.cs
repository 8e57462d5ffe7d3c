// Stand-in for the game's DPhysicsBox (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public partial class DPhysicsBox : PhysicsColliderBase
{
    public Vec2 startExtents = new Vec2(Fix.Half, Fix.Half);
    public Vec2 relativeAnchor;
    public Vec2 relativeRotation = Vec2.right;

    public Vec2 GetStartExtents() => startExtents;
    public Vec2 CalcExtents() => startExtents * scale;

    /// <summary>The velocity of the body that carries the box (zero without one).</summary>
    public Vec2 velocity
    {
        get { var b = FindInParents<BoplBody>(transform); return b != null ? b.velocity : Vec2.zero; }
        set { var b = FindInParents<BoplBody>(transform); if (b != null) b.velocity = value; }
    }

    /// <summary>The body this box is a child of (e.g. the platform a spike stands on); else the parent transform.</summary>
    public BoplBody parentBody;

    /// <summary>
    /// Places this box as a child body: at parent position + anchor (given in the parent's unrotated frame), its
    /// right axis = rotation turned by the parent's rotation.
    /// </summary>
    public void SetRelativePositionOfChildBody(Vec2 anchor, Vec2 rotation)
    {
        relativeAnchor = anchor;
        relativeRotation = rotation;
        var ft = FixTrans;
        if (ft == null) return;
        Vec2 at; Fix rot;
        if (parentBody != null && !parentBody.IsDestroyed) { at = parentBody.position; rot = parentBody.rotation; }
        else
        {
            var parent = transform.parent != null ? FindInParents<FixTransform>(transform.parent) : null;
            if (parent == null) return;
            at = parent.position; rot = parent.rotation;
        }
        Vec2 turn = new Vec2(rot);
        ft.position = at + Vec2.ComplexMul(anchor, turn);
        ft.right = Vec2.ComplexMul(Vec2.NormalizedSafe(rotation), turn);
    }

    public override RoundedRect GetShape() => ShapeFrom(CalcExtents(), Fix.Zero);
}

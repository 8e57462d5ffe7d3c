// Stand-in for the game's spike that rises from a platform (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// A spike standing on a platform at an outline position (LocalPlatformPosition). It rises out of the surface
/// (extension 0..1) and stays until the Spike that cast it lets it sink back; sunk, it goes. Its hitbox (weapon
/// layer) is a child body of the platform's BoplBody. Its up axis points into the ground (the tip is at -up); it
/// pushes bodies it touches away out of the ground.
/// </summary>
public partial class SpikeAttack : MonoBehaviour
{
    public StickyRoundedRectangle attachedGround;
    public Fix LocalPlatformPosition;
    public Fix offset;
    public Fix riseTime = (Fix)0.15;
    public Fix extension;
    /// <summary>Set by the Spike that cast it when its time is up.</summary>
    public bool sinking;
    public Fix pushForce = (Fix)20;
    public int ownerId = -1;

    public bool IsDestroyed => this == null;

    public DPhysicsBox GetHitbox() => GetComponent<DPhysicsBox>() ?? GetComponentInChildren<DPhysicsBox>();

    public void Initialize(Vec2 pos, Fix offset, StickyRoundedRectangle attachedGround, Fix scale, bool a, bool b)
    {
        this.attachedGround = attachedGround;
        this.offset = offset;
        var box = GetHitbox();
        if (box != null)
        {
            box.Scale = scale;
            box.parentBody = attachedGround != null ? attachedGround.GetGroundBody() : null;
        }
        LocalPlatformPosition = attachedGround != null ? attachedGround.LocalPlayerPosFromPosition(pos) : Fix.Zero;
        extension = Fix.Zero;
        UpdatePosition();
    }

    public void UpdateSim(Fix simDeltaTime)
    {
        extension = Fix.Clamp01(extension + (sinking ? -simDeltaTime : simDeltaTime) / riseTime);
        if ((sinking && extension == Fix.Zero) || attachedGround == null || attachedGround.IsDestroyed) { Updater.DestroyFix(gameObject); return; }
        UpdatePosition();
        RepositionOnParent();
    }

    /// <summary>Places the spike at its outline position, risen by extension (the base pushed in by the rest).</summary>
    public void UpdatePosition()
    {
        if (attachedGround == null || attachedGround.IsDestroyed) return;
        Vec2 at = attachedGround.PositionFromLocalPlayerPos(LocalPlatformPosition, offset);
        Vec2 n = attachedGround.currentNormal(at);
        var box = GetHitbox();
        Fix half = box != null ? box.CalcExtents().y : Fix.Half;
        Vec2 goal = at + n * (half * ((Fix)2 * extension - Fix.One));
        Vec2 right = Vec2.MulByI(n);
        BoplBody body = attachedGround.GetGroundBody();
        if (box != null && body != null)
        {
            Vec2 inverse = new Vec2(Fix.PiTimes2 - body.rotation);
            box.SetRelativePositionOfChildBody(Vec2.ComplexMul(inverse, goal - body.position), Vec2.ComplexMul(right, inverse));
            return;
        }
        var ft = GetComponent<FixTransform>();
        if (ft == null) return;
        ft.position = goal;
        ft.up = -n;
    }

    /// <summary>Follows the platform: re-applies the hitbox's place relative to the platform body.</summary>
    public void RepositionOnParent()
    {
        var box = GetHitbox();
        if (box != null && box.parentBody != null) box.SetRelativePositionOfChildBody(box.relativeAnchor, box.relativeRotation);
    }

    /// <summary>Pushes what it touches out along -up (platforms included: the wall push).</summary>
    public void OnCollide(CollisionInformation collision)
    {
        var ft = collision.colliderPP.fixTrans;
        if (ft == null || ft.IsDestroyed || ft.GetComponent<StickyRoundedRectangle>() == attachedGround) return;
        var me = GetComponent<FixTransform>();
        Vec2 up = me != null ? -me.up : Vec2.up;
        var pb = ft.GetComponent<PlayerBody>();
        if (pb != null) { pb.externalVelocity += up * pushForce; return; }
        var b = ft.GetComponent<BoplBody>();
        if (b != null) b.AddForce(up * pushForce, ForceMode2D.Impulse);
    }
}

// Stand-in for the game's ShootScaleChange ability, the grow/shrink ray (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Shoots a ray along the aim (a muzzle inside a platform hits that platform); what it hits has its scale multiplied by ScaleChangerPrefab.multiplier.</summary>
public partial class ShootScaleChange : AbilityMonoBehaviour
{
    public ScaleChanger ScaleChangerPrefab;
    public Fix range = (Fix)50;
    public LayerMask hitMask = -1;
    public PlayerInfo playerInfo = new PlayerInfo();

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        Shoot();
    }

    public void Shoot()
    {
        Vec2 aim = Aim(playerInfo), muzzle = CasterPosition(playerInfo) + aim;
        // a muzzle inside a platform hits that platform
        RaycastInformation hit = DetPhysics.Get().PointCheckAllRoundedRects(muzzle);
        if (!hit) hit = DetPhysics.Get().RaycastToClosest(muzzle, aim, range, hitMask);
        if (hit) ApplyScaleChange(hit);
    }

    public void ApplyScaleChange(RaycastInformation hit)
    {
        Fix m = ScaleChangerPrefab != null ? ScaleChangerPrefab.multiplier : Fix.One;
        var body = hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<BoplBody>() : null;
        if (body != null && body.GetComponent<StickyRoundedRectangle>() == null) { body.Scale = body.Scale * m; return; }
        var col = hit.pp.monobehaviourCollider;
        if (col != null && !col.IsDestroyed) col.Scale = col.Scale * m;
    }
}

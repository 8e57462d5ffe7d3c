// Stand-in for the game's ShootDuplicator ability, the duplicating ray (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Shoots a ray along the aim; a copy of what it hits (not a platform or player) appears beside it.</summary>
public partial class ShootDuplicator : AbilityMonoBehaviour
{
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
        Vec2 aim = Aim(playerInfo);
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(CasterPosition(playerInfo) + aim, aim, range, hitMask);
        var ft = hit ? hit.pp.fixTrans : null;
        if (ft == null || ft.GetComponent<StickyRoundedRectangle>() != null || ft.GetComponent<SlimeController>() != null) return;
        FixTransform.InstantiateFixed(ft.gameObject, ft.position + Vec2.up * (Fix)1.5);
    }
}

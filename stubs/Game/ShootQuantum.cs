// Stand-in for the game's ShootQuantum ability, the quantum ray (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Shoots a ray along the aim; the caster swaps places with what it hits (not a platform).</summary>
public partial class ShootQuantum : AbilityMonoBehaviour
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
        var slime = playerInfo.slimeController;
        if (slime == null || slime.IsDestroyed || slime.body == null) return;
        Vec2 aim = Aim(playerInfo);
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(slime.body.position + aim, aim, range, hitMask);
        var ft = hit ? hit.pp.fixTrans : null;
        if (ft == null || ft.GetComponent<StickyRoundedRectangle>() != null) return;
        Vec2 mine = slime.body.position;
        slime.body.position = ft.position;
        ft.position = mine;
    }
}

// Stand-in for the game's BlackHoleClap ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>Claps a black hole into being in front of the caster.</summary>
public partial class BlackHoleClap : AbilityMonoBehaviour
{
    public BlackHole blackHolePrefab;
    public PlayerInfo playerInfo = new PlayerInfo();
    /// <summary>Where the hole appears, relative to the caster (x along the aim).</summary>
    public Vec2 blackholeOffset = new Vec2((Fix)2, Fix.Zero);
    public BlackHole lastBlackHole;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        FireCommon();
    }

    public void FireCommon()
    {
        if (blackHolePrefab == null) return;
        Vec2 at = CasterPosition(playerInfo) + Vec2.ComplexMul(blackholeOffset, Aim(playerInfo));
        lastBlackHole = FixTransform.InstantiateFixed(blackHolePrefab, at);
        lastBlackHole.OwnerId = playerInfo.playerId;
    }
}

// Stand-in for the game's BowTransform ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>The bow: shoots an arrow along the aim; the newest arrows are kept in Arrows.</summary>
public partial class BowTransform : AbilityMonoBehaviour
{
    public BoplBody arrowPrefab;
    public Fix arrowSpeed = (Fix)30;
    public PlayerInfo playerInfo = new PlayerInfo();
    public RingBuffer<BoplBody> Arrows = new RingBuffer<BoplBody>(8);

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        Shoot(Aim(info));
    }

    public void Shoot(Vec2 dir)
    {
        if (arrowPrefab == null) return;
        dir = Vec2.NormalizedSafe(dir);
        var arrow = FixTransform.InstantiateFixed(arrowPrefab, CasterPosition(playerInfo) + dir);
        arrow.up = dir;
        arrow.StartVelocity = dir * arrowSpeed;
        arrow.velocity = arrow.StartVelocity;
        var item = arrow.GetComponent<Item>();
        if (item != null && playerInfo != null) item.OwnerId = playerInfo.playerId;
        Arrows.Add(arrow);
    }
}

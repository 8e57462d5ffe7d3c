// Stand-in for the game's SparkShot ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>Fires a spark (a body that starts at StartVelocity) along the aim.</summary>
public partial class SparkShot : AbilityMonoBehaviour
{
    public BoplBody sparkPrefab;
    public Fix speed = (Fix)25;
    public PlayerInfo playerInfo = new PlayerInfo();
    public BoplBody sparkBody;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        Fire();
    }

    public void Fire()
    {
        if (sparkPrefab == null) return;
        Vec2 aim = Aim(playerInfo);
        sparkBody = FixTransform.InstantiateFixed(sparkPrefab, CasterPosition(playerInfo) + aim);
        sparkBody.up = aim;
        sparkBody.StartVelocity = aim * speed;
        var item = sparkBody.GetComponent<Item>();
        if (item != null) item.OwnerId = playerInfo.playerId;
    }
}

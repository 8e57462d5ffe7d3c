// Stand-in for the game's ThrowItem ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>Throws an item (e.g. a mine: GrenadePrefab) along the aim.</summary>
public partial class ThrowItem : AbilityMonoBehaviour
{
    public BoplBody GrenadePrefab;
    public Fix throwForce = (Fix)15;
    public PlayerInfo playerInfo = new PlayerInfo();

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        Fire();
    }

    public void Fire()
    {
        if (GrenadePrefab == null) return;
        Vec2 aim = Aim(playerInfo);
        var thrown = FixTransform.InstantiateFixed(GrenadePrefab, CasterPosition(playerInfo) + aim);
        thrown.velocity = aim * throwForce;
        var item = thrown.GetComponent<Item>();
        if (item != null) item.OwnerId = playerInfo.playerId;
    }
}

// Stand-in for the game's ThrowItem2 ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>Spawns a grenade (ItemPrefab) at the caster and throws it along the aim.</summary>
public partial class ThrowItem2 : AbilityMonoBehaviour
{
    public BoplBody ItemPrefab;
    public Fix throwForce = (Fix)15;
    public PlayerInfo playerInfo = new PlayerInfo();
    public BoplBody grenadeBody;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        SpawnGrenade();
        if (grenadeBody != null) grenadeBody.velocity = Aim(info) * throwForce;
    }

    public void SpawnGrenade()
    {
        if (ItemPrefab == null) return;
        grenadeBody = FixTransform.InstantiateFixed(ItemPrefab, CasterPosition(playerInfo) + Aim(playerInfo));
        var item = grenadeBody.GetComponent<Item>();
        if (item != null) item.OwnerId = playerInfo.playerId;
    }
}

// Stand-in for the game's roll ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The roll: takes the slime's place as a rolling body (a BoplBody on this object) for duration; while rolling,
/// hits are taken by playerCollision (this object's PlayerCollision), and the player's physics tells whether it is on
/// the ground.
/// </summary>
public partial class Roll : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix speed = (Fix)14;
    public Fix duration = (Fix)1;
    public Fix timeActive;
    public PlayerInfo playerInfo = new PlayerInfo();
    public PlayerCollision playerCollision;
    public bool active;

    private BoplBody Body => GetComponent<BoplBody>() ?? gameObject.AddComponent<BoplBody>();

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        if (playerCollision == null) playerCollision = GetComponent<PlayerCollision>();
        if (playerCollision != null) playerCollision.playerIdHolder = info.slimeController;
        TakeOver(info);
        timeActive = Fix.Zero;
        Vec2 aim = Aim(info);
        Body.velocity = new Vec2(aim.x < Fix.Zero ? -speed : speed, Fix.Zero);
        active = true;
    }

    public void UpdateSim()
    {
        if (!active) return;
        timeActive += GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        RaycastInformation ground = DetPhysics.Get().RaycastToClosestRoundedRect(Body.position, Vec2.down, (Fix)0.6);
        var physics = playerInfo.slimeController != null ? playerInfo.slimeController.playerPhysics : null;
        if (physics != null) physics.grounded = ground;
        if (ground && Body.velocity.y < Fix.Zero)
        {
            Body.velocity = new Vec2(Body.velocity.x, Fix.Zero);
            Body.position = new Vec2(Body.position.x, ground.nearPos.y + Fix.Half);
        }
        if (timeActive >= duration) ExitAbility(default);
    }

    public void ExitAbility(AbilityExitInfo info)
    {
        if (!active) return;
        active = false;
        GiveBack(playerInfo, Body.position);
    }
}

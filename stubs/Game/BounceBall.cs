// Stand-in for the game's rock-form ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The rock form: takes the slime's place as a bouncing body (a BoplBody on this object) steered by the stick;
/// LateUpdateSim ages it and ends the form after maxDuration.
/// </summary>
public partial class BounceBall : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix maxDuration = (Fix)3;
    public Fix timeSinceActivation;
    public Fix steer = (Fix)10;
    public Fix bounce = (Fix)0.8;
    public PlayerInfo playerInfo = new PlayerInfo();
    public bool active;

    private BoplBody Body => GetComponent<BoplBody>() ?? gameObject.AddComponent<BoplBody>();

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        TakeOver(info);
        timeSinceActivation = Fix.Zero;
        Body.velocity = info.slimeController != null && info.slimeController.body != null ? info.slimeController.body.selfImposedVelocity : Vec2.zero;
        active = true;
    }

    public void UpdateSim()
    {
        if (!active) return;
        Fix dt = GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        var p = PlayerOf(playerInfo);
        if (p != null) Body.velocity = Body.velocity + new Vec2(p.Inputs.joystick.x * steer * dt, Fix.Zero);
        // kept out of platforms, and bounces off the one below
        var collider = GetComponent<IPhysicsCollider>();
        if (collider != null) DetPhysics.Get().MoveObjectOutOfWalls(collider);
        RaycastInformation ground = DetPhysics.Get().RaycastToClosestRoundedRect(Body.position, Vec2.down, Fix.Half + Fix.Max(Fix.Zero, -Body.velocity.y * dt));
        if (ground && Body.velocity.y < Fix.Zero) Body.velocity = new Vec2(Body.velocity.x, -Body.velocity.y * bounce);
    }

    public void LateUpdateSim()
    {
        if (!active) return;
        timeSinceActivation += GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        if (timeSinceActivation >= maxDuration) ExitAbility(default);
    }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        if (!active) return;
        active = false;
        GiveBack(playerInfo, Body.position);
    }
}

// Stand-in for the game's Drill ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The drill: takes the slime's place and digs along the aim. Inside a platform it speeds up by drillstr and never
/// goes slower than minUndergroundSpeed; outside it falls. Its hitbox sits drillOffset ahead, drillHitbox in size.
/// Ends after duration.
/// </summary>
public partial class Drill : AbilityMonoBehaviour, IAbilityComponent
{
    public Vec2 drillHitbox = new Vec2(Fix.Half, Fix.Half);
    public Vec2 drillOffset = new Vec2(Fix.One, Fix.Zero);
    public Fix drillstr = (Fix)30;
    public Fix minUndergroundSpeed = (Fix)8;
    public Fix duration = (Fix)3;
    public Fix timeActive;
    public Vec2 velocity;
    public DPhysicsBox hitbox;
    public PlayerInfo playerInfo = new PlayerInfo();
    public bool active;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        TakeOver(info);
        timeActive = Fix.Zero;
        velocity = Aim(info) * minUndergroundSpeed;
        active = true;
    }

    public void UpdateSim()
    {
        if (!active) return;
        Fix dt = GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        timeActive += dt;
        if (timeActive >= duration) { ExitAbility(default); return; }
        Vec2 aim = Aim(playerInfo);
        bool underground = DetPhysics.Get().PointCheckAllRoundedRects(Ft.position);
        if (underground)
        {
            velocity = velocity + aim * (drillstr * dt);
            Fix speed = Vec2.Magnitude(velocity);
            if (speed < minUndergroundSpeed) velocity = Vec2.NormalizedSafe(velocity == Vec2.zero ? aim : velocity) * minUndergroundSpeed;
        }
        else velocity = velocity + Vec2.down * (Constants.Gravity * dt);
        Ft.position = Ft.position + velocity * dt;
        if (velocity != Vec2.zero) Ft.right = Vec2.NormalizedSafe(velocity);
        if (hitbox == null) hitbox = GetComponentInChildren<DPhysicsBox>();
        if (hitbox != null && hitbox.gameObject != gameObject)
        {
            hitbox.startExtents = drillHitbox;
            hitbox.SetRelativePositionOfChildBody(drillOffset, Vec2.right);
        }
    }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        if (!active) return;
        active = false;
        GiveBack(playerInfo, Ft.position);
    }
}

// Stand-in for the game's MeteorSmash ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>
/// The meteor smash: takes the slime's place and charges while the button is held (Vibrate each step, or
/// Vibrate_fromAirStart when cast in the air) up to maxHoldTime; then Dash sends it down, and on landing a
/// Shockwave is spawned with groundForce/playerPushForce scaled by the charge.
/// </summary>
public partial class MeteorSmash : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix groundForce = (Fix)20;
    public Fix maxHoldTime = (Fix)1;
    public Fix playerPushForce = (Fix)20;
    public Fix shakeStr = Fix.One;
    public Fix dashSpeed = (Fix)40;
    public Shockwave ShockwavePrefab;
    public PlayerInfo playerInfo = new PlayerInfo();
    public Fix timePassed;
    public bool airStart;
    public bool charging;
    public bool dashing;
    public Fix vibration;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        var phys = info.slimeController != null ? info.slimeController.playerPhysics : null;
        airStart = phys != null && !phys.IsGrounded();
        TakeOver(info);
        timePassed = Fix.Zero;
        charging = true;
        dashing = false;
    }

    public void UpdateSim()
    {
        Fix dt = GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        if (charging)
        {
            timePassed += dt;
            if (airStart) Vibrate_fromAirStart(); else Vibrate();
            if (!ButtonHeld(playerInfo) || timePassed >= maxHoldTime) { charging = false; Dash(); }
            return;
        }
        if (!dashing) return;
        Fix step = dashSpeed * dt;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(Ft.position, Vec2.down, step + Fix.Half);
        if (!hit) { Ft.position = Ft.position + Vec2.down * step; return; }
        Ft.position = new Vec2(Ft.position.x, hit.nearPos.y + Fix.Half);
        dashing = false;
        if (ShockwavePrefab != null)
        {
            Fix charge = Fix.Clamp01(timePassed / maxHoldTime);
            var wave = FixTransform.InstantiateFixed(ShockwavePrefab, hit.nearPos);
            wave.defaultForce = playerPushForce * (Fix.Half + charge * Fix.Half);
            wave.platformForce = groundForce * (Fix.Half + charge * Fix.Half);
            wave.ownerId = playerInfo.playerId;
        }
        ExitAbility(default);
    }

    /// <summary>Charging shake (strength grows with the charge).</summary>
    public void Vibrate() { vibration = shakeStr * Fix.Clamp01(timePassed / maxHoldTime); }

    public void Vibrate_fromAirStart() { vibration = shakeStr * Fix.Clamp01(timePassed / maxHoldTime) * Fix.Half; }

    public void Dash() { dashing = true; }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        charging = dashing = false;
        GiveBack(playerInfo, Ft.position);
    }
}

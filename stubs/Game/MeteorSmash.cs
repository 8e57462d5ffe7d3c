// Stand-in for the game's MeteorSmash ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>
/// The meteor smash: takes the slime's place and charges while the button is held (Vibrate each step, or
/// Vibrate_fromAirStart when cast in the air) up to maxHoldTime or until the button is let go; then Dash slams it
/// down onto the platform below.
/// </summary>
public partial class MeteorSmash : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix groundForce = (Fix)20;
    public Fix maxHoldTime = (Fix)1;
    public Fix playerPushForce = (Fix)20;
    public Fix shakeStr = Fix.One;
    public Shockwave ShockwavePrefab;
    public PlayerInfo playerInfo = new PlayerInfo();
    public Fix timePassed;
    public bool airStart;
    public bool charging;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        var phys = info.slimeController != null ? info.slimeController.playerPhysics : null;
        airStart = phys != null && !phys.IsGrounded();
        TakeOver(info);
        timePassed = Fix.Zero;
        charging = true;
    }

    public void UpdateSim()
    {
        if (!charging) return;
        timePassed += GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        if (airStart) Vibrate_fromAirStart(); else Vibrate();
        if (!ButtonHeld(playerInfo) || timePassed >= maxHoldTime) { charging = false; Dash(); }
    }

    /// <summary>The charging shake, on the ground and from the air (the game shakes the view; nothing to do here).</summary>
    public void Vibrate() { }

    public void Vibrate_fromAirStart() { }

    /// <summary>
    /// The slam: straight down onto the platform below, where a copy of ShockwavePrefab strikes with
    /// playerPushForce/groundForce scaled by the charge and the slam shakes with shakeStr; then the slime comes back.
    /// </summary>
    public void Dash()
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(Ft.position, Vec2.down, (Fix)100);
        if (hit)
        {
            Ft.position = new Vec2(Ft.position.x, hit.nearPos.y + Fix.Half);
            Fix charge = Fix.Clamp01(timePassed / maxHoldTime);
            if (ShockwavePrefab != null)
            {
                var wave = FixTransform.InstantiateFixed(ShockwavePrefab, hit.nearPos);
                wave.defaultForce = playerPushForce * (Fix.Half + charge * Fix.Half);
                wave.platformForce = groundForce * (Fix.Half + charge * Fix.Half);
                wave.ownerId = playerInfo.playerId;
            }
        }
        ExitAbility(default);
    }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        charging = false;
        GiveBack(playerInfo, Ft.position);
    }
}

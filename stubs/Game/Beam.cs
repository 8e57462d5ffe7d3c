// Stand-in for the game's Beam ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>
/// The beam: takes the slime's place and fires a beam (a DetPhysics beam body) along the aim until maxTime
/// (maxTimeAir when cast in the air) has passed.
/// </summary>
public partial class Beam : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix maxTime = (Fix)1.5;
    public Fix maxTimeAir = (Fix)1;
    public PlayerInfo playerInfo = new PlayerInfo();
    public int beamIndex = -1;
    public Fix timeActive;
    public bool castOnGround;
    public bool active;
    public static readonly DetPhysics.BeamColors DefaultColors = new DetPhysics.BeamColors
    {
        white = UnityEngine.Color.white, yellow = new UnityEngine.Color(1f, 0.92f, 0.016f, 1f),
        orange = new UnityEngine.Color(1f, 0.5f, 0f), red = new UnityEngine.Color(1f, 0f, 0f, 1f)
    };

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        var phys = info.slimeController != null ? info.slimeController.playerPhysics : null;
        castOnGround = phys != null && phys.IsGrounded();
        TakeOver(info);
        beamIndex = DetPhysics.Get().AddBeam();
        timeActive = Fix.Zero;
        active = true;
        UpdateBeam();
    }

    public void UpdateSim()
    {
        if (!active) return;
        timeActive += GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        if (timeActive >= (castOnGround ? maxTime : maxTimeAir)) { ExitAbility(default); return; }
        UpdateBeam();
    }

    /// <summary>Sets this step's beam body (position, aim, scale, colours) and casts it.</summary>
    public void UpdateBeam()
    {
        if (beamIndex < 0) return;
        var det = DetPhysics.Get();
        det.beamBodies[beamIndex] = new DetPhysics.BeamBody
        {
            position = Ft.position, direction = Aim(playerInfo), scale = Ft.Scale, ownerId = playerInfo.playerId,
            colors = DefaultColors
        };
        det.RaycastBeam(beamIndex);
    }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        if (!active) return;
        active = false;
        DetPhysics.Get().RemoveBeam(beamIndex);
        beamIndex = -1;
        GiveBack(playerInfo, Ft.position);
    }
}

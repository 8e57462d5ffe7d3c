// Stand-in for the game's RocketEngine (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// A rocket engine stuck on a platform at an outline position: while on, it pushes the platform's body against the
/// surface normal with the force ForceAnim gives for the time since start, times the hitbox scale; after burnTime it
/// stops.
/// </summary>
public partial class RocketEngine : MonoBehaviour
{
    public AnimationCurveFixed ForceAnim = new AnimationCurveFixed(new Vec2(Fix.Zero, (Fix)40));
    public Fix LocalPlatformPosition;
    public Vec2 offset;
    public Fix radius = Fix.One;
    public Fix burnTime = (Fix)3;
    public Fix stopTime = (Fix)0.3;
    public bool isEngineOn;
    public bool inStoppingAnimation;
    public StickyRoundedRectangle srr;
    public BoplBody groundBody;
    public DPhysicsBox hitbox;
    public Fix timeSinceEngineStarted;

    public bool IsEngineOn() => isEngineOn;

    public void Attach(StickyRoundedRectangle platform, Vec2 at, int owner)
    {
        srr = platform;
        groundBody = platform.GetGroundBody();
        LocalPlatformPosition = platform.LocalPlayerPosFromPosition(at);
        if (hitbox == null) hitbox = GetComponent<DPhysicsBox>();
        isEngineOn = true;
        inStoppingAnimation = false;
        timeSinceEngineStarted = Fix.Zero;
    }

    public void UpdateSim()
    {
        if (!isEngineOn || srr == null || srr.IsDestroyed) return;
        Fix dt = Updater.simDeltaTime;
        timeSinceEngineStarted += dt;
        Vec2 pos = srr.PositionFromLocalPlayerPos(LocalPlatformPosition, Fix.Zero);
        Vec2 n = srr.currentNormal(pos);
        var ft = GetComponent<FixTransform>();
        if (ft != null) { ft.position = pos; ft.up = n; }
        if (timeSinceEngineStarted >= burnTime + stopTime) { isEngineOn = false; inStoppingAnimation = false; return; }
        if (timeSinceEngineStarted >= burnTime) { inStoppingAnimation = true; return; }
        if (groundBody == null || groundBody.IsDestroyed) return;
        Fix size = hitbox != null ? hitbox.Scale : Fix.One;
        groundBody.AddForceAtPosition(-n * (ForceAnim.Evaluate(timeSinceEngineStarted) * size), pos, ForceMode2D.Force);
    }
}

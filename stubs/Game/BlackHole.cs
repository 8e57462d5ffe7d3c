// Stand-in for the game's BlackHole (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// A black hole: its size grows towards targetSize (base size plus what it swallowed; recomputed each step by
/// updateTargetSize), it pulls bodies in and swallows what touches it (players die).
/// </summary>
public partial class BlackHole : MonoBehaviour
{
    public int OwnerId = -1;
    public Fix baseSize = (Fix)100;
    public Fix swallowed;
    public Fix targetSize;
    public Fix size = (Fix)100;
    public Fix growSpeed = (Fix)100;
    public Fix pullStrength = (Fix)20;

    public void updateTargetSize() { targetSize = baseSize + swallowed; }

    /// <summary>Size as a scale (100 = 1).</summary>
    public Fix ScaleFromSize => size / (Fix)100;

    public void UpdateSim(Fix simDeltaTime)
    {
        updateTargetSize();
        Fix step = growSpeed * simDeltaTime;
        size = size < targetSize ? Fix.Min(size + step, targetSize) : Fix.Max(size - step, targetSize);
        var ft = GetComponent<FixTransform>();
        if (ft == null) return;
        ft.Scale = ScaleFromSize;
        foreach (var c in GetComponents<PhysicsColliderBase>()) c.Scale = ScaleFromSize;
        foreach (var b in Object.FindObjectsOfType<BoplBody>())
        {
            if (b.GetComponent<StickyRoundedRectangle>() != null) continue;
            Vec2 d = ft.position - b.position;
            if (Vec2.SqrMagnitude(d) > (Fix)100) continue;
            b.velocity = b.velocity + Vec2.NormalizedSafe(d) * (pullStrength * ScaleFromSize * simDeltaTime);
        }
    }

    public void OnCollide(CollisionInformation collision)
    {
        var ft = collision.colliderPP.fixTrans;
        if (ft == null || ft.IsDestroyed || ft.GetComponent<StickyRoundedRectangle>() != null || ft.GetComponent<BlackHole>() != null) return;
        var pc = ft.GetComponent<PlayerCollision>();
        if (pc != null) { pc.killPlayer(OwnerId, false, true, CauseOfDeath.Other); swallowed += (Fix)20; return; }
        swallowed += (Fix)10;
        Updater.DestroyFix(ft.gameObject);
    }
}

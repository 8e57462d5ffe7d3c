// Stand-in for the game's Shockwave (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>On its first step pushes players (defaultForce) and platform bodies (platformForce) within radius away, then goes.</summary>
public partial class Shockwave : MonoBehaviour
{
    public Fix defaultForce = (Fix)20;
    public Fix platformForce = (Fix)20;
    public Fix radius = (Fix)4;
    public int ownerId = -1;

    public void UpdateSim()
    {
        var ft = GetComponent<FixTransform>();
        Vec2 at = ft != null ? ft.position : (Vec2)transform.position;
        foreach (var pb in Object.FindObjectsOfType<PlayerBody>())
        {
            var s = pb.GetComponent<SlimeController>();
            if (s != null && s.GetPlayerId() == ownerId) continue;
            Vec2 d = pb.position - at;
            if (Vec2.SqrMagnitude(d) <= radius * radius) pb.externalVelocity += Vec2.NormalizedSafe(d + Vec2.up * (Fix)0.1) * defaultForce;
        }
        foreach (var b in Object.FindObjectsOfType<BoplBody>())
        {
            Vec2 d = b.position - at;
            if (Vec2.SqrMagnitude(d) > radius * radius) continue;
            b.AddForce(Vec2.NormalizedSafe(d) * (b.GetComponent<StickyRoundedRectangle>() != null ? platformForce : defaultForce), ForceMode2D.Impulse);
        }
        Updater.DestroyFix(gameObject);
    }
}

// Stand-in for the game's ShakablePlatform (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>A platform that can shake for a while (the shake shows on the Unity transform only).</summary>
public partial class ShakablePlatform : MonoBehaviour
{
    public Fix shakeTimeLeft;
    public Fix shakeStrength;
    public int shakeAmount;

    public void AddShake(Fix duration, Fix strength, int shakeAmount, Material mat, AnimationCurveFixed curve)
    {
        shakeTimeLeft = Fix.Max(shakeTimeLeft, duration);
        shakeStrength = Fix.Max(shakeStrength, strength);
        this.shakeAmount = shakeAmount;
    }

    public void UpdateSim(Fix simDeltaTime)
    {
        if (shakeTimeLeft <= Fix.Zero) return;
        shakeTimeLeft -= simDeltaTime;
        if (shakeTimeLeft <= Fix.Zero) shakeStrength = Fix.Zero;
    }
}

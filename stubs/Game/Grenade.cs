// Stand-in for the game's Grenade (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>A thrown grenade's fuse: when selfDestructDelay runs out its GrenadeExplode detonates.</summary>
public partial class Grenade : MonoBehaviour
{
    public Fix selfDestructDelay = (Fix)2;
    public bool exploded;

    public void UpdateSim(Fix simDeltaTime)
    {
        if (exploded) return;
        selfDestructDelay -= simDeltaTime;
        if (selfDestructDelay > Fix.Zero) return;
        exploded = true;
        var ge = GetComponent<GrenadeExplode>();
        if (ge != null) ge.Detonate();
        else Updater.DestroyFix(gameObject);
    }
}

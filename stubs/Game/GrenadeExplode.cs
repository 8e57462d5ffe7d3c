// Stand-in for the game's GrenadeExplode (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

public partial class GrenadeExplode : MonoBehaviour
{
    public Explosion explosion;
    public bool detonated;

    /// <summary>Spawns the explosion where the grenade is, at the grenade's collider scale, and removes the grenade.</summary>
    public void Detonate()
    {
        if (detonated) return;
        detonated = true;
        Explosion.SpawnFrom(explosion, this);
    }
}

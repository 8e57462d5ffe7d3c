// Stand-in for the game's Mine (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>A mine: arms after a moment, then detonates when a player touches it.</summary>
public partial class Mine : MonoBehaviour
{
    public Explosion Explosion;
    public SpriteRenderer Light;
    public Fix armTime = (Fix)0.5;
    public Fix age;
    public bool detonated;

    public void UpdateSim(Fix simDeltaTime) { age += simDeltaTime; }

    public void OnCollide(CollisionInformation collision)
    {
        if (age >= armTime && collision.layer == LayerMask.NameToLayer("Player")) Detonate();
    }

    /// <summary>Spawns the explosion where the mine is, at the mine's collider scale, and removes the mine.</summary>
    public void Detonate()
    {
        if (detonated) return;
        detonated = true;
        Explosion.SpawnFrom(Explosion, this);
    }
}

// Stand-in for the game's Missile (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>A missile: speeds up along its heading (with a little wobble) and explodes on what it hits.</summary>
public partial class Missile : MonoBehaviour
{
    public Fix accel = (Fix)20;
    public Fix instabilityAccel = (Fix)2;
    public Fix minimumForwardsSpeed = (Fix)8;
    public Explosion onHitExplosionPrefab;
    public Fix age;
    public bool exploded;

    public void UpdateSim()
    {
        var body = GetComponent<BoplBody>();
        if (body == null || body.IsBeingHeld()) return;
        Fix dt = Updater.simDeltaTime;
        age += dt;
        Vec2 fwd = body.up;
        Vec2 side = Vec2.MulByI(fwd) * (instabilityAccel * Fix.Sin(age * (Fix)7));
        body.velocity = body.velocity + (fwd * accel + side) * dt;
        Fix along = Vec2.Dot(body.velocity, fwd);
        if (along < minimumForwardsSpeed) body.velocity = body.velocity + fwd * (minimumForwardsSpeed - along);
    }

    /// <summary>Explodes (at the missile's collider scale) on anything but its owner's own things.</summary>
    public void OnCollide(CollisionInformation collision)
    {
        if (exploded) return;
        var item = GetComponent<Item>();
        int owner = item != null ? item.OwnerId : -1;
        var other = collision.colliderPP.fixTrans;
        var holder = other != null ? other.GetComponent<IPlayerIdHolder>() : null;
        if (holder != null && holder.GetPlayerId() == owner && age < (Fix)0.2) return;
        exploded = true;
        var col = GetComponent<IPhysicsCollider>();
        var ft = GetComponent<FixTransform>();
        Explosion.Spawn(onHitExplosionPrefab, ft != null ? ft.position : (Vec2)transform.position, col != null ? col.Scale : Fix.One, owner);
        Updater.DestroyFix(gameObject);
    }
}

// Stand-in for the game's Explosion (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>A short-lived lethal area (its collider sits on the Explosion layer); pushes bodies away once.</summary>
public partial class Explosion : MonoBehaviour
{
    public int PlayerOwnerId = -1;
    public Fix lifetime = (Fix)0.25;
    public Fix age;
    public Fix force = (Fix)30;
    public bool pushed;

    public void Awake()
    {
        age = Fix.Zero;
        pushed = false;
    }

    public void UpdateSim(Fix simDeltaTime)
    {
        if (!pushed)
        {
            pushed = true;
            var ft = GetComponent<FixTransform>();
            var col = GetComponent<IPhysicsCollider>();
            if (ft != null && col != null)
            {
                RoundedRect me = col.GetShape();
                Fix reach = me.radius + Vec2.Magnitude(me.box.Extents);
                foreach (var b in Object.FindObjectsOfType<BoplBody>())
                {
                    Vec2 d = b.position - ft.position;
                    if (b.GetComponent<StickyRoundedRectangle>() != null || Vec2.SqrMagnitude(d) > reach * reach) continue;
                    b.AddForce(Vec2.NormalizedSafe(d) * force, ForceMode2D.Impulse);
                }
            }
        }
        age += simDeltaTime;
        if (age >= lifetime) Updater.DestroyFix(gameObject);
    }

    /// <summary>Spawns an explosion prefab at position, sized by scale, owned by ownerId.</summary>
    public static Explosion Spawn(Explosion prefab, Vec2 position, Fix scale, int ownerId)
    {
        if (prefab == null) return null;
        var e = FixTransform.InstantiateFixed(prefab, position);
        e.PlayerOwnerId = ownerId;
        var col = e.GetComponent<IPhysicsCollider>();
        if (col != null) col.Scale = scale;
        var ft = e.GetComponent<FixTransform>();
        if (ft != null) ft.Scale = scale;
        return e;
    }

    /// <summary>An item goes off: its explosion where it is, at its collider scale, owned by its owner; the item is removed.</summary>
    public static void SpawnFrom(Explosion prefab, MonoBehaviour item)
    {
        var owner = item.GetComponent<Item>();
        var col = item.GetComponent<IPhysicsCollider>();
        var ft = item.GetComponent<FixTransform>();
        Spawn(prefab, ft != null ? ft.position : (Vec2)item.transform.position, col != null ? col.Scale : Fix.One, owner != null ? owner.OwnerId : -1);
        Updater.DestroyFix(item.gameObject);
    }
}

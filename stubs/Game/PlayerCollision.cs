// Stand-in for the game's PlayerCollision (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>Kills its player when a lethal collider touches it.</summary>
public partial class PlayerCollision : MonoBehaviour
{
    public IPlayerIdHolder playerIdHolder;
    public bool isInvulnerable;
    public CauseOfDeath lastCauseOfDeath;

    public bool IsDestroyed => this == null;
    public bool IsInvulnerable => isInvulnerable;

    private IPlayerIdHolder Holder => playerIdHolder ?? (playerIdHolder = GetComponent<IPlayerIdHolder>() ?? PhysicsColliderBase.FindInParents<SlimeController>(transform));

    /// <summary>Layers whose colliders kill a player on touch (water kills through its KillZone).</summary>
    public static bool IsLethal(int layer)
        => layer == LayerMask.NameToLayer("LethalTerrain") || layer == LayerMask.NameToLayer("Explosion")
        || layer == LayerMask.NameToLayer("weapon") || layer == LayerMask.NameToLayer("Projectile");

    public void OnCollide(CollisionInformation collision) { KillPlayerOnCollision(collision); }

    /// <summary>Kills the player if the other collider is lethal (a player's own spike is not); returns whether it did.</summary>
    public bool KillPlayerOnCollision(CollisionInformation collision)
    {
        if (IsDestroyed || isInvulnerable || !IsLethal(collision.layer)) return false;
        int killer = -1;
        var ft = collision.colliderPP.fixTrans;
        if (ft != null)
        {
            var spike = ft.GetComponent<SpikeAttack>();
            if (spike != null && Holder != null && spike.ownerId == Holder.GetPlayerId()) return false;
            var holder = ft.GetComponent<IPlayerIdHolder>();
            var item = ft.GetComponent<Item>();
            killer = holder != null ? holder.GetPlayerId() : item != null ? item.OwnerId : -1;
        }
        var cause = collision.layer == LayerMask.NameToLayer("Explosion") ? CauseOfDeath.Exploded : CauseOfDeath.Other;
        return killPlayer(killer, false, true, cause);
    }

    /// <summary>
    /// Kills the player: an extra life is used up instead if there is one; otherwise the player (or clone) count
    /// drops, the slime drops its last ability and is destroyed. Returns whether the kill happened.
    /// </summary>
    public bool killPlayer(int killerId, bool a, bool b, CauseOfDeath causeOfDeath)
    {
        if (IsDestroyed || isInvulnerable) return false;
        var slime = GetComponent<SlimeController>();
        if (slime == null && Holder is SlimeController hs) slime = hs;
        int id = Holder != null ? Holder.GetPlayerId() : -1;
        var player = PlayerHandler.Get().GetPlayer(id);
        if (player != null && !player.IsAlive) return false;
        lastCauseOfDeath = causeOfDeath;
        if (player != null && player.ExtraLife > 0)
        {
            player.ExtraLife--;
            return true;
        }
        if (player != null)
        {
            player.playersAndClonesStillAlive--;
            if (player.playersAndClonesStillAlive <= 0) player.IsAlive = false;
        }
        if (slime != null && !slime.IsDestroyed)
        {
            var active = slime.isInAbility && slime.activeAbility != null ? slime.activeAbility.GetComponent<IAbilityComponent>() : null;
            if (active != null)
                active.ExitAbility(new AbilityExitInfo { isDead = true, killerId = killerId, position = player != null ? player.Position : Vec2.zero, causeOfDeath = causeOfDeath });
            slime.DropAbilities();
            slime.isDead = true;
            Updater.DestroyFix(slime.gameObject);
        }
        return true;
    }
}

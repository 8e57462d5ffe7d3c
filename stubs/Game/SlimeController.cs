// Stand-in for the game's SlimeController (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The player's slime. OldUpdate (called by Updater.TickSimulation) runs one step: cooldown timers count up towards
/// each ability's cooldown, the movement runs from the player's input (none while suppressInput, in a ragdoll or in
/// an ability), and a held ability button casts that slot's ability when its timer has reached the cooldown and the
/// ability is castable (InstantAbility: IsCastable, then EnterAbility).
/// </summary>
public partial class SlimeController : MonoBehaviour, IPlayerIdHolder
{
    public int playerId;
    public PlayerBody body;
    public PlayerPhysics playerPhysics;
    public bool suppressInput;
    public bool hasSpawned = true;
    public bool isDead;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public Fix[] abilityCooldownTimers = new Fix[3];
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[3];
    public SpriteRenderer spriteRen;
    public bool isInAbility;
    public int nextAbiltityToChangeOnPickup;
    /// <summary>The ability that has taken the slime's place (while isInAbility).</summary>
    public AbilityMonoBehaviour activeAbility;
    public Fix ragdollTimeLeft;
    /// <summary>Abilities removed by DropAbilities (what the game would leave behind as a pickup).</summary>
    public List<AbilityMonoBehaviour> droppedAbilities = new List<AbilityMonoBehaviour>();

    public bool IsDestroyed => this == null;
    public bool HasSpawned => hasSpawned;

    public int GetPlayerId() => playerId;

    public Material GetPlayerMaterial() => spriteRen != null ? spriteRen.sharedMaterial : null;

    public PlayerCollision GetActivePlayerCollision()
    {
        if (isInAbility && activeAbility != null && !activeAbility.IsDestroyed)
        {
            var pc = activeAbility.GetComponent<PlayerCollision>();
            if (pc != null) return pc;
        }
        return GetComponent<PlayerCollision>();
    }

    public void OldUpdate(Fix simDeltaTime)
    {
        if (IsDestroyed || isDead) return;
        if (body == null) body = GetComponent<PlayerBody>();
        if (playerPhysics == null) playerPhysics = GetComponent<PlayerPhysics>();
        Player player = PlayerHandler.Get().GetPlayer(playerId);
        Fix dt = GameTime.FixedDeltaTime(playerId, simDeltaTime);

        for (int i = 0; i < abilities.Count && i < abilityCooldownTimers.Length; i++)
        {
            var a = abilities[i];
            if (a != null && !a.IsDestroyed && abilityCooldownTimers[i] < a.GetCooldown()) abilityCooldownTimers[i] += dt;
        }

        if (ragdollTimeLeft > Fix.Zero) ragdollTimeLeft -= dt;
        if (isInAbility || dt == Fix.Zero) return;

        bool control = !suppressInput && ragdollTimeLeft <= Fix.Zero && player != null && player.IsAlive;
        if (playerPhysics != null) playerPhysics.UpdatePhysics(control ? player.Inputs : null, dt);
        if (!control) return;

        for (int i = 0; i < abilities.Count && i < abilityCooldownTimers.Length; i++)
        {
            if (!player.AbilityButtonIsDown(i)) continue;
            var a = abilities[i];
            if (a == null || a.IsDestroyed || abilityCooldownTimers[i] < a.GetCooldown() || !a.CanCast(player)) continue;
            abilityCooldownTimers[i] = Fix.Zero;
            a.Cast(new PlayerInfo { playerId = playerId, slimeController = this, AbilityButtonUsedIndex012 = i });
            break;
        }
    }

    /// <summary>
    /// On death: the ability in the last slot that has a ready indicator (from Settings.NumberOfAbilities - 1 down)
    /// leaves the bar.
    /// </summary>
    public void DropAbilities()
    {
        int i = Settings.Get().NumberOfAbilities - 1;
        while (i >= 0 && (i >= AbilityReadyIndicators.Length || AbilityReadyIndicators[i] == null)) i--;
        if (i < 0 || i >= abilities.Count || abilities[i] == null) return;
        droppedAbilities.Add(abilities[i]);
        abilities.RemoveAt(i);
    }

    /// <summary>Throws the slime: the force is added, input is off for the duration.</summary>
    public void ApplyRagDoll(Fix duration, Vec2 force, bool a, bool b, MagnetGun magnet = null)
    {
        ragdollTimeLeft = Fix.Max(ragdollTimeLeft, duration);
        if (body != null) body.externalVelocity += force;
        if (playerPhysics != null) playerPhysics.UnGround(true, true);
    }

    /// <summary>A magnet gun grabs this slime.</summary>
    public void MagnetSteal(MagnetGun magnet)
    {
        ragdollTimeLeft = Fix.Max(ragdollTimeLeft, GameTime.FixedTimeStep * (Fix)2);
    }
}

/*
 * Adjusts a player's SlimeController update for the self-stab states. The self-stab ability is
 * disabled once used, input is blocked and cooldowns are frozen during the stab phase, jumping is
 * cut while dying, and berserk cooldowns run faster. Everything changed for the call is recorded
 * in Saved and undone in the Finalizer, so the effects last for a single OldUpdate.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    [HarmonyPatch(typeof(SlimeController), "OldUpdate")]
    internal static class Patch_SlimeController_SelfStab
    {
        private struct Saved
        {
            public bool      Unlock;
            public Player.InputProfile Inputs;
            public bool      JumpDown;
            public bool      JumpThisFrame;
            public Fix[]     Frozen;
            public Fix[]     Timers;
        }

        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> timersRef
            = AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");

        private static readonly AccessTools.FieldRef<SlimeController, bool> inAbilityRef
            = AccessTools.FieldRefAccess<SlimeController, bool>("isInAbility");

        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef
            = AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");

        private static readonly AccessTools.FieldRef<Player, Player.InputProfile> inputsRef
            = AccessTools.FieldRefAccess<Player, Player.InputProfile>("Inputs");

        /// <summary>
        /// The steps run in order. A player without a slot still gets the used-ability lockout, but
        /// not the stab, dying or berserk handling.
        /// </summary>
        private static void Prefix(SlimeController __instance, Fix simDeltaTime, out Saved __state)
        {
            __state = default;
            if (!SelfStabManager.Active) return;

            int id = __instance.GetPlayerId();

            var timers    = timersRef.Invoke(__instance);
            var abilities = abilitiesRef.Invoke(__instance);

            if (SelfStabManager.IsUsed(id) && timers != null && abilities != null)
            {
                for (int i = 0; i < abilities.Count && i < timers.Length; i++)
                {
                    var ability = abilities[i];
                    if (ability == null || ability.IsDestroyed) continue;
                    if (ability.GetComponent<SelfStabMark>() == null) continue;

                    // Instant abilities get a cooldown of at least 10000, and the timer for each
                    // marked ability is set back to zero.
                    if (ability is InstantAbility instant && instant.GetCooldown() < (Fix)10000L)
                        instant.SetCoolDown((Fix)10000L);
                    timers[i] = Fix.Zero;
                }
            }

            var slot = SelfStabManager.Find(id);
            if (slot == null) return;

            // Stab phase blocks input and freezes cooldown timers for the length of this update.
            if (slot.Phase == SelfStabManager.Phase.Stab)
            {
                // Saplama sırasında oyuncu girdisi bastırılır.
                if (!__instance.suppressInput)
                {
                    // Unlock records that this patch set the flag, so the finalizer only clears
                    // suppression it added itself.
                    __instance.suppressInput = true;
                    __state.Unlock           = true;
                }
                SelfStabManager.ApplyAirSlow(slot);

                if (timers != null)
                {
                    // Bekleme süreleri dondurulur; yetenek bu sürede yeniden
                    // hazır duruma gelmemeli.
                    __state.Frozen = (Fix[])timers.Clone();
                    // The clone keeps the values from before the update, and Timers keeps the live
                    // array. The finalizer lowers any timer that rose back to its saved value and
                    // keeps any that fell.
                    __state.Timers = timers;
                }
            }

            if (SelfStabManager.IsDying(id))
            {
                var player = PlayerHandler.Get().GetPlayer(id);
                var inputs = player != null ? inputsRef.Invoke(player) : null;
                if (inputs != null)
                {
                    // The jump flags are saved and then cleared for this update only. The
                    // finalizer writes back the saved values afterwards.
                    __state.Inputs        = inputs;
                    __state.JumpDown      = inputs.jumpButton_IS_DOWN;
                    __state.JumpThisFrame = inputs.jumpButton_DOWN_THIS_FRAME;
                    inputs.jumpButton_IS_DOWN        = false;
                    inputs.jumpButton_DOWN_THIS_FRAME = false;
                }
            }

            // Berserk: bekleme süreleri çarpana göre ek olarak ilerletilir.
            Fix factor = SelfStabManager.CooldownFactor(id) - Fix.One;
            // The bonus is skipped while an ability is running or game time is stopped.
            if (factor == Fix.Zero || inAbilityRef.Invoke(__instance)
                || GameTime.IsTimeStopped() || timers == null || abilities == null) return;

            Fix extra = GameTime.FixedDeltaTime(id, simDeltaTime) * factor;
            for (int i = 0; i < timers.Length && i < abilities.Count; i++)
            {
                if (abilities[i] != null && !abilities[i].IsDestroyed
                    && timers[i] < abilities[i].GetCooldown())
                    timers[i] = Fix.Max(Fix.Zero, timers[i] + extra);
            }
        }

        /// <summary>
        /// Undoes each change the prefix recorded, and only those, then rethrows any exception from
        /// OldUpdate by returning it.
        /// </summary>
        private static Exception Finalizer(SlimeController __instance, Saved __state, Exception __exception)
        {
            if (__state.Unlock)              __instance.suppressInput = false;
            if (__state.Frozen != null && __state.Timers != null)
            {
                for (int i = 0; i < __state.Timers.Length && i < __state.Frozen.Length; i++)
                    if (__state.Timers[i] > __state.Frozen[i])
                        __state.Timers[i] = __state.Frozen[i];
            }
            if (__state.Inputs != null)
            {
                __state.Inputs.jumpButton_IS_DOWN         = __state.JumpDown;
                __state.Inputs.jumpButton_DOWN_THIS_FRAME = __state.JumpThisFrame;
            }
            return __exception;
        }
    }
}

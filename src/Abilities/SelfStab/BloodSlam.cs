/*
 * Strengthens a berserk player's meteor slam in proportion to how long it was held. Around
 * MeteorSmash.Dash, the prefix saves the ground, push and shake forces and the shockwave prefab's
 * forces and radius into a Saved struct, scales them by the power, and sets the hold time to full.
 * The postfix hands the power to BloodSlam.Hit. The finalizer puts every saved value back even
 * when Dash throws. A second patch calls BloodSlam.Charged after either vibrate method for berserk
 * players.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    [HarmonyPatch(typeof(MeteorSmash), "Dash")]
    internal static class Patch_MeteorSmash_Full
    {
        internal static readonly AccessTools.FieldRef<MeteorSmash, PlayerInfo> InfoRef =
            AccessTools.FieldRefAccess<MeteorSmash, PlayerInfo>("playerInfo");
        internal static readonly AccessTools.FieldRef<MeteorSmash, Fix> TimeRef =
            AccessTools.FieldRefAccess<MeteorSmash, Fix>("timePassed");

        internal static Fix PowerOf(MeteorSmash slam)
        {
            // Hold fraction clamped to 0..1; the divisor is floored at 0.01, so a zero maxHoldTime
            // cannot cause a division by zero.
            Fix held = Fix.Clamp01(TimeRef(slam) / Fix.Max(slam.maxHoldTime, (Fix)0.01));
            // Rises linearly from 1 with no hold to SlamMaxBoost at full hold; e.g. half held with
            // a boost of 3 gives 1 + 0.5 × 2 = 2.
            return Fix.One + held * (SelfStabTuning.SlamMaxBoost - Fix.One);
        }

        /// <summary>
        /// High priority, so the boosted values are already in the fields when lower-priority
        /// prefixes and Dash read them.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(MeteorSmash __instance, out Saved __state)
        {
            // The default has Active false, so the postfix and finalizer leave the instance
            // untouched for non-berserk players.
            __state = default;
            if (!SelfStabManager.Any || !SelfStabManager.IsBerserk(InfoRef(__instance).playerId)) return;

            Fix power = PowerOf(__instance);
            __state = new Saved
            {
                Active = true,
                Power = power,
                Ground = __instance.groundForce,
                Push = __instance.playerPushForce,
                Shake = __instance.shakeStr,
            };

            // The boost has to be in these fields before Dash runs; the
            // finalizer puts the saved values back afterwards.
            __instance.groundForce = __state.Ground * power;
            __instance.playerPushForce = __state.Push * power;
            __instance.shakeStr = __state.Shake * power;

            // The prefab's values are saved as well, because changes to a prefab carry into every
            // shockwave spawned from it later unless the finalizer restores them.
            Shockwave wave = __instance.ShockwavePrefab;
            if (wave != null)
            {
                __state.WaveDefault = wave.defaultForce;
                __state.WavePlatform = wave.platformForce;
                __state.WaveRadius = wave.radius;
                wave.defaultForce = __state.WaveDefault * power;
                wave.platformForce = __state.WavePlatform * power;
                // The radius grows at half the rate of the forces; e.g. power 2 gives radius × (1
                // + 1 × 0.5) = 1.5.
                wave.radius = __state.WaveRadius * (Fix.One + (power - Fix.One) * (Fix)0.5);
            }

            // Releasing the hold early still lands at full charge.
            if (TimeRef(__instance) < __instance.maxHoldTime)
                TimeRef(__instance) = __instance.maxHoldTime;

            // Counted and recorded in the prefix, before Dash runs.
            BloodSlam.Hits++;
            BloodSlam.LastPower = (float)power;
        }

        private static void Postfix(MeteorSmash __instance, Saved __state)
        {
            if (__state.Active)
                BloodSlam.Hit(__instance, (float)__state.Power);
        }

        /// <summary>
        /// Low priority runs this finalizer after higher-priority ones, so the restore comes last.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static Exception Finalizer(MeteorSmash __instance, Saved __state, Exception __exception)
        {
            // Returning __exception unchanged lets any exception from Dash propagate as before.
            if (!__state.Active) return __exception;
            __instance.groundForce = __state.Ground;
            __instance.playerPushForce = __state.Push;
            __instance.shakeStr = __state.Shake;
            Shockwave wave = __instance.ShockwavePrefab;
            if (wave != null)
            {
                wave.defaultForce = __state.WaveDefault;
                wave.platformForce = __state.WavePlatform;
                wave.radius = __state.WaveRadius;
            }
            return __exception;
        }

        /// <summary>
        /// A per-call copy of the original values, carried from the prefix to the postfix and
        /// finalizer through Harmony's __state.
        /// </summary>
        private struct Saved
        {
            public bool Active;
            public Fix Power;
            public Fix Ground;
            public Fix Push;
            public Fix Shake;
            public Fix WaveDefault;
            public Fix WavePlatform;
            public Fix WaveRadius;
        }
    }

    [HarmonyPatch]
    internal static class Patch_MeteorSmash_Charged
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both vibrate variants are patched so charging from the ground or from the air
            // reaches Charged.
            yield return AccessTools.Method(typeof(MeteorSmash), "Vibrate");
            yield return AccessTools.Method(typeof(MeteorSmash), "Vibrate_fromAirStart");
        }

        private static void Postfix(MeteorSmash __instance)
        {
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(Patch_MeteorSmash_Full.InfoRef(__instance).playerId)) return;
            BloodSlam.Charged(__instance);
        }
    }
}

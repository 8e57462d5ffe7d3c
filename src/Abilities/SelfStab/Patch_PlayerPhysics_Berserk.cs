/*
 * Temporarily rescales a player's movement and jump values while the movement methods run, then
 * restores them. The scale combines the player's speed and jump factors with any slow field at the
 * body's position. A separate Jump postfix plays the berserk jump effect.
 */
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    [HarmonyPatch]
    internal static class Patch_PlayerPhysics_Berserk
    {
        private struct Saved
        {
            public bool  Active;
            public Fix   Speed, Accel, AirAccel, Jump;
        }

        private static readonly AccessTools.FieldRef<PlayerPhysics, IPlayerIdHolder> idRef
            = AccessTools.FieldRefAccess<PlayerPhysics, IPlayerIdHolder>("playerIdHolder");

        private static readonly AccessTools.FieldRef<PlayerPhysics, PlayerBody> bodyRef
            = AccessTools.FieldRefAccess<PlayerPhysics, PlayerBody>("body");

        /// <summary>
        /// The one Prefix and Finalizer pair below is attached to all four of these methods.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerPhysics), "Move");
            yield return AccessTools.Method(typeof(PlayerPhysics), "MachoMove");
            yield return AccessTools.Method(typeof(PlayerPhysics), "AirealMovement");
            yield return AccessTools.Method(typeof(PlayerPhysics), "Jump");
        }

        // Hareket okunmadan önce değerler geçici olarak ölçeklenir, sonra
        // eski değerler geri konur.
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static void Prefix(PlayerPhysics __instance, out Saved __state)
        {
            __state = default;
            // When this is false, Active stays false and the finalizer leaves the fields alone.
            if (!SelfStabManager.AffectsMovement) return;

            var holder = idRef.Invoke(__instance);
            if (holder == null) return;
            int id = holder.GetPlayerId();

            Fix speed  = SelfStabManager.SpeedFactor(id);
            Fix jump   = SelfStabManager.JumpFactor(id);

            var body = bodyRef.Invoke(__instance);
            // Slow fields multiply the speed factor. For example, a speed factor of 1.2 inside a
            // 0.5 slow field gives 0.6.
            if (body != null) speed *= SelfStabManager.SlowFactorAt(id, body.position);
            // With both factors at exactly one nothing is saved or changed.
            if (speed == Fix.One && jump == Fix.One) return;

            __state = new Saved
            {
                Active   = true,
                Speed    = __instance.Speed,
                Accel    = __instance.accel,
                AirAccel = __instance.airAccel,
                Jump     = __instance.jumpStrength
            };

            // Yer ivmesi yalnızca artırılır, yavaşlatmada azaltılmaz.
            __instance.Speed        = __instance.Speed * speed;
            // Max keeps ground acceleration from dropping: a speed of 0.6 leaves accel unchanged,
            // while 1.5 multiplies it by 1.5. Air acceleration follows the speed factor either
            // way.
            __instance.accel        = __instance.accel * Fix.Max(speed, Fix.One);
            __instance.airAccel     = __instance.airAccel * speed;
            __instance.jumpStrength = __instance.jumpStrength * jump;
        }

        /// <summary>
        /// Lower priority than the prefix's, so it restores after normal-priority finalizers have
        /// run on the scaled values.
        /// </summary>
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static System.Exception Finalizer(PlayerPhysics __instance, Saved __state, System.Exception __exception)
        {
            if (__state.Active)
            {
                __instance.Speed        = __state.Speed;
                __instance.accel        = __state.Accel;
                __instance.airAccel     = __state.AirAccel;
                __instance.jumpStrength = __state.Jump;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerPhysics), "Jump")]
    internal static class Patch_PlayerPhysics_BerserkJumpFx
    {
        private static readonly AccessTools.FieldRef<PlayerPhysics, IPlayerIdHolder> idRef
            = AccessTools.FieldRefAccess<PlayerPhysics, IPlayerIdHolder>("playerIdHolder");

        private static void Postfix(PlayerPhysics __instance)
        {
            if (!SelfStabManager.Any) return;
            var holder = idRef.Invoke(__instance);
            if (holder == null) return;

            // The effect plays only for a player whose slot is in the Berserk phase. A slot
            // without a Look is skipped.
            var slot = SelfStabManager.Find(holder.GetPlayerId());
            if (slot != null && slot.Phase == SelfStabManager.Phase.Berserk)
                slot.Look?.OnJump();
        }
    }
}

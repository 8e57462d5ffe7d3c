/*
 * Harmony patches that change how the game treats players whom SelfStabManager reports as berserk,
 * and how it treats black holes and missiles tagged with the BloodBlackHole or BloodMissile marker
 * components. A berserk player's Roll that touches a kill zone, or that dips just below the water
 * line while grounded, is passed to BloodRoll.Water instead of dying. A Roll sunk deeper than
 * RollWaterDepth exits its ability when its RollSafety is valid. Clap and spark-shot patches tag
 * the objects a berserk player fires, and later patches read those tags to enlarge black holes,
 * spare the owner during grace and speed up missiles. Prefix/Finalizer pairs save fields and
 * restore them after the original runs, even when it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Returning false from the prefix skips KillZone.OnCollide, so the roll is not killed;
    /// returning true keeps the normal behaviour.
    /// </summary>
    [HarmonyPatch(typeof(KillZone), "OnCollide")]
    internal static class Patch_KillZone_BerserkRoll
    {
        private static readonly AccessTools.FieldRef<Roll, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<Roll, PlayerInfo>("playerInfo");

        private static bool Prefix(KillZone __instance, CollisionInformation collision)
        {
            // Only collisions on the player layer are considered; every other collision runs the
            // original handler.
            if (!SelfStabManager.Any || collision.layer != BerserkLayers.Player) return true;
            FixTransform ft = collision.colliderPP.fixTrans;
            if (ft == null || ft.IsDestroyed) return true;
            Roll roll = ft.GetComponent<Roll>();
            // An inactive roll, or one owned by a player who is not berserk, still gets the normal
            // kill.
            if (roll == null || !roll.gameObject.activeInHierarchy || !SelfStabManager.IsBerserk(infoRef(roll).playerId)) return true;

            // BloodRoll.Water receives the kill zone that was touched, and the original collision
            // handler is then skipped.
            BloodRoll.Water(roll, __instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(DestroyIfOutsideSceneBounds), "UpdateSim")]
    internal static class Patch_SceneBounds_BerserkRoll
    {
        private static readonly AccessTools.FieldRef<DestroyIfOutsideSceneBounds, FixTransform> ftRef =
            AccessTools.FieldRefAccess<DestroyIfOutsideSceneBounds, FixTransform>("fixTrans");
        private static readonly AccessTools.FieldRef<Roll, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<Roll, PlayerInfo>("playerInfo");

        /// <summary>
        /// Position is checked against three bands around SceneBounds.WaterHeight; with a water
        /// height of 0 and a depth of 2, a roll at y 1 runs the original, y -1 is the shallow band
        /// and y -3 is deep.
        /// </summary>
        private static bool Prefix(DestroyIfOutsideSceneBounds __instance)
        {
            // Space levels never get this handling.
            if (!SelfStabManager.Any || Constants.isSpaceLevel) return true;
            FixTransform ft = ftRef(__instance);
            if (ft == null || ft.position.y >= SceneBounds.WaterHeight) return true;

            // The deep case does not check berserk status; it only needs an active roll whose
            // RollSafety is valid.
            if (ft.position.y < SceneBounds.WaterHeight - SelfStabTuning.RollWaterDepth)
            {
                Roll victim = __instance.GetComponent<Roll>();
                RollSafety rsLost = victim != null ? victim.GetComponent<RollSafety>() : null;
                if (victim == null || rsLost == null || !rsLost.Valid || !victim.gameObject.activeInHierarchy) return true;
                // Exiting the ability and returning false skips the out-of-bounds destroy for this
                // tick.
                victim.ExitAbility(default(AbilityExitInfo));
                return false;
            }

            Roll roll = __instance.GetComponent<Roll>();
            if (roll == null || !roll.gameObject.activeInHierarchy || !SelfStabManager.IsBerserk(infoRef(roll).playerId)) return true;

            PlayerPhysics pp = BerserkRefs.RollPhysics(roll);
            // A grounded berserk roll in the shallow band gets the water treatment with no kill
            // zone attached.
            if (pp != null && pp.IsGrounded()) { BloodRoll.Water(roll, null); return false; }

            // An airborne berserk roll in the shallow band exits its ability only when RollSafety
            // is valid; otherwise the original destroy runs.
            RollSafety rs = roll.GetComponent<RollSafety>();
            if (rs == null || !rs.Valid) return true;
            roll.ExitAbility(default(AbilityExitInfo));
            return false;
        }
    }

    [HarmonyPatch(typeof(BlackHoleClap), "FireCommon")]
    internal static class Patch_BlackHoleClap_Big
    {
        private static readonly AccessTools.FieldRef<BlackHoleClap, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<BlackHoleClap, PlayerInfo>("playerInfo");
        private static readonly AccessTools.FieldRef<BlackHoleClap, Vec2> offsetRef =
            AccessTools.FieldRefAccess<BlackHoleClap, Vec2>("blackholeOffset");
        /// <summary>
        /// updateTargetSize is private, so it is invoked by reflection to let
        /// Patch_BlackHole_BigSize apply its bonus to freshly tagged holes.
        /// </summary>
        internal static readonly System.Reflection.MethodInfo UpdateTarget =
            AccessTools.Method(typeof(BlackHole), "updateTargetSize");

        /// <summary>
        /// Before is non-null only when the prefix scaled the offset, so it also serves as the flag
        /// that the finalizer and postfix check.
        /// </summary>
        private struct Saved { public HashSet<BlackHole> Before; public Vec2 Offset; }

        private static void Prefix(BlackHoleClap __instance, out Saved __state)
        {
            __state = default(Saved);
            if (!SelfStabManager.Any || !SelfStabManager.IsBerserk(infoRef(__instance).playerId)) return;

            // Snapshotting every existing BlackHole lets the postfix tell which holes FireCommon
            // created.
            __state = new Saved {
                Before = new HashSet<BlackHole>(UnityEngine.Object.FindObjectsOfType<BlackHole>()),
                Offset = offsetRef(__instance)
            };
            // The spawn offset is multiplied by BlackHoleStartSize; a factor of 2 places the hole
            // twice as far from the player.
            offsetRef(__instance) = __state.Offset * SelfStabTuning.BlackHoleStartSize;
        }

        private static Exception Finalizer(BlackHoleClap __instance, Saved __state, Exception __exception)
        {
            // The finalizer runs whether or not FireCommon threw, so the offset is back to normal
            // before the next clap; returning __exception passes any error on unchanged.
            if (__state.Before != null) offsetRef(__instance) = __state.Offset;
            return __exception;
        }

        private static void Postfix(BlackHoleClap __instance, Saved __state)
        {
            HashSet<BlackHole> before = __state.Before;
            if (before == null) return;

            int owner = infoRef(__instance).playerId;
            BlackHole[] now = UnityEngine.Object.FindObjectsOfType<BlackHole>();
            for (int i = 0; i < now.Length; i++)
            {
                BlackHole bh = now[i];
                // A hole counts as new only if it is missing from the snapshot and owned by the
                // clapping player.
                if (bh == null || before.Contains(bh) || bh.OwnerId != owner) continue;
                if (bh.GetComponent<BloodBlackHole>() != null) continue;

                // The marker is stamped with the current simulation tick at creation.
                bh.gameObject.AddComponent<BloodBlackHole>().SpawnTick = Updater.SimulationTicks;
                UpdateTarget.Invoke(bh, null);
            }
        }
    }

    [HarmonyPatch(typeof(BlackHole), "updateTargetSize")]
    internal static class Patch_BlackHole_BigSize
    {
        internal static readonly AccessTools.FieldRef<BlackHole, Fix> TargetRef =
            AccessTools.FieldRefAccess<BlackHole, Fix>("targetSize");

        private static void Postfix(BlackHole __instance)
        {
            if (!BloodBlackHole.Any || __instance.GetComponent<BloodBlackHole>() == null) return;

            // The bonus is 100 × (BlackHoleStartSize − 1) on top of the original target, so a
            // factor of 1 adds nothing and 1.5 adds 50; it is re-added on every call because the
            // original recomputes the target.
            TargetRef(__instance) += (Fix)100L * (SelfStabTuning.BlackHoleStartSize - Fix.One);
        }
    }

    [HarmonyPatch(typeof(BlackHole), "OnCollide")]
    internal static class Patch_BlackHole_OwnerGrace
    {
        /// <summary>
        /// While the hole is InGrace, player-layer contacts with its own owner skip the original
        /// OnCollide; contacts with other players, or with colliders lacking IPlayerIdHolder, run
        /// it normally.
        /// </summary>
        private static bool Prefix(BlackHole __instance, CollisionInformation collision)
        {
            if (!BloodBlackHole.Any || collision.layer != BerserkLayers.Player) return true;
            BloodBlackHole bloodHole = __instance.GetComponent<BloodBlackHole>();
            if (bloodHole == null || !bloodHole.InGrace) return true;

            FixTransform ft = collision.colliderPP.fixTrans;
            IPlayerIdHolder who = ft != null && !ft.IsDestroyed ? ft.GetComponent<IPlayerIdHolder>() : null;
            return who == null || who.GetPlayerId() != __instance.OwnerId;
        }
    }

    [HarmonyPatch(typeof(SparkShot), "Fire")]
    internal static class Patch_SparkShot_Fast
    {
        private static readonly AccessTools.FieldRef<SparkShot, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<SparkShot, PlayerInfo>("playerInfo");
        private static readonly AccessTools.FieldRef<SparkShot, BoplBody> bodyRef =
            AccessTools.FieldRefAccess<SparkShot, BoplBody>("sparkBody");

        /// <summary>
        /// As a postfix it runs after Fire has created sparkBody; an existing BloodMissile marker
        /// stops a body from being scaled twice.
        /// </summary>
        private static void Postfix(SparkShot __instance)
        {
            if (!SelfStabManager.Any || !SelfStabManager.IsBerserk(infoRef(__instance).playerId)) return;
            BoplBody body = bodyRef(__instance);
            if (body == null || body.IsDestroyed || body.GetComponent<BloodMissile>() != null) return;

            body.StartVelocity = body.StartVelocity * SelfStabTuning.MissileSpeed;
            body.gameObject.AddComponent<BloodMissile>();
        }
    }

    /// <summary>
    /// The high-priority prefix scales the fields and the low-priority finalizer restores them, so
    /// the boost exists only during this UpdateSim and never compounds; an accel of 10 with a
    /// factor of 1.5 reads as 15 inside the tick and 10 afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Missile), "UpdateSim")]
    internal static class Patch_Missile_Fast
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Missile __instance, out Saved __state)
        {
            __state = default(Saved);
            if (!BloodMissile.Any || __instance.GetComponent<BloodMissile>() == null) return;

            __state = new Saved {
                Active = true,
                Min = __instance.minimumForwardsSpeed,
                Accel = __instance.accel,
                Instability = __instance.instabilityAccel
            };
            Fix factor = SelfStabTuning.MissileSpeed;
            __instance.minimumForwardsSpeed = __state.Min * factor;
            __instance.accel = __state.Accel * factor;
            __instance.instabilityAccel = __state.Instability * factor;
        }

        [HarmonyPriority(Priority.Low)]
        private static Exception Finalizer(Missile __instance, Saved __state, Exception __exception)
        {
            if (__state.Active)
            {
                __instance.minimumForwardsSpeed = __state.Min;
                __instance.accel = __state.Accel;
                __instance.instabilityAccel = __state.Instability;
            }
            return __exception;
        }

        private struct Saved
        {
            /// <summary>
            /// Left false by default for untagged missiles, so the finalizer restores nothing for
            /// them.
            /// </summary>
            public bool Active;
            public Fix Min, Accel, Instability;
        }
    }
}

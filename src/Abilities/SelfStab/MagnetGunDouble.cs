/*
 * Changes the magnet gun while its owner is berserk so that it can hold a second item and throw
 * harder. After each simulation step, an idle gun that already holds something pulls nearby items
 * toward itself and tries to grab one of them into a DoubleMagnet component. Once it has one, it
 * keeps holding it. Around each shot, the gun's fire forces are scaled up and then put back, and
 * the second item is fired along the same direction. Entering or leaving the ability, and any
 * state other than idle-and-holding, releases the second item.
 */
using System;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using MiraVia;

namespace MiraVia.Abilities.SelfStab
{
    [HarmonyPatch(typeof(MagnetGun), "UpdateSim")]
    internal static class Patch_MagnetGun_Double
    {
        /// <summary>
        /// Accessors for the gun's private fields and its CurrentFirePoint method. The throw patch
        /// reads them too.
        /// </summary>
        internal static readonly AccessTools.FieldRef<MagnetGun, PlayerInfo> InfoRef =
            AccessTools.FieldRefAccess<MagnetGun, PlayerInfo>("playerInfo");
        internal static readonly AccessTools.FieldRef<MagnetGun, MagnetGun.MagnetState> StateRef =
            AccessTools.FieldRefAccess<MagnetGun, MagnetGun.MagnetState>("state");
        internal static readonly AccessTools.FieldRef<MagnetGun, MagnetGun.HeldItemType> HeldTypeRef =
            AccessTools.FieldRefAccess<MagnetGun, MagnetGun.HeldItemType>("heldItemState");
        internal static readonly AccessTools.FieldRef<MagnetGun, BoplBody> HeldItemRef =
            AccessTools.FieldRefAccess<MagnetGun, BoplBody>("heldItem");
        internal static readonly AccessTools.FieldRef<MagnetGun, SlimeController> HeldSlimeRef =
            AccessTools.FieldRefAccess<MagnetGun, SlimeController>("heldItemSlimeController");
        internal static readonly AccessTools.FieldRef<MagnetGun, BlackHole> HeldHoleRef =
            AccessTools.FieldRefAccess<MagnetGun, BlackHole>("heldBlackHole");
        internal static readonly AccessTools.FieldRef<MagnetGun, Vec2> HeldPosRef =
            AccessTools.FieldRefAccess<MagnetGun, Vec2>("heldPosition");
        internal static readonly AccessTools.FieldRef<MagnetGun, Vec2> InputRef =
            AccessTools.FieldRefAccess<MagnetGun, Vec2>("inputVector");
        internal static readonly AccessTools.FieldRef<MagnetGun, PlayerBody> BodyRef =
            AccessTools.FieldRefAccess<MagnetGun, PlayerBody>("body");
        internal static readonly Func<MagnetGun, Vec2> CurrentFirePoint =
            AccessTools.MethodDelegate<Func<MagnetGun, Vec2>>(
                AccessTools.Method(typeof(MagnetGun), "CurrentFirePoint"));

        /// <summary>
        /// One buffer for every gun, passed by ref so CollideBox can fill it. Only the first n
        /// entries returned by the call are read.
        /// </summary>
        private static PhysicsParent[] pullBuffer = new PhysicsParent[64];

        /// <summary>
        /// Pulls bodies inside a box that starts at the fire point and points along the aim input.
        /// Ordinary bodies get a force, and other players get their external velocity changed.
        /// </summary>
        private static void PullItems(MagnetGun magnet, Vec2 firepoint)
        {
            DetPhysics physics = DetPhysics.Get();
            Vec2 dir = Vec2.NormalizedSafe(InputRef(magnet));
            Fix length = (Fix)1000L;
            RaycastInformation raycast = physics.RaycastToClosestRoundedRect(firepoint, dir, (Fix)10000L);
            // right is a half-extent, so the box reaches exactly to the first hit. For example, a
            // hit 6 units away gives length 3, a centre 3 units ahead, and a span of 0 to 6. With
            // no hit, the box reaches 2000 units.
            if (raycast)
                length = raycast.nearDist / (Fix)2L;
            // Kept at 0.01 or more because the box stores 1 / length and 1 / width.
            length = Fix.Max(length, (Fix)0.01);
            Fix width = Fix.Max(magnet.pullWidth, (Fix)0.01);
            Box pullBox = new Box
            {
                center = firepoint + dir * length,
                right = dir * length,
                up = Vec2.MulByI(dir) * width,
                inverseExtents = new Vec2(Fix.One / length, Fix.One / width)
            };
            int n = physics.CollideBox(pullBox, ref pullBuffer, magnet.onlyPull);
            // The pull curve is read at a fixed point, 0.5, so every item gets the same scale.
            Fix scale = magnet.pullStrMultiplierCurve.Evaluate((Fix)0.5);
            int wall = LayerMask.NameToLayer("wall");
            int rigid = LayerMask.NameToLayer("RigidBodyAffector");
            int projectile = LayerMask.NameToLayer("Projectile");
            BoplBody held = HeldItemRef(magnet);
            for (int i = 0; i < n; i++)
            {
                FixTransform transform = pullBuffer[i].fixTrans;
                // Skips destroyed entries, the gun's own object, and anything on the wall or
                // RigidBodyAffector layers.
                if (transform == null || transform.IsDestroyed)
                    continue;
                if (transform.gameObject == magnet.gameObject)
                    continue;
                int layer = transform.gameObject.layer;
                if (layer == wall || layer == rigid)
                    continue;
                BoplBody body = transform.GetComponent<BoplBody>();
                if (body != null)
                {
                    // The item the gun already holds is not pulled. Otherwise the main grab would
                    // be pulled toward the gun as well.
                    if (body == held || body.IsDestroyed)
                        continue;
                    Fix strength = layer == projectile ? magnet.projectilePullStr : magnet.pullStr;
                    if (Vec2.SqrMagnitude(transform.position - firepoint) < magnet.FastPullSqrRadius)
                        strength *= magnet.closePullStrMul;
                    // The force points against the aim direction, back toward the fire point.
                    // Bodies on the Projectile layer use their own strength, and bodies within
                    // FastPullSqrRadius are multiplied by closePullStrMul.
                    body.AddForce(-strength * scale * dir, ForceMode2D.Force);
                }
                else
                {
                    PlayerBody playerBody = transform.GetComponent<PlayerBody>();
                    // The gun owner's own body is excluded, so the owner is never pulled.
                    if (playerBody != null && playerBody != BodyRef(magnet))
                        playerBody.externalVelocity -= magnet.playerPullStr * scale * dir;
                }
            }
        }

        private static void Postfix(MagnetGun __instance, Fix simDeltaTime)
        {
            if (!SelfStabManager.Any)
                return;
            var doubleMagnet = __instance.GetComponent<DoubleMagnet>();
            int owner = InfoRef(__instance).playerId;
            // When the owner is not berserk, any second item held is let go before returning.
            if (!SelfStabManager.IsBerserk(owner))
            {
                doubleMagnet?.Release();
                return;
            }
            // While time is stopped for the owner, nothing is pulled, grabbed or released, so a
            // held second item stays as it is.
            if (!__instance.gameObject.activeInHierarchy || GameTime.IsTimeStoppedFor(owner))
                return;
            if (doubleMagnet == null)
                doubleMagnet = __instance.gameObject.AddComponent<DoubleMagnet>();

            MagnetGun.MagnetState state = StateRef(__instance);
            // The Debris state returns without releasing. Any other state that is not
            // idle-and-holding releases the second item.
            if (state == MagnetGun.MagnetState.Debris)
                return;
            if (state != MagnetGun.MagnetState.Idle || HeldTypeRef(__instance) == MagnetGun.HeldItemType.None)
            {
                doubleMagnet.Release();
                return;
            }
            Vec2 firepoint = CurrentFirePoint(__instance);
            // Before a second item is held, each step pulls items and then tries to grab one.
            // After that, each step only keeps the second item held at the fire point.
            if (!doubleMagnet.HasSecond)
            {
                PullItems(__instance, firepoint);
                doubleMagnet.TryGrab(__instance, firepoint);
            }
            else
                doubleMagnet.Hold(__instance, firepoint, simDeltaTime);
        }
    }

    [HarmonyPatch(typeof(MagnetGun), "Shoot")]
    internal static class Patch_MagnetGun_Throw
    {
        /// <summary>
        /// Keeps the gun's original fire forces between Prefix and Finalizer. When the shot is not
        /// boosted, Active stays false.
        /// </summary>
        private struct Saved
        {
            public bool Active;
            public bool WasLocked;
            public Fix Force;
            public Fix Mines;
            public Fix Ragdoll;
            public Fix Hole;
            public Fix Rock;
            public Fix Missile;
            public Fix Boulder;
        }

        /// <summary>
        /// High priority makes this prefix run before lower-priority prefixes, so they see the
        /// scaled forces.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(MagnetGun __instance, out Saved __state)
        {
            __state = default;
            if (!SelfStabManager.Any || !SelfStabManager.IsBerserk(Patch_MagnetGun_Double.InfoRef(__instance).playerId))
                return;
            __state = new Saved
            {
                Active = true,
                WasLocked = Patch_MagnetGun_Double.StateRef(__instance) == MagnetGun.MagnetState.Idle,
                Force = __instance.FireForce,
                Mines = __instance.FireForceMines,
                Ragdoll = __instance.FireRagdollForce,
                Hole = __instance.FireBlackHoleForce,
                Rock = __instance.FireRockForce,
                Missile = __instance.FireMissileForce,
                Boulder = __instance.FireBoulderForce
            };
            // Every fire force is multiplied by the same value. For example, with a multiplier of
            // 2, a FireForce of 10 becomes 20 for this shot only.
            Fix mult = SelfStabTuning.MagnetThrow;
            __instance.FireForce = __state.Force * mult;
            __instance.FireForceMines = __state.Mines * mult;
            __instance.FireRagdollForce = __state.Ragdoll * mult;
            __instance.FireBlackHoleForce = __state.Hole * mult;
            __instance.FireRockForce = __state.Rock * mult;
            __instance.FireMissileForce = __state.Missile * mult;
            __instance.FireBoulderForce = __state.Boulder * mult;
            // Counts every boosted shot, whether or not the gun was idle.
            DoubleMagnet.Throws++;
        }

        private static void Postfix(MagnetGun __instance, Vec2 dir, Saved __state)
        {
            if (!__state.Active || !__state.WasLocked)
                return;
            var dm = __instance.GetComponent<DoubleMagnet>();
            if (dm != null && dm.HasSecond)
                dm.FireSecond(__instance, dir);
            BloodMagnetLook.Throw(__instance.transform.position, (Vector2)dir);
        }

        /// <summary>
        /// Runs even when Shoot throws, so the scaled forces never outlast the shot. Returning the
        /// exception lets Harmony rethrow it.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static System.Exception Finalizer(MagnetGun __instance, Saved __state, System.Exception __exception)
        {
            if (__state.Active)
            {
                __instance.FireForce = __state.Force;
                __instance.FireForceMines = __state.Mines;
                __instance.FireRagdollForce = __state.Ragdoll;
                __instance.FireBlackHoleForce = __state.Hole;
                __instance.FireRockForce = __state.Rock;
                __instance.FireMissileForce = __state.Missile;
                __instance.FireBoulderForce = __state.Boulder;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MagnetGun), "OnEnterAbility")]
    internal static class Patch_MagnetGun_DoubleReset
    {
        private static void Postfix(MagnetGun __instance)
        {
            __instance.GetComponent<DoubleMagnet>()?.Release();
        }
    }

    [HarmonyPatch(typeof(MagnetGun), "ExitAbility")]
    internal static class Patch_MagnetGun_DoubleExit
    {
        /// <summary>
        /// Runs before ExitAbility, so the second item is released while the gun is still in its
        /// ability state.
        /// </summary>
        private static void Prefix(MagnetGun __instance)
        {
            __instance.GetComponent<DoubleMagnet>()?.Release();
        }
    }
}

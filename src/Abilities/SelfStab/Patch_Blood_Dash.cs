/*
 * While their owner is berserk under SelfStab, three abilities get bigger: the teleport radius,
 * the drill's hitbox, strength and minimum underground speed, and the bounce ball's maximum
 * duration. Each patch follows the same pattern. A high-priority prefix checks SelfStabManager.Any
 * and then the owner's berserk state, keeps the vanilla values in __state, and overwrites the
 * instance fields. A low-priority finalizer writes those values back after the original returns or
 * throws, so each change lasts only for that one call. The teleport postfix also starts the dash
 * boost and plays the BloodDash rings, embers and sounds.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    [HarmonyPatch(typeof(Teleport), "CastAbility")]
    internal static class Patch_Teleport_Big
    {
        /// <summary>
        /// Harmony field accessors read the private instantAbility and teleportIndicator fields and
        /// the indicator's scale.
        /// </summary>
        private static readonly AccessTools.FieldRef<Teleport, InstantAbility> abilityRef =
            AccessTools.FieldRefAccess<Teleport, InstantAbility>("instantAbility");

        private static readonly AccessTools.FieldRef<Teleport, TeleportIndicator> indicatorRef =
            AccessTools.FieldRefAccess<Teleport, TeleportIndicator>("teleportIndicator");

        private static readonly AccessTools.FieldRef<TeleportIndicator, Fix> scaleRef =
            AccessTools.FieldRefAccess<TeleportIndicator, Fix>("scale");

        internal static float LastIndicatorScale;

        /// <summary>
        /// Active is false in default(Saved), so the postfix and finalizer skip casts where the
        /// prefix returned early.
        /// </summary>
        private struct Saved { public bool Active; public Fix Radius; public bool HadIndicator; }

        /// <summary>
        /// High priority runs this prefix before lower-priority prefixes, so those already see the
        /// scaled radius.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Teleport __instance, out Saved __state)
        {
            __state = default;
            if (!SelfStabManager.Any) return;

            var ability = abilityRef.Invoke(__instance);
            if (ability == null || !SelfStabManager.IsBerserk(ability.GetPlayerId())) return;

            // HadIndicator records whether a live indicator existed before the cast; the postfix
            // uses it to tell placing an indicator from teleporting to one.
            var ti = indicatorRef.Invoke(__instance);
            __state = new Saved
            {
                Active = true,
                Radius = __instance.radius,
                HadIndicator = ti != null && !ti.IsDestroyed,
            };
            // The radius is scaled only for this call; the finalizer restores the saved value.
            __instance.radius = __state.Radius * SelfStabTuning.TeleportScale;
        }

        private static void Postfix(Teleport __instance, Saved __state)
        {
            if (!__state.Active) return;
            // A teleport to an indicator placed before the call is the dash: it starts the dash boost where the
            // player lands.
            if (__state.HadIndicator)
            {
                // The player is looked up after the original has run, so the boost effect plays at
                // the post-teleport position.
                int id = abilityRef.Invoke(__instance).GetPlayerId();
                SelfStabManager.StartDashBoost(id);
                var landed = PlayerHandler.Get().GetPlayer(id);
                if (landed != null) BloodDash.Boost((Vector2)landed.Position);
            }

            // Both portal effects need a live indicator after the cast; without one, only the dash
            // boost above has run.
            var ti = indicatorRef.Invoke(__instance);
            if (ti == null || ti.IsDestroyed) return;

            // A cast that found no indicator has just placed one, so its scale is multiplied here
            // once and never again by a later cast that finds it present.
            if (!__state.HadIndicator)
            {
                ti.SetScale(scaleRef.Invoke(ti) * SelfStabTuning.TeleportScale);
                LastIndicatorScale = (float)scaleRef.Invoke(ti);
                BloodDash.Portal(ti.transform.position, (float)(ti.teleportRadius * scaleRef.Invoke(ti)));
            }
            else
            {
                var ability = abilityRef.Invoke(__instance);
                var player = ability != null ? PlayerHandler.Get().GetPlayer(ability.GetPlayerId()) : null;
                // The departure ring radius is the saved vanilla radius × TeleportScale × player
                // scale, with player scale 1 when the player is not found; for example, radius 2,
                // factor 1.5 and scale 1 give 3.
                float s = player != null ? (float)player.Scale : 1f;
                BloodDash.Portal(__instance.transform.position,
                    (float)__state.Radius * (float)SelfStabTuning.TeleportScale * s);
                BloodDash.Portal(ti.transform.position, (float)(ti.teleportRadius * scaleRef.Invoke(ti)));
            }
        }

        /// <summary>
        /// Finalizers run even when the original throws, but the postfix does not, so the radius is
        /// restored in every case; returning __exception passes it on unchanged.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyFinalizer]
        private static Exception Finalizer(Teleport __instance, Saved __state, Exception __exception)
        {
            if (__state.Active) __instance.radius = __state.Radius;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Drill), "UpdateSim")]
    internal static class Patch_Drill_DigTip
    {
        private struct Saved
        {
            public bool Active;
            public Vec2 Offset, Box;
            public Fix Str, MinSpeed;
        }

        internal static Vector2 LastOffset, LastBox;

        [HarmonyPriority(Priority.High)]
        private static void Prefix(Drill __instance, out Saved __state)
        {
            __state = default;
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(Patch_HitboxCombo_BigDrill.DrillInfo.Invoke(__instance).playerId)) return;

            __state = new Saved
            {
                Active = true,
                Offset = __instance.drillOffset,
                Box = __instance.drillHitbox,
                Str = __instance.drillstr,
                MinSpeed = __instance.minUndergroundSpeed,
            };

            // Drill strength and minimum underground speed are multiplied only for this tick.
            __instance.drillstr = __state.Str * SelfStabTuning.DrillAccel;
            __instance.minUndergroundSpeed = __state.MinSpeed * SelfStabTuning.DrillStartSpeed;

            // drillOffset is treated as the hitbox centre and drillHitbox as half-extents. The new
            // box is the union of the vanilla span and a span pushed out by DrillTipReach and
            // sized by DrillTipScale, along whichever axis the offset points more.
            var off = __state.Offset;
            var box = __state.Box;
            var reach = off * SelfStabTuning.DrillTipReach;
            var bigBox = box * SelfStabTuning.DrillTipScale;
            Vec2 newOff, newBox;
            // Ties, including a zero offset, take the vertical branch. For example, with reach 2
            // and scale 1.5, off (0,1) and box (0.5,0.5) give lowY 0.5 and highY 2.75, so newOff
            // is (0,1.625) and newBox is (0.525,1.125).
            if (Fix.Abs(off.y) >= Fix.Abs(off.x))
            {
                var lowY = Fix.Min(off.y - box.y, reach.y - bigBox.y);
                var highY = Fix.Max(off.y + box.y, reach.y + bigBox.y);
                newOff = new Vec2(off.x, (lowY + highY) / (Fix)2L);
                // Across the drill direction, the half-width uses 70% of the enlarged box but is
                // never smaller than the vanilla half-width.
                newBox = new Vec2(Fix.Max(box.x, bigBox.x * (Fix)0.7), (highY - lowY) / (Fix)2L);
            }
            else
            {
                var lowX = Fix.Min(off.x - box.x, reach.x - bigBox.x);
                var highX = Fix.Max(off.x + box.x, reach.x + bigBox.x);
                newOff = new Vec2((lowX + highX) / (Fix)2L, off.y);
                newBox = new Vec2((highX - lowX) / (Fix)2L, Fix.Max(box.y, bigBox.y * (Fix)0.7));
            }
            __instance.drillOffset = newOff;
            __instance.drillHitbox = newBox;
            // The vanilla and enlarged values are copied into static Vector2 fields, which are
            // overwritten on each berserk tick.
            VanillaOffset = (Vector2)off;
            VanillaBox = (Vector2)box;
            LastOffset = (Vector2)newOff;
            LastBox = (Vector2)newBox;
        }

        internal static Vector2 VanillaOffset, VanillaBox;

        [HarmonyPriority(Priority.Low)]
        [HarmonyFinalizer]
        private static Exception Finalizer(Drill __instance, Saved __state, Exception __exception)
        {
            // Only drills the prefix changed are restored, so non-berserk drills keep any values
            // other code set.
            if (__state.Active)
            {
                __instance.drillOffset = __state.Offset;
                __instance.drillHitbox = __state.Box;
                __instance.drillstr = __state.Str;
                __instance.minUndergroundSpeed = __state.MinSpeed;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(BounceBall), "LateUpdateSim")]
    internal static class Patch_BounceBall_Longer
    {
        internal static float LastMax; // debug: uygulanan maxDuration (sim-s)

        [HarmonyPriority(Priority.High)]
        private static void Prefix(BounceBall __instance, out Fix __state)
        {
            __state = Fix.Zero;
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(Patch_BounceBall_Control.InfoRef.Invoke(__instance).playerId)) return;

            // __state holds the vanilla maxDuration, and zero doubles as the unchanged marker.
            __state = __instance.maxDuration;
            // The extra time is added to the duration rather than multiplied.
            __instance.maxDuration = __state + SelfStabTuning.RockExtraTime;
            LastMax = (float)__instance.maxDuration;
        }

        [HarmonyPriority(Priority.Low)]
        [HarmonyFinalizer]
        private static Exception Finalizer(BounceBall __instance, Fix __state, Exception __exception)
        {
            // Zero = dokunmadigimiz; 0 saniyelik maxDuration asla olmaz.
            if (__state != Fix.Zero) __instance.maxDuration = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Visual and sound effects used by the teleport patch.
    /// </summary>
    internal static class BloodDash
    {
        public static void Boost(Vector2 pos)
        {
            int layer = BloodFx.EffectLayer;

            BloodFx.Ring(pos, 0.5f, 9f, new Color(1f, 0.15f, 0.25f, 0.9f), layer, 31, 0.3f);
            BloodFx.Flash(pos, 2.5f, layer, 30, 0.6f);
            BloodFx.Burst(pos, 10, 7f, 0.22f, layer, 31);
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 0.9f, 1.25f);
            BloodSounds.Play(BloodSounds.Kind.Heartbeat, 0.7f, 1.3f);
        }

        public static void Portal(Vector3 pos, float radius)
        {
            int layer = BloodFx.EffectLayer;

            // The size is the diameter, floored at 0.5; for example, radius 0.1 gives 0.5 and
            // radius 2 gives 4.
            float size = Mathf.Max(0.5f, radius * 2f);
            // The inner halo starts at a fifth of the size, and Growth is set on the returned
            // ring.
            var halo = BloodFx.Ring(pos, size * 0.2f, 0f, new Color(1f, 0.15f, 0.3f, 0.95f), layer, 31, 0.5f);
            halo.Growth = 4f;
            BloodFx.Ring(pos, size * 0.95f, 0.4f, new Color(0.55f, 0.03f, 0.2f, 0.8f), layer, 30, 0.6f);

            const int rays = 18;
            for (int i = 0; i < rays; i++)
            {
                // The 18 rays are spaced 2π/18, or 20°, apart. Each ember spawns on the circle of
                // the given radius and moves outward at a random speed between 2 and 5.
                float angle = i / (float)rays * Mathf.PI * 2f;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                BloodFx.Ember(pos + (Vector3)(dir * radius), dir * VisualRandom.Range(2f, 5f), layer, 31);
            }

            BloodSounds.Play(BloodSounds.Kind.Whoosh, 0.7f, 0.8f);
        }
    }
}

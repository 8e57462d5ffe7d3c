/*
 * Holds Harmony patches that strengthen the weapons of players whom SelfStabManager reports as
 * berserk. Grenade, mine and missile detonations call BerserkExplosives.Grow in a prefix and
 * Restore in a finalizer. Grow enlarges the collider for the length of the call, may add a slow
 * field, and sets PendingOwner so that every Explosion woken in that window is marked red. The
 * other patches change bows, beams, boulders, platform shrink and rocket engines. Each temporary
 * field change is saved in __state and put back in a Finalizer, which Harmony runs even when the
 * original method throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Sahibi berserk olan ya da kanlı işaretli patlayıcıları patlama anında
    /// büyütür; sonunda eski ölçek geri konur.
    /// </summary>
    internal static class BerserkExplosives
    {
        /// <summary>
        /// Carries what Restore needs to undo Grow. The default value has a null Collider, so
        /// Restore then only clears PendingOwner.
        /// </summary>
        public struct Saved
        {
            public IPhysicsCollider Collider;
            public Fix Scale;
        }

        /// <summary>
        /// Returns default, meaning nothing to undo, unless the explosive has an Item, belongs to a
        /// berserk owner or carries a BloodItemMark, and has a live collider. Only a berserk owner
        /// gets the collider scaled and the slow field. A marked item with a non-berserk owner
        /// still sets PendingOwner, so its explosion is colored too.
        /// </summary>
        public static Saved Grow(MonoBehaviour explosive, Explosion explosionPrefab)
        {
            // Fast exit when no player is berserk and no blood mark is alive, which skips every
            // GetComponent call on the common path.
            if (!SelfStabManager.Any && BloodItemMark.Live == 0
                || explosive == null) return default;

            var item = explosive.GetComponent<Item>();
            if (item == null) return default;

            // Yalnız sahibi berserk olan ya da kanlı işaretli patlayıcılar ele alınır.
            bool strong = SelfStabManager.IsBerserk(item.OwnerId);
            // The mark lookup is skipped while no BloodItemMark is live.
            var mark    = BloodItemMark.Live > 0 ? explosive.GetComponent<BloodItemMark>() : null;
            if (!strong && mark == null) return default;

            var collider = explosive.GetComponent<IPhysicsCollider>();
            if (collider == null || collider.IsDestroyed) return default;

            // The scale is captured before it is multiplied, so Restore returns the collider to
            // its exact previous value.
            var saved = new Saved { Collider = collider, Scale = collider.Scale };
            if (strong) collider.Scale = collider.Scale * SelfStabManager.ExplosionFactor(item.OwnerId);
            // Explosion.Awake reads this, so it must be set before the original Detonate or
            // OnCollide spawns the explosion. Restore clears it afterwards.
            BerserkExplosions.PendingOwner = item.OwnerId;

            var transform = explosive.GetComponent<FixTransform>();
            if (transform != null & strong)
            {
                // Mini kanlı patlamalar yavaşlatma alanı oluşturmaz.
                if (mark == null || !mark.Mini)
                {
                    // The prefab radius is used with the collider's already enlarged scale, so the
                    // slow field grows together with the blast. Without a prefab the fallback
                    // radius of 2.5 is used.
                    Fix radius = explosionPrefab != null
                        ? PrefabRadius(explosionPrefab.gameObject) : (Fix)2.5;
                    SelfStabManager.AddSlowField(transform.position, radius * collider.Scale
                        * SelfStabTuning.SlowFieldSize, item.OwnerId);
                }
            }
            // Handed to the patch's __state and passed back unchanged to Restore in the finalizer.
            return saved;
        }

        /// <summary>
        /// Keyed by prefab object, so each prefab's colliders are searched once. Entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<GameObject, Fix> radiusCache
            = new Dictionary<GameObject, Fix>();

        /// <summary>
        /// Patlama prefab'ının yarıçapı çocuk collider'dan okunur ve saklanır:
        /// dairede başlangıç yarıçapı, yuvarlak kutuda en büyük yarım kenar
        /// artı köşe yarıçapı, düz kutuda yarım kenarların ortalaması.
        /// </summary>
        public static Fix PrefabRadius(GameObject prefab)
        {
            // A cache hit also skips the log lines below, so each prefab is logged only once.
            if (radiusCache.TryGetValue(prefab, out var cached)) return cached;

            Fix r = (Fix)2.5;
            var circle = prefab.GetComponentInChildren<DPhysicsCircle>(true);
            var round  = prefab.GetComponentInChildren<DPhysicsRoundedRect>(true);
            var box    = prefab.GetComponentInChildren<DPhysicsBox>(true);
            // A circle wins over a rounded box, and a rounded box wins over a plain box, when a
            // prefab has several.
            if (circle != null)
            {
                r = circle.GetStartRadius();
            }
            else if (round != null)
            {
                var ext = Traverse.Create(round).Field("startExtents").GetValue<Vec2>();
                // For example, extents (2, 1) with a corner radius of 0.5 give 2 + 0.5 = 2.5.
                r = Fix.Max(ext.x, ext.y) + Traverse.Create(round).Field("startRadius").GetValue<Fix>();
            }
            else if (box != null)
            {
                Vec2 half = box.GetStartExtents();
                // For example, half-extents (3, -1) give (3 + 1) / 2 = 2. Absolute values keep
                // negative extents from shrinking the result.
                r = (Fix.Abs(half.x) + Fix.Abs(half.y)) / (Fix)2L;
                Plugin.Log.LogInfo($"Patlama kutusu ({prefab.name}): {(float)half.x:0.00} x {(float)half.y:0.00}");
            }
            // A zero or negative reading, or no collider found at all, falls back to 2.5.
            if (r <= Fix.Zero) r = (Fix)2.5;
            Plugin.Log.LogInfo($"Patlama yaricapi ({prefab.name}): {(float)r:0.00} [{(circle != null ? "daire" : round != null ? "yuvarlak kutu" : box != null ? "kutu" : "bilinmiyor")}]");
            radiusCache[prefab] = r;
            return r;
        }

        /// <summary>
        /// Safe to call with a default Saved. The collider is only rescaled if it still exists
        /// after the original method ran.
        /// </summary>
        public static void Restore(Saved saved)
        {
            BerserkExplosions.PendingOwner = -1;
            if (saved.Collider != null && !saved.Collider.IsDestroyed)
                saved.Collider.Scale = saved.Scale;
        }
    }

    [HarmonyPatch(typeof(GrenadeExplode), "Detonate")]
    internal static class Patch_Grenade_Berserk
    {
        /// <summary>
        /// The grenade's explosion prefab sizes the slow field. __state carries Grow's result to
        /// the finalizer.
        /// </summary>
        private static void Prefix(GrenadeExplode __instance, out BerserkExplosives.Saved __state)
        {
            __state = BerserkExplosives.Grow(__instance, __instance.explosion);
        }

        /// <summary>
        /// Runs whether or not Detonate threw. Returning the exception unchanged rethrows it, so
        /// the scale and PendingOwner are reset on every path.
        /// </summary>
        private static Exception Finalizer(BerserkExplosives.Saved __state, Exception __exception)
        {
            BerserkExplosives.Restore(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Mine), "Detonate")]
    internal static class Patch_Mine_Berserk
    {
        private static void Prefix(Mine __instance, out BerserkExplosives.Saved __state)
        {
            // Same Grow and Restore pairing as the grenade patch, using the mine's Explosion
            // prefab.
            __state = BerserkExplosives.Grow(__instance, __instance.Explosion);
        }

        private static Exception Finalizer(BerserkExplosives.Saved __state, Exception __exception)
        {
            BerserkExplosives.Restore(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Missile), "OnCollide")]
    internal static class Patch_Missile_Berserk
    {
        private static void Prefix(Missile __instance, CollisionInformation collision,
            out BerserkExplosives.Saved __state)
        {
            // Default state means the finalizer only clears PendingOwner when the prefix bails out
            // early.
            __state = default;
            // Unlike Grow's own check, this exit does not consider blood marks, so missiles are
            // handled only while some player has self-stab state.
            if (!SelfStabManager.Any || __instance == null) return;
            // RigidBodyAffector ve Rope katmanlarındaki çarpışmalar atlanır.
            if (collision.layer == LayerMask.NameToLayer("RigidBodyAffector")
                || collision.layer == LayerMask.NameToLayer("Rope")) return;

            // Tutulan füze büyütülmez.
            var body = __instance.GetComponent<BoplBody>();
            // A held missile is left at normal size.
            if (body != null && body.IsBeingHeld()) return;
            __state = BerserkExplosives.Grow(__instance, __instance.onHitExplosionPrefab);
        }

        private static Exception Finalizer(BerserkExplosives.Saved __state, Exception __exception)
        {
            BerserkExplosives.Restore(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Explosion), "Awake")]
    internal static class Patch_Explosion_Awake_Berserk
    {
        private static void Postfix(Explosion __instance)
        {
            // True only inside a patched Detonate or OnCollide call whose Grow accepted the
            // explosive.
            if (BerserkExplosions.PendingOwner >= 0)
                BerserkExplosions.MarkRed(__instance);
        }
    }

    [HarmonyPatch(typeof(BowTransform), "Shoot")]
    internal static class Patch_BowTransform_Berserk
    {
        /// <summary>
        /// Set while the postfix calls Shoot again. Those inner calls reach this postfix too, and
        /// the flag stops them from firing more arrows in turn.
        /// </summary>
        private static bool inside;

        private static readonly AccessTools.FieldRef<BowTransform, PlayerInfo> infoRef
            = AccessTools.FieldRefAccess<BowTransform, PlayerInfo>("playerInfo");

        private static readonly AccessTools.FieldRef<BowTransform, RingBuffer<BoplBody>> arrowsRef
            = AccessTools.FieldRefAccess<BowTransform, RingBuffer<BoplBody>>("Arrows");

        /// <summary>
        /// Walks every slot of the bow's arrow ring buffer. Arrows that already have a PoisonArrow
        /// are skipped, so repeated shots never add a second component.
        /// </summary>
        private static void Poison(BowTransform bow)
        {
            var arrows = arrowsRef.Invoke(bow);
            if (arrows == null) return;
            // Tampondaki henüz zehirli olmayan oklar zehirlenir.
            for (int i = 0; i < arrows.Length; i++)
            {
                var arrow = arrows[i];
                if (arrow == null || arrow.IsDestroyed) continue;
                if (arrow.GetComponent<PoisonArrow>() != null) continue;
                arrow.gameObject.AddComponent<PoisonArrow>();
                PoisonArrowLook.Attach(arrow.gameObject);
            }
        }

        private static readonly MethodInfo shoot
            = AccessTools.Method(typeof(BowTransform), "Shoot");

        /// <summary>
        /// For a berserk owner, fires two extra arrows turned by the spread angle to either side of
        /// dir. It then poisons the buffered arrows.
        /// </summary>
        private static void Postfix(BowTransform __instance, Vec2 dir)
        {
            if (inside || !SelfStabManager.Any)                return;
            if (!SelfStabManager.IsBerserk(infoRef.Invoke(__instance).playerId)) return;
            // Must be set before the reflective Shoot calls. The finally block clears it even if
            // Shoot throws, so later shots are not blocked.
            inside = true;
            try
            {
                Fix c = SelfStabTuning.ArrowSpreadCos;
                Fix s = SelfStabTuning.ArrowSpreadSin;
                // Rotates dir by +angle and then by −angle with the standard rotation matrix. For
                // dir (1, 0) the two shots go along (c, s) and (c, −s).
                shoot.Invoke(__instance, new object[] { new Vec2(dir.x * c - dir.y * s, dir.x * s + dir.y * c) });
                shoot.Invoke(__instance, new object[] { new Vec2(dir.x * c + dir.y * s, -dir.x * s + dir.y * c) });
                Poison(__instance);
            }
            finally { inside = false; }
        }
    }

    [HarmonyPatch(typeof(Beam), "UpdateBeam")]
    internal static class Patch_Beam_Berserk
    {
        /// <summary>
        /// Palette given to berserk beams in place of their normal colors.
        /// </summary>
        internal static readonly DetPhysics.BeamColors BloodColors = new DetPhysics.BeamColors
        {
            white = new Color(1f, 0.86f, 0.92f, 1f),
            yellow = new Color(1f, 0.32f, 0.5f, 1f),
            orange = new Color(0.85f, 0.08f, 0.32f, 1f),
            red = new Color(0.42f, 0.02f, 0.32f, 1f)
        };

        private static readonly AccessTools.FieldRef<Beam, int> indexRef
            = AccessTools.FieldRefAccess<Beam, int>("beamIndex");

        private static readonly AccessTools.FieldRef<Beam, PlayerInfo> infoRef
            = AccessTools.FieldRefAccess<Beam, PlayerInfo>("playerInfo");

        private static void Postfix(Beam __instance)
        {
            if (!SelfStabManager.Any) return;
            int id = infoRef.Invoke(__instance).playerId;
            if (!SelfStabManager.IsBerserk(id)) return;

            // beamIndex is checked against the beamBodies array before indexing, so a negative or
            // stale index does nothing.
            int bi = indexRef.Invoke(__instance);
            var det = DetPhysics.Get();
            if (bi < 0 || det == null || bi >= det.beamBodies.Length) return;

            // Berserk ışını büyütülür ve kanlı renklere boyanır.
            det.beamBodies[bi].scale = det.beamBodies[bi].scale * SelfStabManager.BeamFactor(id);
            // The scale multiplication is applied each time UpdateBeam runs for a berserk owner.
            det.beamBodies[bi].colors = BloodColors;
        }
    }

    [HarmonyPatch(typeof(Beam), "UpdateSim")]
    internal static class Patch_Beam_BerserkTime
    {
        private struct Saved
        {
            public bool Active;
            public Fix Time, TimeAir;
        }

        private static readonly AccessTools.FieldRef<Beam, PlayerInfo> infoRef
            = AccessTools.FieldRefAccess<Beam, PlayerInfo>("playerInfo");

        /// <summary>
        /// The higher priority makes this prefix run before normal-priority prefixes, and the
        /// lower-priority finalizer runs after normal ones. Other patches therefore see the
        /// lengthened times for the whole call.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static void Prefix(Beam __instance, out Saved __state)
        {
            __state = default;
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef.Invoke(__instance).playerId)) return;

            // Active marks that values were changed. A non-berserk call leaves it false, so the
            // finalizer writes nothing back.
            __state = new Saved { Active = true, Time = __instance.maxTime, TimeAir = __instance.maxTimeAir };
            __instance.maxTime    = __state.Time    * SelfStabTuning.BeamTime;
            __instance.maxTimeAir = __state.TimeAir * SelfStabTuning.BeamTime;
        }

        [HarmonyPriority(Priority.LowerThanNormal)]
        private static Exception Finalizer(Beam __instance, Saved __state, Exception __exception)
        {
            if (__state.Active)
            {
                __instance.maxTime    = __state.Time;
                __instance.maxTimeAir = __state.TimeAir;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "SpawnBoulder")]
    internal static class Patch_MachoThrow2_BigBoulder
    {
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerInfo> infoRef
            = AccessTools.FieldRefAccess<MachoThrow2, PlayerInfo>("playerInfo");

        private static readonly AccessTools.FieldRef<MachoThrow2, Boulder> heldRef
            = AccessTools.FieldRefAccess<MachoThrow2, Boulder>("heldBoulder");

        /// <summary>
        /// Enlarges the boulder that SpawnBoulder left in heldBoulder and attaches the blood look.
        /// The look later marks the boulder as already grown.
        /// </summary>
        private static void Postfix(MachoThrow2 __instance)
        {
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef.Invoke(__instance).playerId)) return;

            var boulder = heldRef.Invoke(__instance);
            if (boulder == null || boulder.hitbox == null) return;
            boulder.hitbox.Scale = boulder.hitbox.Scale * SelfStabTuning.MachoBoulderScale;
            BloodBoulderLook.Attach(boulder);
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "Fire")]
    internal static class Patch_MachoThrow2_Throw
    {
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerInfo> infoRef
            = AccessTools.FieldRefAccess<MachoThrow2, PlayerInfo>("playerInfo");

        private static readonly AccessTools.FieldRef<MachoThrow2, Boulder> heldRef
            = AccessTools.FieldRefAccess<MachoThrow2, Boulder>("heldBoulder");

        private static readonly AccessTools.FieldRef<MachoThrow2, RingBufferSimple<Boulder>> ringRef
            = AccessTools.FieldRefAccess<MachoThrow2, RingBufferSimple<Boulder>>("ringBuffer");

        /// <summary>
        /// Captures the held boulder before Fire runs, since the postfix needs the boulder that was
        /// in hand.
        /// </summary>
        private static void Prefix(MachoThrow2 __instance, out Boulder __state)
        {
            __state = SelfStabManager.Any ? heldRef.Invoke(__instance) : null;
        }

        private static void Postfix(MachoThrow2 __instance, bool quickThrow, Boulder __state)
        {
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef.Invoke(__instance).playerId)) return;

            // Hızlı atışta kaya tutulmadan fırlatılır; tampondaki en yeni
            // kaya aynı oranda büyütülür.
            var thrown = __state;
            // A quick throw has no held boulder, so the newest boulder in the ring buffer is taken
            // instead. It is grown here unless it already has the look, which prevents scaling it
            // twice.
            if (quickThrow)
            {
                var ring = ringRef.Invoke(__instance);
                thrown   = ring != null ? BloodBoulderLook.Newest(ring) : null;
                if (thrown == null || thrown.hitbox == null
                    || thrown.GetComponent<BloodBoulderLook>() != null) return;
                thrown.hitbox.Scale = thrown.hitbox.Scale * SelfStabTuning.MachoBoulderScale;
                BloodBoulderLook.Attach(thrown);
            }
            if (thrown == null || thrown.hitbox == null) return;
            // Only boulders grown by this code, which carry the look, get the speed-up.
            if (thrown.GetComponent<BloodBoulderLook>() == null) return;

            // Büyük kaya, büyüklüğüyle orantılı olarak hızlandırılır.
            Fix factor = SelfStabTuning.MachoBoulderScale * SelfStabTuning.MachoThrowSpeed;
            // For example, a MachoBoulderScale of 2 and a MachoThrowSpeed of 0.75 multiply the
            // velocity by 1.5.
            thrown.hitbox.velocity = thrown.hitbox.velocity * factor;
            BloodBoulderLook.Thrown(thrown);
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "shrinkPlatform")]
    internal static class Patch_MachoThrow2_Shrink
    {
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerInfo> infoRef
            = AccessTools.FieldRefAccess<MachoThrow2, PlayerInfo>("playerInfo");

        private static void Prefix(MachoThrow2 __instance, out Fix __state)
        {
            // Fix.Zero doubles as a "not changed" flag. An original value of zero needs no
            // restore, because zero times the multiplier is still zero.
            __state = Fix.Zero;
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef.Invoke(__instance).playerId)) return;

            // Platform küçültme oranı çağrı süresince çarpanla ölçeklenir.
            __state = __instance.scaleReductionOnGroundPlatform;
            __instance.scaleReductionOnGroundPlatform = __state * SelfStabTuning.MachoShrink;
        }

        private static Exception Finalizer(MachoThrow2 __instance, Fix __state, Exception __exception)
        {
            if (__state != Fix.Zero) __instance.scaleReductionOnGroundPlatform = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlaceRocketEngine), "Place")]
    internal static class Patch_PlaceRocketEngine_Blood
    {
        /// <summary>
        /// playerId is Place's argument and __result is the GameObject it returned. Non-berserk
        /// placements and results without a RocketEngine are left alone.
        /// </summary>
        private static void Postfix(int playerId, GameObject __result)
        {
            if (!SelfStabManager.Any || !SelfStabManager.IsBerserk(playerId)) return;
            if (__result == null) return;
            var engine = __result.GetComponent<RocketEngine>();
            if (engine == null) return;

            // Kanlı motorun yarıçapı iki katına çıkarılır.
            engine.radius = engine.radius * (Fix)2L;
            // The BloodEngine marker is what the RocketEngine UpdateSim postfix looks for.
            BloodEngine.Mark(engine);
        }
    }

    /// <summary>
    /// Kanlı motor, bağlı olduğu gövdeye motorun kendi itişine ek olarak
    /// SelfStabTuning.EngineForce oranında itiş uygular.
    /// </summary>
    [HarmonyPatch(typeof(RocketEngine), "UpdateSim")]
    internal static class Patch_RocketEngine_Blood
    {
        private static readonly AccessTools.FieldRef<RocketEngine, bool> onRef
            = AccessTools.FieldRefAccess<RocketEngine, bool>("isEngineOn");
        private static readonly AccessTools.FieldRef<RocketEngine, bool> stoppingRef
            = AccessTools.FieldRefAccess<RocketEngine, bool>("inStoppingAnimation");
        private static readonly AccessTools.FieldRef<RocketEngine, StickyRoundedRectangle> srrRef
            = AccessTools.FieldRefAccess<RocketEngine, StickyRoundedRectangle>("srr");
        private static readonly AccessTools.FieldRef<RocketEngine, BoplBody> groundRef
            = AccessTools.FieldRefAccess<RocketEngine, BoplBody>("groundBody");
        private static readonly AccessTools.FieldRef<RocketEngine, DPhysicsBox> hitboxRef
            = AccessTools.FieldRefAccess<RocketEngine, DPhysicsBox>("hitbox");
        private static readonly AccessTools.FieldRef<RocketEngine, Fix> timeRef
            = AccessTools.FieldRefAccess<RocketEngine, Fix>("timeSinceEngineStarted");

        private static void Postfix(RocketEngine __instance)
        {
            // Cheap global check before the per-engine GetComponent.
            if (!BloodEngine.Any) return;
            if (__instance.GetComponent<BloodEngine>() == null) return;

            // No extra thrust while the engine is off, playing its stopping animation, or while
            // game time is stopped.
            if (!onRef.Invoke(__instance) || stoppingRef.Invoke(__instance) || GameTime.IsTimeStopped()) return;
            var srr    = srrRef.Invoke(__instance);
            var ground = groundRef.Invoke(__instance);
            var hitbox = hitboxRef.Invoke(__instance);
            if (srr == null || srr.IsDestroyed || ground == null || ground.IsDestroyed || hitbox == null) return;

            // Force is applied at the engine's point on the attached surface, pushing opposite
            // that surface's normal.
            Vec2 pos = srr.PositionFromLocalPlayerPos(__instance.LocalPlatformPosition, Fix.Zero);
            Vec2 n   = srr.currentNormal(pos);
            // The factor is EngineForce minus one. An EngineForce of 1 adds nothing, and 3 adds
            // twice the ForceAnim-based thrust computed here, scaled by the hitbox size.
            Vec2 extra = __instance.ForceAnim.Evaluate(timeRef.Invoke(__instance))
                * -n * hitbox.Scale * (SelfStabTuning.EngineForce - Fix.One);
            ground.AddForceAtPosition(extra, pos, ForceMode2D.Force);
        }
    }
}

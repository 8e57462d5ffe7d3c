/*
 * Runs the seppuku state machine, the slowing and poison fields it leaves behind, and the set of
 * players who have used it. Begin adds a Stab state. Tick, called from the TickSimulation postfix
 * while states or fields exist, accumulates hold time; letting go cancels, and reaching StabTime
 * switches to Berserk with a countdown. Entering Berserk marks the player used, resets the other
 * slots' timers and moves the next pickup onto the seppuku slot. During Berserk the query methods
 * scale speed, jump, cooldown, explosion and beam by the remaining time. At zero the player is
 * killed once CanKillNow allows it. The PreLevelLoad postfix calls ResetAll.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab {
    internal static class SelfStabManager {
        /// <summary>
        /// These read SlimeController's private fields by name through Harmony field references.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");
        private static readonly AccessTools.FieldRef<SlimeController, int> nextPickupRef =
            AccessTools.FieldRefAccess<SlimeController, int>("nextAbiltityToChangeOnPickup");

        /// <summary>
        /// Holds at most one entry per player, because Begin refuses a player that Find already
        /// returns.
        /// </summary>
        private static readonly List<State> states = new List<State>();
        private static readonly List<SlowField> fields = new List<SlowField>();
        /// <summary>
        /// Players who reached Berserk. Only ResetAll clears this set, so each player gets one use
        /// until the next level load.
        /// </summary>
        private static readonly HashSet<int> used = new HashSet<int>();
        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> timersRef =
            AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");

        internal sealed class State {
            public int PlayerId;
            public SlimeController Slime;
            public InstantAbility Ability;
            public int Button;
            public Phase Phase;
            public Fix StabTime;
            /// <summary>
            /// The Berserk countdown. It keeps decreasing below zero while CanKillNow refuses,
            /// which is why the readers clamp it with Fix.Max.
            /// </summary>
            public Fix Remaining;
            public bool AirSlowed;
            public Fix DashBoost;
            public BerserkLook Look;
        }

        internal sealed class SlowField {
            public Vec2 Position;
            public Fix Radius;
            public Fix Remaining;
            public Fix Speed;
            public bool Poison;
            /// <summary>
            /// The owner and the owner's team are exempt in SlowFactorAt. Team is -1 when the owner
            /// could not be found at creation.
            /// </summary>
            public int OwnerId;
            public int Team;
            public BloodPoolVisual Visual;
            public PoisonCloudVisual PoisonVisual;
        }

        internal enum Phase { Stab, Berserk }

        public static bool Any => states.Count > 0;
        /// <summary>
        /// Includes `used`, so the castable patch keeps checking after a state has ended.
        /// </summary>
        public static bool Active => states.Count > 0 || fields.Count > 0 || used.Count > 0;
        /// <summary>
        /// Excludes `used`, so Tick only runs while there is a state or field to advance.
        /// </summary>
        public static bool AffectsMovement => states.Count > 0 || fields.Count > 0;

        internal static IReadOnlyList<State> States => states;
        internal static int FieldCount => fields.Count;
        internal static int PoisonCount {
            get { int n = 0; foreach (var f in fields) { if (f.Poison) n++; } return n; }
        }
        internal static SlowField NewestField => fields.Count > 0 ? fields[fields.Count - 1] : null;

        public static State Find(int playerId) {
            for (int i = 0; i < states.Count; i++) if (states[i].PlayerId == playerId) return states[i];
            return null;
        }

        public static bool IsUsed(int playerId) { return used.Contains(playerId); }

        public static void Begin(SlimeController slime, InstantAbility ability, int button) {
            if (slime == null || slime.IsDestroyed) return;
            int playerId = slime.GetPlayerId();
            if (Find(playerId) != null || used.Contains(playerId)) return;

            // Parks the ability on a very long cooldown during the stab. RestoreCooldown puts the
            // normal value back if the stab is cancelled or the player dies mid-stab.
            ability?.SetCoolDown((Fix)10000);
            var s = new State { PlayerId = playerId, Slime = slime, Ability = ability, Button = button, Phase = Phase.Stab };
            states.Add(s);
            s.Look = BerserkLook.Create(s);
        }

        public static bool IsStabbing(int playerId) {
            var s = Find(playerId);
            return s != null && s.Phase == Phase.Stab;
        }

        public static bool IsBerserk(int playerId) {
            var s = Find(playerId);
            return s != null && s.Phase == Phase.Berserk;
        }

        public static bool IsLocked(int playerId) { return IsStabbing(playerId); }

        public static bool IsDying(int playerId) {
            var s = Find(playerId);
            return s != null && s.Phase == Phase.Berserk && s.Remaining <= SelfStabTuning.DyingTime;
        }

        // Sondaki cokme yavas bir ilerlemeden gelir. 0 cokme baslar, 1 yerde yatar.
        public static Fix DyingProgress(int playerId) {
            var s = Find(playerId);
            if (s == null || s.Phase != Phase.Berserk || s.Remaining > SelfStabTuning.DyingTime) return Fix.Zero;
            return Fix.One - Fix.Max(Fix.Zero, s.Remaining) / SelfStabTuning.DyingTime;
        }

        public static Fix LimpPhase(Fix remaining) {
            // Counts remaining time in limp steps and returns one minus the fractional part. At a
            // whole step it is exactly 1. As Remaining falls within a step, the value rises from
            // near 0 to 1, then wraps.
            Fix s = Fix.Max(Fix.Zero, remaining) / SelfStabTuning.LimpStepTime;
            return Fix.One - (s - Fix.Floor(s));
        }

        public static int Stage(int playerId) {
            var s = Find(playerId);
            if (s == null || s.Phase != Phase.Berserk) return 0;
            if (s.Remaining <= SelfStabTuning.DyingTime) return 3;
            // Elapsed Berserk time divided by StageTime, truncated. For example, 1.5 stages
            // elapsed gives stage 1. The result is capped at 2, because 3 is reserved for the
            // dying window above.
            int stage = (int)((SelfStabTuning.BerserkTime - s.Remaining) / SelfStabTuning.StageTime);
            return stage > 2 ? 2 : stage;
        }

        public static Fix Remaining(int playerId) {
            var s = Find(playerId);
            return s != null && s.Phase == Phase.Berserk ? s.Remaining : Fix.Zero;
        }

        public static Fix Power(int playerId) {
            var s = Find(playerId);
            if (s == null || s.Phase != Phase.Berserk) return Fix.Zero;
            // `t` runs linearly from 1 at the start of Berserk to 0 at the end, so Power falls
            // from 1 to EndPower. For example, with EndPower 0.4 and t 0.5, Power is 0.4 + 0.6 ×
            // 0.5 = 0.7.
            Fix t = Fix.Max(Fix.Zero, Fix.Min(Fix.One, s.Remaining / SelfStabTuning.BerserkTime));
            return SelfStabTuning.EndPower + (Fix.One - SelfStabTuning.EndPower) * t;
        }

        public static Fix SpeedFactor(int playerId) {
            // The base boost, multiplied further while a dash boost runs. Outside the dying window
            // this is the whole answer.
            Fix s = Fix.One + SelfStabTuning.SpeedBoost * Power(playerId);
            if (HasDashBoost(playerId)) s *= Fix.One + SelfStabTuning.DashBoostSpeed;
            Fix dying = DyingProgress(playerId);
            if (dying <= Fix.Zero) return s;
            // Non-null here, because a positive DyingProgress requires a Berserk state.
            var st = Find(playerId);
            if (st.Remaining <= SelfStabTuning.FinaleTime) return (Fix)0.05;
            // Within the dying window the speed blends toward DyingEndSpeed as progress goes from
            // 0 to 1. It is full speed while LimpPhase is under LimpStepShare and multiplied by
            // LimpDrag for the rest of each step. At or below FinaleTime it is a flat 0.05.
            Fix blended = s + (SelfStabTuning.DyingEndSpeed - s) * dying;
            Fix limp = LimpPhase(st.Remaining) < SelfStabTuning.LimpStepShare ? Fix.One : SelfStabTuning.LimpDrag;
            return blended * limp;
        }

        public static void StartDashBoost(int playerId) {
            var s = Find(playerId);
            // Restarts the timer rather than adding to it, and only in Berserk.
            if (s != null && s.Phase == Phase.Berserk) s.DashBoost = SelfStabTuning.DashBoostTime;
        }

        public static bool HasDashBoost(int playerId) {
            var s = Find(playerId);
            return s != null && s.DashBoost > Fix.Zero;
        }

        public static Fix JumpFactor(int playerId) {
            return Fix.One + SelfStabTuning.JumpBoost * Power(playerId);
        }

        public static Fix CooldownFactor(int playerId) {
            var s = Find(playerId);
            if (s == null || s.Phase != Phase.Berserk) return Fix.One;
            Fix t = Fix.Max(Fix.Zero, Fix.Min(Fix.One, s.Remaining / SelfStabTuning.BerserkTime));
            // Linear from CooldownStart when Remaining equals BerserkTime down to CooldownEnd at
            // zero. Outside Berserk the factor is 1.
            return SelfStabTuning.CooldownEnd + (SelfStabTuning.CooldownStart - SelfStabTuning.CooldownEnd) * t;
        }

        public static Fix ExplosionFactor(int playerId) {
            return Fix.One + SelfStabTuning.ExplosionBoost * Power(playerId);
        }

        public static Fix BeamFactor(int playerId) {
            return Fix.One + SelfStabTuning.BeamBoost * Power(playerId);
        }

        public static void AddSlowField(Vec2 position, Fix radius, int ownerId) {
            var f = NewField(position, radius, ownerId, SelfStabTuning.SlowFieldTime, SelfStabTuning.SlowFieldSpeed);
            f.Visual = BloodPoolVisual.Create(position, radius);
        }

        public static void AddPoisonCloud(Vec2 position, int ownerId) {
            var f = NewField(position, SelfStabTuning.PoisonRadius, ownerId, SelfStabTuning.PoisonTime, SelfStabTuning.PoisonSpeed);
            f.Poison = true;
            f.PoisonVisual = PoisonCloudVisual.Create((Vector2)position, (float)SelfStabTuning.PoisonRadius, (float)SelfStabTuning.PoisonTime);
        }

        private static SlowField NewField(Vec2 position, Fix radius, int ownerId, Fix time, Fix speed) {
            var owner = PlayerHandler.Get()?.GetPlayer(ownerId);
            // Team is -1 when the owner cannot be found.
            var f = new SlowField { Position = position, Radius = radius, Remaining = time, Speed = speed, OwnerId = ownerId, Team = owner != null ? owner.Team : -1 };
            fields.Add(f);
            return f;
        }

        public static Fix SlowFactorAt(int playerId, Vec2 position) {
            if (fields.Count == 0) return Fix.One;
            var owner = PlayerHandler.Get()?.GetPlayer(playerId);
            // int.MinValue when the querying player is missing. In that case the team test below
            // is skipped entirely, because it requires a non-null owner.
            int team = owner != null ? owner.Team : int.MinValue;
            Fix factor = Fix.One;
            for (int i = 0; i < fields.Count; i++) {
                var f = fields[i];
                if (f.OwnerId == playerId) continue;
                if (owner != null && f.Team == team) continue;
                if (Vec2.SqrMagnitude(position - f.Position) > f.Radius * f.Radius) continue;
                // Overlapping fields do not multiply; the slowest one wins. For example, fields of
                // 0.5 and 0.7 give 0.5. A field with Speed above 1 never raises the factor above
                // 1.
                if (f.Speed < factor) factor = f.Speed;
            }
            return factor;
        }

        public static void Tick(Fix dt) {
            bool timeStopped = GameTime.IsTimeStopped();

            // Iterates backwards so RemoveAt does not skip an entry. While time is stopped, every
            // field's timer is frozen.
            for (int i = fields.Count - 1; i >= 0; i--) {
                if (timeStopped) break;
                fields[i].Remaining -= dt;
                if (fields[i].Remaining > Fix.Zero) continue;
                fields[i].Visual?.Finish();
                fields[i].PoisonVisual?.Finish();
                fields.RemoveAt(i);
            }

            for (int i = states.Count - 1; i >= 0; i--) {
                var s = states[i];
                var player = PlayerHandler.Get()?.GetPlayer(s.PlayerId);
                // Removes dead or destroyed players even during a time stop. A state still in the
                // Stab phase gets its normal cooldown back.
                if (player == null || !player.IsAlive || s.Slime == null || s.Slime.IsDestroyed) {
                    states.RemoveAt(i);
                    if (s.Phase == Phase.Stab) RestoreCooldown(s);
                    s.Look?.End(BerserkLook.EndKind.Killed);
                    continue;
                }
                // A stopped or frozen player keeps the state but makes no progress, and a button
                // release is not noticed meanwhile.
                if (timeStopped || FreezeBridge.IsPlayerFrozen(s.PlayerId)) continue;

                if (s.Phase == Phase.Stab) {
                    // Letting go before StabTime cancels the stab: the cooldown is restored, any
                    // air slow is undone and the look ends as cancelled.
                    if (!player.AbilityButtonIsDown(s.Button)) {
                        states.RemoveAt(i);
                        RestoreCooldown(s);
                        EndAirSlow(s);
                        s.Look?.End(BerserkLook.EndKind.Cancelled);
                        continue;
                    }
                    s.StabTime += dt;
                    if (s.StabTime >= SelfStabTuning.StabTime) {
                        s.Phase = Phase.Berserk;
                        s.Remaining = SelfStabTuning.BerserkTime;
                        // Air slow ends before Berserk starts. MarkUsed then blocks recasting, and
                        // ResetCooldowns touches every slot except the seppuku one.
                        EndAirSlow(s);
                        MarkUsed(s);
                        ResetCooldowns(s);
                        s.Look?.OnStabbed();
                    }
                } else {
                    // Berserk keeps counting down into negative values if the kill has to wait.
                    s.Remaining -= dt;
                    if (s.DashBoost > Fix.Zero) s.DashBoost -= dt;

                    if (s.Remaining <= Fix.Zero) {
                        // When CanKillNow is false, the state stays and this check repeats every
                        // tick. DyingProgress stays at 1 and SpeedFactor returns 0.05 meanwhile.
                        if (CanKillNow(s)) {
                            states.RemoveAt(i);
                            // The rock form is shattered and the look ended while the state's
                            // references are still valid, before the kill itself.
                            ShatterRockForm(s);
                            s.Look?.End(BerserkLook.EndKind.Died);
                            KillNoEscape(s, player);
                        }
                    }
                }
            }
        }

        private static void KillNoEscape(State s, Player player) {
            var slime = s.Slime;
            // Snapshots of the alive count and the extra life. Died() treats any change in them,
            // or a destroyed slime, as the player already being dead, so the kill is not applied
            // twice.
            int alive = player.playersAndClonesStillAlive;
            var extra = player.ExtraLife;
            bool Died() => slime == null || slime.IsDestroyed || player.playersAndClonesStillAlive != alive || player.ExtraLife != extra;

            var abilities = abilitiesRef(slime);
            if (abilities != null) {
                // Iterates a copy so that changes to the slime's list during the exits cannot
                // break the enumeration.
                foreach (var a in new List<AbilityMonoBehaviour>(abilities)) {
                    if (Died()) return;
                    if (a == null || a.IsDestroyed || !a.gameObject.activeInHierarchy) continue;
                    var comp = a.GetComponent<IAbilityComponent>();
                    if (comp == null) continue;
                    var ft = a.GetComponent<FixTransform>();
                    // Each active ability component is exited as dead by killByChain, with the
                    // player as the killer. The loop stops as soon as Died() reports a change.
                    comp.ExitAbility(new AbilityExitInfo {
                        isDead = true,
                        killerId = s.PlayerId,
                        position = ft != null ? ft.position : player.Position,
                        causeOfDeath = CauseOfDeath.killByChain
                    });
                }
            }
            if (Died()) return;

            // The player-collision kill runs only if the ability exits did not already end the
            // life.
            var collision = slime.GetActivePlayerCollision();
            if (collision != null && !collision.IsDestroyed) {
                collision.killPlayer(s.PlayerId, false, true, CauseOfDeath.killByChain);
            }
        }

        private static void ShatterRockForm(State s) {
            var abilities = abilitiesRef(s.Slime);
            if (abilities == null) return;
            foreach (var a in abilities) {
                if (a == null || a.IsDestroyed || !a.gameObject.activeInHierarchy) continue;
                var bounce = a.GetComponent<BounceBall>();
                if (bounce != null) BloodRock.Shatter(bounce);
            }
        }

        private static bool CanKillNow(State s) {
            // The kill can go ahead when the slime is active, or when an active ability component
            // is holding the player.
            if (s.Slime.gameObject.activeInHierarchy) return true;
            var abilities = abilitiesRef(s.Slime);
            if (abilities == null) return false;
            for (int i = 0; i < abilities.Count; i++) {
                var a = abilities[i];
                if (a != null && !a.IsDestroyed && a.gameObject.activeInHierarchy && a.GetComponent<IAbilityComponent>() != null) return true;
            }
            return false;
        }

        private static void ResetCooldowns(State s) {
            var timers = s.Slime != null ? timersRef(s.Slime) : null;
            var abilities = s.Slime != null ? abilitiesRef(s.Slime) : null;
            if (timers == null || abilities == null) return;
            for (int i = 0; i < timers.Length && i < abilities.Count; i++) {
                var a = abilities[i];
                // The seppuku slot is skipped, so it keeps the long cooldown that Begin set.
                if (a == null || a.IsDestroyed || a.GetComponent<SelfStabMark>() != null) continue;
                timers[i] = (Fix)100000;
            }
        }

        internal static void ApplyAirSlow(State s) {
            // On the ground this ends the air slow instead. In the air it sets the gravity
            // modifier and caps both velocities at StabAirMaxSpeed, keeping their direction. For
            // example, with a max of 2, a velocity of (3,4), whose length is 5, becomes (1.2,1.6).
            var phys = s.Slime.playerPhysics;
            if (phys == null) return;
            if (phys.IsGrounded()) {
                EndAirSlow(s);
                return;
            }
            s.AirSlowed = true;
            phys.gravity_modifier = SelfStabTuning.StabAirGravity;
            var body = s.Slime.body;
            Fix max = SelfStabTuning.StabAirMaxSpeed;
            if (Vec2.SqrMagnitude(body.selfImposedVelocity) > max * max) body.selfImposedVelocity = Vec2.NormalizedSafe(body.selfImposedVelocity) * max;
            if (Vec2.SqrMagnitude(body.externalVelocity) > max * max) body.externalVelocity = Vec2.NormalizedSafe(body.externalVelocity) * max;
        }

        private static void EndAirSlow(State s) {
            // Gravity is reset to 1 only if ApplyAirSlow changed it.
            if (!s.AirSlowed) return;
            s.AirSlowed = false;
            if (s.Slime != null && !s.Slime.IsDestroyed && s.Slime.playerPhysics != null) s.Slime.playerPhysics.gravity_modifier = Fix.One;
        }

        private static void MarkUsed(State s) {
            used.Add(s.PlayerId);
            var abilities = abilitiesRef(s.Slime);
            int index = abilities != null ? abilities.IndexOf(s.Ability) : -1;
            // The seppuku slot becomes the next one replaced on pickup.
            if (index >= 0) nextPickupRef(s.Slime) = index;
        }

        private static void RestoreCooldown(State s) {
            if (s.Ability != null && !s.Ability.IsDestroyed) s.Ability.SetCoolDown(SelfStabTuning.Cooldown);
        }

        public static void ResetAll() {
            foreach (var s in states) {
                // Each look is ended inside its own try block, so one failure does not stop the
                // rest of the cleanup during a level change.
                try { s.Look?.End(BerserkLook.EndKind.Quiet); } catch (Exception e) { Plugin.Log.LogDebug($"Bolum gecisinde temizlik hatasi (onemsiz): {e.Message}"); }
            }
            states.Clear();
            foreach (var f in fields) {
                // Visuals are destroyed outright here rather than finished as Tick does, because
                // the level is being unloaded.
                if (f.Visual != null) UnityEngine.Object.Destroy(f.Visual.gameObject);
                if (f.PoisonVisual != null) UnityEngine.Object.Destroy(f.PoisonVisual.gameObject);
            }
            fields.Clear();
            used.Clear();
            BeamPierce.ResetAll();
            GlacierMelt.ResetAll();
            Shared.SpaceTrash.ResetAll();
            BerserkClusters.ResetAll();
        }

        internal static void DebugSkipStab(int playerId) {
            var s = Find(playerId);
            // Leaves 0.02 short of StabTime, so the stab completes through the normal Tick path,
            // provided the button is still held.
            if (s != null && s.Phase == Phase.Stab) s.StabTime = SelfStabTuning.StabTime - (Fix)0.02;
        }

        internal static void DebugSetRemaining(int playerId, Fix remaining) {
            var s = Find(playerId);
            if (s != null && s.Phase == Phase.Berserk) s.Remaining = remaining;
        }
    }

    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_TickSimulation_SelfStab {
        private static void Postfix(Fix deltaTime) {
            // The manager ticks only while states or fields exist. The other systems tick on every
            // simulation step.
            if (SelfStabManager.AffectsMovement) SelfStabManager.Tick(deltaTime);
            BeamPierce.Tick(deltaTime);
            GlacierMelt.Tick(deltaTime);
            Shared.SpaceTrash.Tick(deltaTime, GameTime.IsTimeStopped());
            BerserkClusters.Tick(deltaTime);
        }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_Updater_PreLevelLoad_SelfStab {
        /// <summary>
        /// Clears all seppuku state before each level loads.
        /// </summary>
        private static void Postfix() { SelfStabManager.ResetAll(); }
    }
}

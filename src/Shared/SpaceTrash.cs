/*
 * Tracks per-platform state for space platforms and turns beam and freeze hits into explosions and
 * later respawns. BeamHit and FreezeHit create a State on first contact and put it in Heating or
 * Glitch. Tick receives the step length and a time-stopped flag and runs at most once per
 * simulation tick. It cools or advances each state, calls Blast when a threshold is reached, and
 * later reactivates the hidden platform. All states live in one static list, and an entry is
 * dropped when its platform is destroyed, cools to zero heat, or respawns.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Shared
{
    /// <summary>
    /// Uzay platformlarinin isinip patlamasi. Isin vurdukca platform isinir, vurulmazsa soguyur; isi
    /// HeatToExplode'a ulasinca titreyerek uc patlamayla yok olur. Dondurma isini platformu titretir,
    /// once kucuk, sonra buyuk patlama gelir. Yok olan platform bir sure sonra, yolda oyuncu yoksa geri gelir.
    /// Patlamalar oyunun el bombasi patlamasi ile yapilir.
    /// </summary>
    internal static class SpaceTrash
    {
        /// <summary>
        /// Each tick with a hit adds one GameTime.FixedTimeStep of heat, and each tick without a
        /// hit removes dt times CoolRate. At full heat an unhit platform therefore needs 1.6 / 0.6
        /// ≈ 2.67 time units to cool to zero.
        /// </summary>
        public static readonly Fix HeatToExplode = (Fix)1.6;
        public static readonly Fix CoolRate = (Fix)0.6;
        /// <summary>
        /// Glitch timeline, measured in dt accumulated since FreezeHit: a small explosion once T
        /// passes 0.55, then the full Blast at 1.15.
        /// </summary>
        public static readonly Fix GlitchBoom1 = (Fix)0.55;
        public static readonly Fix GlitchBoom2 = (Fix)1.15;
        public static readonly Fix BlastScale = (Fix)1.25;
        public static readonly Fix SmallBlastScale = (Fix)0.85;
        /// <summary>
        /// A Gone platform waits this long before it first tries to respawn. While a player blocks
        /// it, it tries again every RespawnRetry.
        /// </summary>
        public static readonly Fix RespawnTime = (Fix)10L;
        public static readonly Fix RespawnRetry = (Fix)0.5;

        // Uzay platformu turu.
        private static readonly PlatformType SpacePlatform = (PlatformType)4;

        /// <summary>
        /// At most one entry per platform, because Get searches with Find before it adds a new one.
        /// </summary>
        static readonly List<State> states = new List<State>();
        /// <summary>
        /// Starts at -1 so the first Tick always runs. ResetAll restores this value.
        /// </summary>
        static int lastTick = -1;

        private static Explosion explosionPrefab;
        /// <summary>
        /// These counters are only incremented in this class.
        /// </summary>
        internal static int DebugExplosions;
        internal static int DebugBlasts;
        internal static int DebugGlitches;
        internal static int DebugRespawns;

        internal sealed class State
        {
            public StickyRoundedRectangle Platform;
            public GameObject Go;
            public Mode Mode;
            public Fix Heat;
            public Fix T;
            public Fix Respawn;
            public int Owner;
            public int Booms;
            /// <summary>
            /// Set by BeamHit and cleared by Tick. It limits heating to one step per tick even when
            /// several beams hit, and it suppresses cooling for that tick.
            /// </summary>
            public bool HitThisTick;
            public Vec2 HitPoint;
            public SpaceTrashLook Look;
        }

        internal enum Mode
        {
            Heating = 0,
            Glitch = 1,
            Gone = 2,
        }

        /// <summary>
        /// Linear scan. Returns null when the platform has no state, which HeatOf treats as zero
        /// heat.
        /// </summary>
        internal static State Find(StickyRoundedRectangle p)
        {
            foreach (var s in states) if (s.Platform == p) return s;
            return null;
        }

        /// <summary>
        /// The look is attached only when the state is first created.
        /// </summary>
        private static State Get(StickyRoundedRectangle p)
        {
            var s = Find(p);
            if (s != null) return s;
            s = new State { Platform = p, Go = p.gameObject, Mode = Mode.Heating };
            s.Look = SpaceTrashLook.Attach(p);
            states.Add(s);
            return s;
        }

        /// <summary>Etkin, yok edilmemis, kaya olmayan bir uzay platformu mu.</summary>
        public static bool Is(StickyRoundedRectangle p)
        {
            // Boulders are excluded even when their platform type matches.
            return p != null && !p.IsDestroyed && p.platformType == SpacePlatform && p.GetComponent<Boulder>() == null && p.gameObject.activeInHierarchy;
        }

        /// <summary>Isin vurusu: tick basina bir kez isiyi bir adim arttirir.</summary>
        public static void BeamHit(StickyRoundedRectangle p, int owner, Vec2 at)
        {
            if (!Is(p)) return;
            var s = Get(p);
            // Only Heating accumulates heat. Glitching or Gone platforms ignore beams.
            if (s.Mode != Mode.Heating) return;
            // Owner and hit point update on every hit, even after this tick's heat step, so the
            // latest hitter owns the explosions.
            s.Owner = owner;
            s.HitPoint = at;
            if (s.HitThisTick) return;
            s.HitThisTick = true;
            s.Heat += GameTime.FixedTimeStep;
        }

        /// <summary>Dondurma isini vurusu: platformu titreme ve iki asamali patlama durumuna sokar.</summary>
        public static void FreezeHit(StickyRoundedRectangle p, int owner)
        {
            if (!Is(p)) return;
            var s = Get(p);
            // A second freeze hit during Glitch does not restart the timer, because only a Heating
            // state can switch.
            if (s.Mode != Mode.Heating) return;
            s.Mode = Mode.Glitch;
            s.T = Fix.Zero;
            s.Booms = 0;
            s.Owner = owner;
            DebugGlitches++;
            s.Look?.StartGlitch();
        }

        public static void Tick(Fix dt, bool timeStopped)
        {
            var tick = Updater.SimulationTicks;
            // Repeated calls within one simulation tick do nothing.
            if (tick == lastTick || states.Count == 0) return;
            lastTick = tick;
            // The loop runs backwards because entries are removed inside it.
            for (var i = states.Count - 1; i >= 0; i--)
            {
                var s = states[i];
                if (s.Go == null || s.Platform == null || s.Platform.IsDestroyed)
                {
                    s.Look?.Remove();
                    states.RemoveAt(i);
                    continue;
                }

                switch (s.Mode)
                {
                    case Mode.Heating:
                        // While time is stopped, cooling pauses but the hit flag is still cleared.
                        if (!s.HitThisTick && !timeStopped) s.Heat -= dt * CoolRate;
                        s.HitThisTick = false;
                        // At zero heat the state is removed, so the next hit starts a fresh State.
                        if (s.Heat <= Fix.Zero)
                        {
                            s.Look?.Remove();
                            states.RemoveAt(i);
                            continue;
                        }

                        var ratio = s.Heat / HeatToExplode;
                        // Shaking starts above 40% of HeatToExplode. For example, heat 1.2 gives a
                        // ratio of 0.75 and a second AddShake argument of (0.75 − 0.4) × 0.25 =
                        // 0.0875, rising to 0.15 at the threshold.
                        if (ratio > (Fix)0.4) s.Platform.GetComponent<ShakablePlatform>()?.AddShake((Fix)0.1, (ratio - (Fix)0.4) * (Fix)0.25, 3, null, null);

                        // Blast switches the mode to Gone and keeps the state in the list, so the
                        // respawn countdown begins on the next tick.
                        if (s.Heat >= HeatToExplode)
                        {
                            Blast(s);
                        }

                        continue;

                    case Mode.Glitch:
                        // While time is stopped, the glitch timer and its shaking pause.
                        if (timeStopped) continue;
                        s.T += dt;
                        s.Platform.GetComponent<ShakablePlatform>()?.AddShake((Fix)0.1, (Fix)0.12, 3, null, null);
                        // Setting Booms to 1 makes the small explosion fire only once.
                        if (s.Booms == 0 && s.T >= GlitchBoom1)
                        {
                            s.Booms = 1;
                            Explode(Center(s.Platform), SmallBlastScale, s.Owner);
                            s.Look?.SmallBoom();
                        }

                        if (s.T < GlitchBoom2) continue;
                        Blast(s);
                        continue;

                    // Only Gone reaches the respawn code below the switch.
                    case Mode.Gone:
                        break;
                    default:
                        continue;
                }

                if (!timeStopped) s.Respawn -= dt;
                if (s.Respawn > Fix.Zero) continue;

                // The respawn waits while any living player is inside the platform or within 1.2
                // of it.
                if (PlayerInTheWay(s.Platform))
                {
                    s.Respawn = RespawnRetry;
                    continue;
                }

                s.Go.SetActive(true);
                DebugRespawns++;
                s.Look?.WarpIn();
                // Removing the state after a respawn makes the platform come back with no heat.
                states.RemoveAt(i);
            }
        }

        /// <summary>
        /// Places three explosions along the direction taken from the platform's rotation: at the
        /// centre and at ±0.65 of its half-length. With an x extent of 2 and a radius of 0.5, half
        /// is 2.5 and the offsets are ±1.625. The GameObject is then deactivated, not destroyed, so
        /// Tick keeps the state.
        /// </summary>
        private static void Blast(State s)
        {
            var p = s.Platform;
            var center = Center(p);
            var dir = new Vec2(p.rr.rotation);
            var half = p.rr.CalcExtents().x + p.rr.radius;
            for (var k = -1; k <= 1; k++)
            {
                Explode(center + dir * (half * (Fix)0.65 * (Fix)k), BlastScale, s.Owner);
            }

            DebugBlasts++;
            s.Look?.Blast();
            s.Mode = Mode.Gone;
            s.Respawn = RespawnTime;
            s.Heat = Fix.Zero;
            p.gameObject.SetActive(false);
        }

        private static Vec2 Center(StickyRoundedRectangle p)
        {
            return p.rr.position;
        }

        private static void Explode(Vec2 pos, Fix scale, int owner)
        {
            var prefab = ExplosionPrefab();
            // No explosion is spawned while no grenade prefab has been found.
            if (prefab == null) return;
            var explosion = FixTransform.InstantiateFixed<Explosion>(prefab, pos);
            var collider = explosion.GetComponent<IPhysicsCollider>();
            // The collider scale sets the size of the explosion, and PlayerOwnerId credits the
            // hitter.
            if (collider != null) collider.Scale = scale;
            explosion.PlayerOwnerId = owner;
            DebugExplosions++;
        }

        // El bombasi yeteneginin patlama prefabini yetenek listesinden bulur ve saklar.
        private static Explosion ExplosionPrefab()
        {
            // Only a found prefab is cached, so a failed search repeats on every call.
            if (explosionPrefab != null) return explosionPrefab;
            var icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (icons == null) return null;
            foreach (var sprite in icons.sprites)
            {
                var thrower = sprite.associatedGameObject != null ? sprite.associatedGameObject.GetComponent<ThrowItem2>() : null;
                var grenade = thrower != null && thrower.ItemPrefab != null ? thrower.ItemPrefab.GetComponent<GrenadeExplode>() : null;
                if (grenade != null && grenade.explosion != null) return explosionPrefab = grenade.explosion;
            }
            return null;
        }

        private static bool PlayerInTheWay(StickyRoundedRectangle platform)
        {
            var margin = (Fix)1.2;
            foreach (var player in PlayerHandler.Get().PlayerList())
            {
                if (player == null || !player.IsAlive) continue;
                var pos = player.Position;
                if (platform.ContainsPoint(pos) || Vec2.Distance(platform.GetClosestPoint(pos), pos) < margin) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears all states and the tick guard, so the next Tick runs.
        /// </summary>
        public static void ResetAll()
        {
            states.Clear();
            lastTick = -1;
        }

        /// <summary>
        /// Returns the fraction of the explosion threshold only for Heating states. For example,
        /// heat 0.8 gives 0.5.
        /// </summary>
        internal static float HeatOf(StickyRoundedRectangle p)
        {
            var s = Find(p);
            if (s == null || s.Mode != Mode.Heating) return 0f;
            return Mathf.Clamp01((float)(s.Heat / HeatToExplode));
        }

        internal static bool DebugIsGone(StickyRoundedRectangle p)
        {
            return Find(p)?.Mode == Mode.Gone;
        }
        /// <summary>
        /// Only Gone states are changed.
        /// </summary>
        internal static void DebugSetRespawn(StickyRoundedRectangle p, Fix t)
        {
            var s = Find(p);
            if (s != null && s.Mode == Mode.Gone)
            {
                s.Respawn = t;
            }
        }
    }
}

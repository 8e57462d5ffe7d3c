/*
 * Lets a berserk owner's own unreflected beam drill tunnels into platforms, and lets later beams
 * and other rays pass through tunnels that are finished. AfterRaycast runs after the vanilla beam
 * raycast. For a drilling beam, Drill finds or creates a tunnel, deepens it each call and shortens
 * the beam to the tunnel's bottom; once through, ContinueBeyond casts again past the far side.
 * Tunnels live in one static list and keep their entry, direction and radius in platform-local
 * units, converted through the collider's frame on every read, so they follow a moving, rotating
 * or rescaled platform. Tick must run every simulation step: a tunnel no beam has marked as Seen
 * since the last tick builds up Unseen time and heals, while Heal and ResetAll remove tunnels at
 * once.
 */
namespace MiraVia.Abilities.SelfStab {
    using BoplFixedMath;
    using HarmonyLib;
    using System.Collections.Generic;
    using UnityEngine;

    // A berserk player's beam drills tunnels into platforms. This is a postfix
    // on `DetPhysics.RaycastBeam`: the vanilla hit is kept as it is unless the
    // beam is drilling, in which case it stops inside the tunnel; once a tunnel
    // is through, beams continue beyond the platform. Tunnels are stored in
    // platform-local coordinates so they move with the platform, and heal when
    // no beam has touched them for a while.
    [HarmonyPatch]
    internal static class BeamPierce {
        /// <summary>
        /// Caps every stepped loop here (thickness probes, back-to-surface, hollow skipping, path
        /// sampling); with Step at 0.15 that bounds a walk to 120 units.
        /// </summary>
        private const int MaxSteps = 800;

        // true while any tunnel is through
        internal static bool AnyThrough;
        /// <summary>
        /// In this class it is only ever reset, in ResetAll.
        /// </summary>
        internal static int RayDepth;
        // set while PassRay casts again beyond a tunnel
        private static bool passing;
        internal static int DebugProjectilePasses, DebugRayPasses, DebugBeamPasses, DebugHeals, DebugInsideStarts;

        // debug trace of the drilling, capped at 400 lines
        internal static bool DebugTraceOn;
        internal static readonly List<string> DebugTrace = new List<string>();

        /// <summary>
        /// Each line is prefixed with the simulation tick; once 400 lines are stored, further lines
        /// are dropped without notice.
        /// </summary>
        private static void Trace(string s) {
            if (DebugTraceOn && DebugTrace.Count < 400) DebugTrace.Add(Updater.SimulationTicks + ": " + s);
        }

        /// <summary>
        /// Counts every listed tunnel, including ones whose platform has died but which Tick has
        /// not yet removed.
        /// </summary>
        public static int Count => tunnels.Count;
        internal static Tunnel DebugNewest => tunnels.Count > 0 ? tunnels[tunnels.Count - 1] : null;
        internal static bool DebugAnyThrough {
            get { foreach (Tunnel t in tunnels) if (t.Through && t.Alive) return true; return false; }
        }
        /// <summary>
        /// AnyThrough is refreshed only when a tunnel breaks through or a tunnel is removed, so it
        /// can stay true until Tick drops a tunnel whose platform died; HasThrough and PathClear
        /// still check Alive per tunnel.
        /// </summary>
        private static void RefreshAnyThrough() {
            bool any = false;
            foreach (Tunnel t in tunnels) if (t.Through && t.Alive) { any = true; break; }
            AnyThrough = any;
        }

        // Platform frame (center, rotation) from its physics collider, falling
        // back to the rounded rect itself
        private static void Frame(StickyRoundedRectangle p, out Vec2 center, out Vec2 rot) {
            // The platform's rotation is taken as the unit complex number along the collider box's
            // right axis; if the collider isn't registered or that axis is zero, the rounded
            // rect's own position and rotation are used instead.
            DetPhysics det = DetPhysics.Get();
            if (det != null && p.rr != null && !p.rr.IsDestroyed &&
                rrIndexRef(det.roundedRects).TryGetValue(p.rr.GetPhysicsParent().instanceId, out int i)) {
                Box b = det.roundedRects.colliders[i].box;
                rot = Vec2.NormalizedSafe(b.right);
                if (Vec2.SqrMagnitude(rot) > Fix.Zero) { center = b.center; return; }
            }
            center = p.rr.position;
            rot = new Vec2(p.rr.rotation);
        }

        /// <summary>
        /// For a unit rotation, multiplying by its conjugate rotates by the opposite angle, which
        /// undoes the platform's rotation.
        /// </summary>
        private static Vec2 Conj(Vec2 v) { return new Vec2(v.x, -v.y); }

        /// <summary>
        /// Translate, unrotate, then divide by scale (floored at 0.01). Example: center (2,0),
        /// rotation (0,1) i.e. 90°, scale 2, world (2,4): (0,4)·(0,-1) = (4,0), halved = (2,0);
        /// ToWorld maps (2,0) back to (2,4).
        /// </summary>
        private static Vec2 ToLocal(StickyRoundedRectangle p, Vec2 world) {
            Frame(p, out Vec2 c, out Vec2 r);
            return Vec2.ComplexMul(world - c, Conj(r)) / Fix.Max(p.rr.Scale, (Fix)0.01);
        }

        /// <summary>
        /// Directions only rotate, with no translation or scale, so a unit direction stays unit
        /// length.
        /// </summary>
        private static Vec2 ToLocalDir(StickyRoundedRectangle p, Vec2 dir) {
            Frame(p, out Vec2 c, out Vec2 r);
            return Vec2.ComplexMul(dir, Conj(r));
        }

        internal static Vec2 ToWorld(StickyRoundedRectangle p, Vec2 local) {
            Frame(p, out Vec2 c, out Vec2 r);
            return c + Vec2.ComplexMul(local * p.rr.Scale, r);
        }

        internal static Vec2 ToWorldDir(StickyRoundedRectangle p, Vec2 local) {
            Frame(p, out Vec2 c, out Vec2 r);
            return Vec2.ComplexMul(local, r);
        }

        // the nearest tunnel on this platform with a similar direction whose
        // entry lies within its keep radius of the hit point (platform-local)
        private static Tunnel Find(StickyRoundedRectangle platform, Vec2 local, Vec2 localDir) {
            Tunnel best = null;
            Fix bestDistance = Fix.Zero;
            for (int i = 0; i < tunnels.Count; i++) {
                Tunnel t = tunnels[i];
                // Healing tunnels are skipped, so a beam hitting where one was starts a fresh
                // tunnel.
                if (t.Platform != platform || t.Healing) continue;
                if (Vec2.Dot(t.LocalDir, localDir) < SelfStabTuning.BeamHoleKeepDot) continue;
                Fix d = Vec2.Distance(t.LocalEntry, local);
                if (d > t.LocalRadius * SelfStabTuning.BeamHoleKeep) continue;
                // A strict comparison means that among equally near tunnels the earliest in the
                // list wins; reusing a nearby tunnel lets a slightly jittering beam keep deepening
                // the same hole.
                if (best == null || d < bestDistance) { bestDistance = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// Half the beam's width times its scale and a tuning factor, clamped to the tuning's min
        /// and max radius, in world units.
        /// </summary>
        internal static Fix HoleRadius(DetPhysics det, Fix beamScale) {
            return Fix.Clamp(det.beamWidth * beamScale * (Fix)0.5 * SelfStabTuning.BeamHoleWidth,
                SelfStabTuning.BeamHoleMinRadius, SelfStabTuning.BeamHoleMaxRadius);
        }

        /// <summary>
        /// Treats each live tunnel on the platform as a capsule from its entry to its drilled depth
        /// with radius scaled by frac; margins extend it before the entry, and past the exit only
        /// for a through tunnel. The except tunnel is ignored so Drill doesn't skip through its own
        /// hole.
        /// </summary>
        private static bool InHollow(StickyRoundedRectangle platform, Vec2 p, Fix frac, Tunnel except, bool margins) {
            for (int i = 0; i < tunnels.Count; i++) {
                Tunnel t = tunnels[i];
                if (t == except || t.Platform != platform || !t.Alive) continue;
                // Drilled never exceeds Thickness, so a capsule never reaches past the measured
                // far side.
                Fix depth = t.Drilled;
                if (depth <= Fix.Zero) continue;
                Vec2 dir = t.Dir;
                Vec2 from = t.Entry;
                Vec2 to = from + dir * depth;
                if (margins) {
                    from -= dir * SelfStabTuning.BeamHoleMargin;
                    if (t.Through) to += dir * SelfStabTuning.BeamHoleMargin;
                }
                Fix r = t.Radius * frac;
                if (SqrDistToSegment(p, from, to) <= r * r) return true;
            }
            return false;
        }

        // Does the whole path from the entry along the direction lie inside
        // open tunnels? (sampled every Step)
        internal static bool PathClear(StickyRoundedRectangle platform, Vec2 entry, Vec2 dir, Fix length) {
            // Samples start at 0 and advance by Step while below length, then the endpoint itself
            // is checked. Example: length 0.4 checks 0, 0.15, 0.30 and 0.4. Samples may lie in
            // different tunnels; each only has to be inside some live tunnel of this platform.
            if (!AnyThrough || platform == null) return false;
            int g = 0;
            for (Fix d = Fix.Zero; d < length && g < MaxSteps; d += Step, g++) {
                if (!InHollow(platform, entry + dir * d, SelfStabTuning.BeamHolePass, null, true)) return false;
            }
            return InHollow(platform, entry + dir * length, SelfStabTuning.BeamHolePass, null, true);
        }

        // whether this platform has a tunnel that is through (`AnyThrough`
        // may come from another platform)
        private static bool HasThrough(StickyRoundedRectangle platform) {
            // Unlike AnyThrough this is computed live and per platform.
            for (int i = 0; i < tunnels.Count; i++) {
                if (tunnels[i].Platform == platform && tunnels[i].Through && tunnels[i].Alive) return true;
            }
            return false;
        }

        /// <summary>
        /// Projects p onto the segment with t clamped to [0,1]; a zero-length segment uses a
        /// itself. Example: a (0,0), b (2,0), p (3,1): t = 6/4 clamped to 1, closest point (2,0),
        /// result 2.
        /// </summary>
        private static Fix SqrDistToSegment(Vec2 p, Vec2 a, Vec2 b) {
            Vec2 ab = b - a;
            Fix denom = Vec2.SqrMagnitude(ab);
            Fix t = denom > Fix.Zero ? Fix.Clamp01(Vec2.Dot(p - a, ab) / denom) : Fix.Zero;
            return Vec2.SqrMagnitude(p - (a + ab * t));
        }

        // A through tunnel containing the world point p; with a platform given,
        // only that platform's tunnels count
        internal static Tunnel ThroughHoleAt(StickyRoundedRectangle platform, Vec2 p) {
            // Uses the full radius with a margin at both ends and returns the first match in list
            // order, not the nearest.
            if (!AnyThrough) return null;
            Fix margin = SelfStabTuning.BeamHoleMargin;
            for (int i = 0; i < tunnels.Count; i++) {
                Tunnel t = tunnels[i];
                if (!t.Through || !t.Alive) continue;
                if (platform != null && t.Platform != platform) continue;
                Vec2 dir = t.Dir;
                Vec2 from = t.Entry - dir * margin;   // margin before the entry
                Vec2 to = t.Exit + dir * margin;      // and beyond the exit
                Fix r = t.Radius;
                if (SqrDistToSegment(p, from, to) <= r * r) return t;
            }
            return null;
        }

        /// <summary>
        /// A low priority puts this postfix after postfixes of normal priority on the same method,
        /// so it sees their result.
        /// </summary>
        [HarmonyPatch(typeof(DetPhysics), "RaycastBeam", typeof(int))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void AfterRaycast(DetPhysics __instance, int ind) {
            // With no berserk player and no through tunnel the vanilla result is left untouched.
            bool berserkMode = SelfStabManager.Any;
            if (!berserkMode && !AnyThrough) return;

            // A ref into the struct array, so writes to body.distance change the stored beam
            // itself.
            ref DetPhysics.BeamBody body = ref __instance.beamBodies[ind];
            FixTransform[] hits = hitRef(__instance);
            Vec2 origin = body.position;
            Vec2 dir = Vec2.NormalizedSafe(body.direction);

            // only a berserk player's own, unreflected beam drills
            bool drilling = berserkMode && SelfStabManager.IsBerserk(body.ownerId) && !reflectedRef(__instance)[ind];

            // the beam starts inside a platform
            if (drilling || AnyThrough) {
                // A beam fired from inside a platform gets no usable surface hit from the vanilla
                // raycast, so the origin point is tested against all rounded rects directly.
                RaycastInformation inside = __instance.PointCheckAllRoundedRects(origin);
                var p = inside && inside.pp.fixTrans != null ? inside.pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
                if (p != null && !p.IsDestroyed && p.rr != null && !p.rr.IsDestroyed) {
                    // From inside, the first probe already overlaps, so this is roughly the
                    // distance from the origin to the far surface.
                    Fix thickness = Thickness(__instance, p, origin, dir);
                    if (HasThrough(p) && PathClear(p, origin, dir, thickness)) {
                        DebugBeamPasses++;
                        // hitDist is zero because the path starts at the origin itself.
                        ContinueBeyond(__instance, ind, ref body, hits, origin, dir, Fix.Zero, thickness);
                        return;
                    }
                    // glaciers and space trash handle beam hits themselves;
                    // otherwise drill from the surface behind the origin
                    if (drilling && !GlacierMelt.IsGlacier(p) && !MiraVia.Shared.SpaceTrash.Is(p)) {
                        // Entry is placed on the rear surface by using -back as hitDist, and
                        // startDepth = back counts the tunnel as already drilled up to the origin.
                        // Example: back 0.6 gives entry 0.6 behind the origin and depth 0.6, so
                        // the beam ends at the origin until drilling advances.
                        Fix back = BackToSurface(__instance, p, origin, dir);
                        if (DebugTraceOn) Trace(string.Format("icerden: namlu {0} geri {1:0.00} kalinlik {2:0.00} vanilya {3} {4:0.00}",
                            new object[] { (Vector2)origin, (float)back, (float)thickness,
                                hits[ind] != null ? hits[ind].name : "-", (float)body.distance }));
                        DebugInsideStarts++;
                        Drill(__instance, ind, ref body, hits, p, origin, dir, -back, back);
                        return;
                    }
                }
            }

            FixTransform vanillaHit = hits[ind];
            var platform = vanillaHit != null && !vanillaHit.IsDestroyed
                ? vanillaHit.GetComponent<StickyRoundedRectangle>() : null;
            if (platform == null || platform.rr == null || platform.IsDestroyed) return; // not a platform: leave the vanilla hit

            // Distances along the beam are measured from the origin, so this is also where the
            // platform surface starts.
            Fix hitDist = body.distance; // vanilla distance up to the hit point
            Vec2 hit = origin + dir * hitDist;
            if (DebugTraceOn && drilling) Trace(string.Format("vanilya: namlu {0} carpti {1} uzaklik {2:0.00}",
                (Vector2)origin, platform.name, (float)hitDist));

            // a through tunnel at the hit point: the beam continues beyond it
            if (AnyThrough && HasThrough(platform)) {
                // Measured from the hit point along the beam, which need not match any tunnel's
                // own entry and direction.
                Fix thickness = Thickness(__instance, platform, hit, dir);
                if (PathClear(platform, hit, dir, thickness)) {
                    DebugBeamPasses++;
                    ContinueBeyond(__instance, ind, ref body, hits, origin, dir, hitDist, thickness);
                    return;
                }
            }

            if (!drilling) return; // not drilling: keep the vanilla hit

            // glaciers and space trash take the hit themselves
            if (GlacierMelt.IsGlacier(platform)) { GlacierMelt.BeamHit(platform, hit, dir); return; }
            // While time is stopped for the owner the trash takes no hit; in both branches the
            // vanilla hit is kept.
            if (MiraVia.Shared.SpaceTrash.Is(platform)) {
                if (!GameTime.IsTimeStoppedFor(body.ownerId)) MiraVia.Shared.SpaceTrash.BeamHit(platform, body.ownerId, hit);
                return;
            }
            // Surface drilling starts at depth zero.
            Drill(__instance, ind, ref body, hits, platform, origin, dir, hitDist, Fix.Zero);
        }

        /// <summary>
        /// Creates or reuses a tunnel, marks it as seen, re-measures its thickness from its own
        /// entry, advances its depth, then either ends the beam at the tunnel's bottom or continues
        /// it past the platform.
        /// </summary>
        private static void Drill(DetPhysics det, int ind, ref DetPhysics.BeamBody body, FixTransform[] hits,
                StickyRoundedRectangle platform, Vec2 origin, Vec2 dir, Fix hitDist, Fix startDepth) {
            Vec2 entry = origin + dir * hitDist;
            Vec2 local = ToLocal(platform, entry);
            Vec2 localDir = ToLocalDir(platform, dir);
            Tunnel tunnel = Find(platform, local, localDir);
            if (tunnel == null) {
                Fix radius = HoleRadius(det, body.scale);
                // The radius is stored divided by the platform scale so it grows and shrinks with
                // the platform.
                tunnel = new Tunnel {
                    Platform = platform,
                    LocalEntry = local,
                    LocalDir = localDir,
                    LocalRadius = radius / Fix.Max(platform.rr.Scale, (Fix)0.01),
                    Depth = startDepth
                };
                tunnels.Add(tunnel);
                tunnel.Visual = BeamScarVisual.Create(tunnel);
            }
            // Seen stops the next Tick from counting this step as unseen, and clearing Unseen
            // restarts the heal timer.
            tunnel.Seen = true;
            tunnel.Unseen = Fix.Zero;
            Vec2 wEntry = ToWorld(platform, tunnel.LocalEntry);
            Vec2 wDir = ToWorldDir(platform, tunnel.LocalDir);
            // Re-measured on every hit, so a platform that moved, rotated or rescaled updates what
            // counts as through.
            tunnel.Thickness = Thickness(det, platform, wEntry, wDir);
            if (DebugTraceOn) Trace(string.Format("del: giris {0} yon {1} kalinlik {2:0.00} derinlik {3:0.00} delik {4}",
                new object[] { (Vector2)wEntry, (Vector2)wDir, (float)tunnel.Thickness, (float)tunnel.Depth, tunnels.IndexOf(tunnel) }));
            // The time to pierce is about BeamPierceMaxTime while the speed lies within its clamp;
            // thin platforms hit the minimum speed and finish sooner, thick ones hit the maximum
            // and take longer. Nothing advances while the owner's time is stopped.
            if (!GameTime.IsTimeStoppedFor(body.ownerId) && tunnel.Depth < tunnel.Thickness) {
                // drilling speed scales with thickness, within limits
                Fix speed = Fix.Clamp(tunnel.Thickness / SelfStabTuning.BeamPierceMaxTime,
                    SelfStabTuning.BeamPierceSpeed, SelfStabTuning.BeamPierceMaxSpeed);
                tunnel.Depth += speed * GameTime.FixedTimeStep;
                // skip through space already hollowed by other tunnels
                for (int g = 0; g < MaxSteps && tunnel.Depth < tunnel.Thickness &&
                        InHollow(platform, wEntry + wDir * tunnel.Depth, (Fix)0.9, tunnel, false); g++) {
                    // Jumps by Step while the point lies within 0.9 of another tunnel's radius, so
                    // crossing an existing hole costs no drilling time.
                    tunnel.Depth += Step;
                }
            }

            // The hit is reported as the platform even when the beam started inside it.
            FixTransform vanillaHit = platform.GetComponent<FixTransform>();
            if (vanillaHit != null) hits[ind] = vanillaHit;

            if (tunnel.Depth < tunnel.Thickness) {
                // not through yet: the beam ends at the tunnel's bottom
                tunnel.Through = false;
                // Clamped at zero for inside starts, where hitDist is negative and depth may not
                // yet exceed the distance back to the surface.
                body.distance = Fix.Max(Fix.Zero, hitDist + tunnel.Depth);
                return;
            }

            // The cache refresh and break-through visual happen only on the first step that goes
            // through.
            if (!tunnel.Through) {
                tunnel.Through = true;
                RefreshAnyThrough();
                tunnel.Visual?.BrokeThrough();
            }
            // Depth may run at most one unit past the thickness; if the platform later measures
            // more than a unit thicker, the next call finds the tunnel not through again.
            tunnel.Depth = Fix.Min(tunnel.Depth, tunnel.Thickness + Fix.One);
            // Thickness is measured here from the current hit along the current beam, not along
            // the tunnel's stored axis.
            ContinueBeyond(det, ind, ref body, hits, origin, dir, hitDist, Thickness(det, platform, entry, dir));
        }

        /// <summary>
        /// Walks backward in Step increments while the point behind is still inside the collider;
        /// the rear surface lies within one more Step. Returns zero if the collider isn't
        /// registered.
        /// </summary>
        private static Fix BackToSurface(DetPhysics det, StickyRoundedRectangle platform, Vec2 origin, Vec2 dir) {
            int rid = platform.rr.GetPhysicsParent().instanceId;
            if (!rrIndexRef(det.roundedRects).TryGetValue(rid, out int idx)) return Fix.Zero;
            RoundedRect rr = det.roundedRects.colliders[idx];
            Fix back = Fix.Zero;
            for (int g = 0; g < MaxSteps && rr.OverlapPoint(origin - dir * (back + Step)); g++) back += Step;
            return back;
        }

        /// <summary>
        /// Copies the collider box into Unity floats: center, unit axes (falling back to world axes
        /// when a box vector is near zero), the lengths of the box vectors and the corner radius.
        /// Returns false, with everything zero, when the platform or collider is unavailable.
        /// </summary>
        internal static bool Shape(StickyRoundedRectangle platform, out Vector2 center,
                out Vector2 right, out Vector2 up, out float ex, out float ey, out float radius) {
            center = right = up = Vector2.zero;
            ex = ey = radius = 0f;
            DetPhysics det = DetPhysics.Get();
            if (det == null || platform == null || platform.IsDestroyed || platform.rr == null || platform.rr.IsDestroyed) return false;
            int rid = platform.rr.GetPhysicsParent().instanceId;
            if (!rrIndexRef(det.roundedRects).TryGetValue(rid, out int idx)) return false;
            RoundedRect rr = det.roundedRects.colliders[idx];
            center = (Vector2)rr.box.center;
            Vector2 r = (Vector2)rr.box.right, u = (Vector2)rr.box.up;
            ex = r.magnitude; ey = u.magnitude;
            right = ex > 1e-5f ? r / ex : Vector2.right;
            up = ey > 1e-5f ? u / ey : Vector2.up;
            radius = (float)rr.radius;
            return true;
        }

        // the beam continues beyond the platform
        private static void ContinueBeyond(DetPhysics det, int ind, ref DetPhysics.BeamBody body,
                FixTransform[] hits, Vec2 origin, Vec2 dir, Fix hitDist, Fix thickness) {
            // The 0.05 extra keeps the new cast from starting on the platform's own far surface.
            Fix start = hitDist + thickness + (Fix)0.05;
            Vec2 from = origin + dir * start;
            Fix len = det.maxBeamDistance;
            RaycastInformation rest = det.RaycastToClosest(from, dir, len, det.beamHitMask);
            // When nothing is hit, the beam runs the full maximum distance from the new start.
            Fix restDist = rest ? Fix.Min(rest.nearDist, len) : len;
            // the beam also stops at the water surface (except on space levels)
            if (Constants.leveltype != LevelType.space && dir.y < Fix.Zero) {
                // Distance along the beam down to the water line; only downward beams can reach
                // it. Example: starting 2 above the water with dir.y = -0.5 gives 4.
                Fix toWater = (from.y - Constants.WATER_HEIGHT) / -dir.y;
                if (toWater >= Fix.Zero && toWater < restDist) restDist = toWater;
            }
            hits[ind] = rest && rest.pp.fixTrans != null ? rest.pp.fixTrans : null;
            body.distance = start + restDist;
        }

        // How deep the platform is along the direction from the entry point,
        // measured in steps of Step
        internal static Fix Thickness(DetPhysics det, StickyRoundedRectangle platform, Vec2 entry, Vec2 dir) {
            // Probing starts 0.45 before the entry and takes up to 10 steps (to 0.9 past it) to
            // find the collider; a missing collider gives 3 and never finding it gives 0.15.
            int rid = platform.rr.GetPhysicsParent().instanceId;
            if (!rrIndexRef(det.roundedRects).TryGetValue(rid, out int idx)) return (Fix)3;
            RoundedRect rr = det.roundedRects.colliders[idx];
            Fix back = -(Fix)0.45;
            int g = 0;
            for (; g < 10 && !rr.OverlapPoint(entry + dir * back); g++) back += Step;
            if (g >= 10) return (Fix)0.15; // never reached the platform
            // Returns the first outside sample's distance, at least Step. Example: entry on the
            // surface of a platform 1.0 deep, with samples at 0 to 0.90 inside, returns 1.05;
            // results fall on multiples of 0.15.
            for (; g < MaxSteps; g++) {
                if (!rr.OverlapPoint(entry + dir * back)) return Fix.Max(Step, back);
                back += Step;
            }
            return back;
        }

        // A ray that hits a platform where a through tunnel is open casts
        // again from beyond the platform, with distances kept from the origin
        internal static void PassRay(DetPhysics det, Vec2 origin, Vec2 dir, Fix distance, ref RaycastInformation result,
                System.Func<Vec2, Vec2, Fix, RaycastInformation> raycast) {
            // Each pass recasts from thickness + 0.05 past the hit's near point with the remaining
            // distance, then adds the offset back. Since nearDist already includes earlier
            // offsets, offsets accumulate. Example: distance 10, hit at 2, thickness 1.05: offset
            // 3.1, recast 6.9; a hit 1.5 further reports nearDist 4.6.
            Fix offset = Fix.Zero;
            for (int i = 0; i < 3; i++) {   // at most three platforms in a row
                if (!result || result.pp.fixTrans == null || result.pp.fixTrans.IsDestroyed) return;
                var p = result.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
                if (p == null || !HasThrough(p)) return;
                Fix thickness = Thickness(det, p, result.nearPos, dir);
                if (!PathClear(p, result.nearPos, dir, thickness)) return;
                DebugRayPasses++;
                Fix pass = thickness + (Fix)0.05;
                offset = result.nearDist + pass;
                if (offset >= distance) { result = RaycastInformation.Empty(); return; }
                Vec2 from = origin + dir * offset;
                // Passing lets code called by the raycast tell this recast apart; the finally
                // clears it even if the cast throws.
                passing = true;
                try { result = raycast(from, dir, distance - offset); }
                finally { passing = false; }
                if (!result) { result = RaycastInformation.Empty(); return; }
                result.nearDist += offset;
                result.farDist += offset;
            }
        }

        internal static bool Passing => passing;

        // fills the holes of the given platform
        internal static void Heal(StickyRoundedRectangle platform) {
            // Iterates backward so RemoveAt doesn't skip entries; the tunnel is flagged Healing
            // before removal so any remaining reference sees it as not alive.
            bool removed = false;
            for (int i = tunnels.Count - 1; i >= 0; i--) {
                Tunnel t = tunnels[i];
                if (t.Platform != platform) continue;
                if (t.Healing) continue;
                t.Healing = true;
                t.Visual?.Heal();
                tunnels.RemoveAt(i);
                removed = true;
            }
            if (removed) { DebugHeals++; RefreshAnyThrough(); }
        }

        /// <summary>
        /// Dead tunnels close without a heal animation. A Seen tunnel only has its flag cleared, so
        /// the first tick without a hit starts the count. With heal time H, a tunnel heals after
        /// the first n unhit ticks for which n·dt ≥ H, and time stops pause the count.
        /// </summary>
        public static void Tick(Fix dt) {
            if (tunnels.Count == 0) return;
            bool frozen = GameTime.IsTimeStopped(); // holes don't heal while time is stopped
            bool removed = false;
            for (int i = tunnels.Count - 1; i >= 0; i--) {
                Tunnel t = tunnels[i];
                if (!t.Alive) {
                    t.Visual?.Close();
                    tunnels.RemoveAt(i);
                    removed = true;
                    continue;
                }
                if (t.Seen) { t.Seen = false; continue; }
                // not touched by a beam this step: heals after HoleHealTime
                if (!frozen) t.Unseen += dt;
                if (t.Unseen < SelfStabTuning.HoleHealTime) continue;
                t.Visual?.Heal();
                tunnels.RemoveAt(i);
                removed = true;
            }
            if (removed) RefreshAnyThrough();
        }

        // New round: all holes and their visuals go
        public static void ResetAll() {
            // Visuals are closed rather than healed, so no heal animation plays across rounds.
            foreach (Tunnel t in tunnels) t.Visual?.Close();
            tunnels.Clear();
            AnyThrough = false;
            RayDepth = 0;
            passing = false;
        }

        // Debug: a through tunnel from the given entry point along the direction
        internal static Tunnel DebugMakeThrough(StickyRoundedRectangle platform, Vec2 entryWorld, Vec2 dirWorld) {
            // Normalizes the direction first, uses the fixed tuning radius instead of one derived
            // from beam width, and makes the tunnel through at once with depth equal to thickness.
            DetPhysics det = DetPhysics.Get();
            dirWorld = Vec2.NormalizedSafe(dirWorld);
            Tunnel tunnel = new Tunnel {
                Platform = platform,
                LocalEntry = ToLocal(platform, entryWorld),
                LocalDir = ToLocalDir(platform, dirWorld),
                LocalRadius = SelfStabTuning.BeamTunnelRadius / Fix.Max(platform.rr.Scale, (Fix)0.01)
            };
            tunnel.Thickness = Thickness(det, platform, entryWorld, dirWorld);
            tunnel.Depth = tunnel.Thickness;
            tunnel.Through = true;
            tunnels.Add(tunnel);
            tunnel.Visual = BeamScarVisual.Create(tunnel);
            RefreshAnyThrough();
            return tunnel;
        }

        /// <summary>
        /// Harmony field accessors for DetPhysics's per-beam reflected flags, per-beam hit
        /// transforms and the physics list's map from instance id to collider index.
        /// </summary>
        private static readonly AccessTools.FieldRef<DetPhysics, bool[]> reflectedRef =
            AccessTools.FieldRefAccess<DetPhysics, bool[]>("beamIsReflected");
        private static readonly AccessTools.FieldRef<DetPhysics, FixTransform[]> hitRef =
            AccessTools.FieldRefAccess<DetPhysics, FixTransform[]>("beamRaycastHitRRs");
        private static readonly AccessTools.FieldRef<PhysicsBodyList<RoundedRect>, Dictionary<int, int>> rrIndexRef =
            AccessTools.FieldRefAccess<PhysicsBodyList<RoundedRect>, Dictionary<int, int>>("instanceIdToColliderIndex");

        // sampling step for tunnel paths and thickness measurement
        private static readonly Fix Step = (Fix)0.15;

        /// <summary>
        /// List order matters: Find breaks ties by it, ThroughHoleAt returns the first match and
        /// DebugNewest the last entry.
        /// </summary>
        private static readonly List<Tunnel> tunnels = new List<Tunnel>();

        /// <summary>
        /// Geometry is stored platform-local; the world-space properties call Frame on every read.
        /// </summary>
        internal sealed class Tunnel {
            public StickyRoundedRectangle Platform;
            public Vec2 LocalEntry;     // platform-local entry point
            public Vec2 LocalDir;       // platform-local drilling direction
            /// <summary>
            /// In platform-local units; Radius gives the world value.
            /// </summary>
            public Fix LocalRadius;
            /// <summary>
            /// World distance from the entry; it can go past Thickness by up to one unit.
            /// </summary>
            public Fix Depth;           // how far it has been drilled
            /// <summary>
            /// World distance to the far side along the tunnel, re-measured on each Drill.
            /// </summary>
            public Fix Thickness;
            public bool Through;
            /// <summary>
            /// Set by Drill and cleared by the next Tick.
            /// </summary>
            public bool Seen;
            /// <summary>
            /// Build-up of unhit time; the tunnel heals once it reaches HoleHealTime.
            /// </summary>
            public Fix Unseen;
            public bool Healing;
            public BeamScarVisual Visual;

            public Fix Radius => LocalRadius * Platform.rr.Scale;

            /// <summary>
            /// Before break-through the depth is capped at the thickness; after it, always the full
            /// thickness, ignoring any overshoot.
            /// </summary>
            public Fix Drilled {
                get {
                    if (!Through) return Fix.Min(Depth, Thickness);
                    return Thickness;
                }
            }

            /// <summary>
            /// An inactive platform counts as dead too, so Tick removes its tunnels.
            /// </summary>
            public bool Alive => Platform != null && !Platform.IsDestroyed
                && Platform.gameObject.activeInHierarchy && Platform.rr != null && !Platform.rr.IsDestroyed && !Healing;

            public Vec2 Entry => BeamPierce.ToWorld(Platform, LocalEntry);      // world space
            public Vec2 Dir => BeamPierce.ToWorldDir(Platform, LocalDir);
            /// <summary>
            /// The world far end, using the thickness from the last Drill.
            /// </summary>
            public Vec2 Exit => Entry + Dir * Thickness;
        }
    }

    // Layer numbers looked up once by name
    internal static class HoleLayers {
        /// <summary>
        /// -2 marks "not yet looked up", since NameToLayer returns -1 for unknown names.
        /// </summary>
        private static int projectile = -2, item = -2, wall = -2;

        public static bool IsProjectile(int layer) {
            // All three layers are resolved together on the first call.
            if (projectile == -2) {
                projectile = LayerMask.NameToLayer("Projectile");
                item = LayerMask.NameToLayer("item");
                wall = LayerMask.NameToLayer("wall");
            }
            return layer == projectile || layer == item;
        }

        /// <summary>
        /// Calls IsProjectile only to trigger the lookup and ignores its result.
        /// </summary>
        public static bool IsWall(int layer) { if (wall == -2) IsProjectile(0); return layer == wall; }
    }
}

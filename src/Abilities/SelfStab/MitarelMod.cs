/*
 * Lets ray-gun beams and projectiles pass through holes burnt in platforms, refills those holes
 * when a platform is grown, and draws the burning tunnel. Each ray gun's Shoot is wrapped so that
 * BeamPierce.RayDepth is positive while it runs. During that window the raycast postfixes hand
 * each result to BeamPierce.PassRay, and the point-check postfix drops hits inside a hole.
 * Independently, projectile-versus-wall collision tests are cleared when the projectile's centre
 * lies in a through-hole. Each BeamScarVisual follows one tunnel: Create registers the tunnel with
 * its platform's hole map, LateUpdate drives the effects from the tunnel's state, and Close
 * unregisters it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;
namespace MiraVia.Abilities.SelfStab;
// --- Beam rays and projectiles pass through holes ---
//
// Raycasts made while a ray gun shoots are handed to BeamPierce.PassRay, and a point check that lands
// inside a through-hole reports no hit. Projectile collision tests against walls whose contact point
// lies inside a through-hole are cleared.
[HarmonyPatch(typeof(PhysTools), nameof(PhysTools.CollisionTest),
             new Type[] { typeof(Box), typeof(RoundedRect), typeof(CollisionManifold) },
              new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
internal static class Patch_Collision_BoxThroughHole {
    // Only a reported hit between a projectile-layer box and a wall-layer rect is reconsidered.
    // The cheap checks come first, so a miss, or a moment with no through-holes at all, returns at
    // once.
    private static void Postfix(Box b1, RoundedRect r2, ref bool __result) {
        if (!__result || !BeamPierce.AnyThrough) {
            return;
        }

        if (!HoleLayers.IsWall(r2.layer) || !HoleLayers.IsProjectile(b1.layer)) {
            return;
        }

        // No platform is passed and only the box centre is tested, so a box whose centre is
        // outside the hole but whose edge overlaps solid wall still collides.
        if (BeamPierce.ThroughHoleAt(null, b1.center) != null) {
            __result = false;
            // A diagnostic counter only; nothing here reads it.
            BeamPierce.DebugProjectilePasses++;
        }
    }
}

[HarmonyPatch(typeof(PhysTools), nameof(PhysTools.CollisionTest),
             new Type[] { typeof(Circle), typeof(RoundedRect), typeof(CollisionManifold) },
              new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
internal static class Patch_Collision_CircleThroughHole {
    // Same rule as the box patch above, applied to circle projectiles against wall rects. Only the
    // circle's centre decides whether it passes through.
    private static void Postfix(Circle c, RoundedRect rb, ref bool __result) {
        if (!__result || !BeamPierce.AnyThrough) {
            return;
        }

        if (!HoleLayers.IsWall(rb.layer) || !HoleLayers.IsProjectile(c.layer)) {
            return;
        }

        if (BeamPierce.ThroughHoleAt(null, c.center) != null) {
            __result = false;
            BeamPierce.DebugProjectilePasses++;
        }
    }
}

/// <summary>
/// The beam rays, as pairs: the Prefix increments RayDepth and the Finalizer decrements it.
/// </summary>
[HarmonyPatch]
internal static class Patch_RayGuns_ThroughHoles {
    /// <summary>
    /// Always yields the scale, duplicator and quantum Shoot methods. FreezeRayGun.Shoot is yielded
    /// only when FreezeBridge finds that type and it has a Shoot method, so there are three or four
    /// targets.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(ShootScaleChange), nameof(ShootScaleChange.Shoot));
        yield return AccessTools.Method(typeof(ShootDuplicator), nameof(ShootDuplicator.Shoot));
        yield return AccessTools.Method(typeof(ShootQuantum), nameof(ShootQuantum.Shoot));
        var freeze = FreezeBridge.FindType("FreezeRayGun");
        var shoot = freeze != null ? AccessTools.Method(freeze, "Shoot") : null;
        if (shoot != null) {
            yield return shoot;
        }
    }

    /// <summary>
    /// A depth counter, not a flag, so a Shoot that runs inside another Shoot leaves the count
    /// positive until the outermost call ends. First priority raises it before any other prefix
    /// runs.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix() {
        BeamPierce.RayDepth++;
    }

    [HarmonyPriority(Priority.Last)]
    private static Exception Finalizer(Exception __exception) {
        if (BeamPierce.RayDepth > 0) {
            BeamPierce.RayDepth--;
        }

        return __exception;
    }
}

[HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.RaycastToClosest), typeof(Vec2), typeof(Vec2), typeof(Fix), typeof(LayerMask))]
internal static class Patch_RaycastToClosest_ThroughHoles {
    /// <summary>
    /// Acts only while a ray gun is shooting and holes exist. The Passing check stops re-entry,
    /// because the callback calls RaycastToClosest again and would otherwise land back in this
    /// postfix. PassRay receives the original hit by ref, plus a callback that recasts with the
    /// same mask.
    /// </summary>
    private static void Postfix(DetPhysics __instance, Vec2 origin, Vec2 dir, Fix distance, LayerMask mask, ref RaycastInformation __result) {
        if (BeamPierce.RayDepth <= 0 || !BeamPierce.AnyThrough || BeamPierce.Passing) {
            return;
        }

        var det = __instance;
        BeamPierce.PassRay(det, origin, dir, distance, ref __result, (o, d, dist) => det.RaycastToClosest(o, d, dist, mask));
    }
}

// Returning no hit at a through-hole point drops the detection, so a shoot fallback cannot
// manufacture a blocking endpoint.
[HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.PointCheckAllRoundedRects))]
internal static class Patch_PointCheck_ThroughHoles {
    /// <summary>
    /// Low priority places this postfix after normal-priority postfixes, so it sees their final
    /// result.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(Vec2 origin, ref RaycastInformation __result) {
        // The last test skips results that convert to false, that is, ones that report no hit.
        if (BeamPierce.RayDepth <= 0 || !BeamPierce.AnyThrough || BeamPierce.Passing || !__result) {
            return;
        }

        if (__result.pp.fixTrans == null) {
            return;
        }

        // Only a hit whose transform carries a StickyRoundedRectangle can have holes, and only
        // that platform's holes are checked against the point.
        var holed = __result.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
        if (holed != null && BeamPierce.ThroughHoleAt(holed, origin) != null) {
            // Replacing the hit with an empty result makes the caller see no detection at all
            // here.
            __result = RaycastInformation.Empty();
            BeamPierce.DebugRayPasses++;
        }
    }
}

[HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.RaycastToClosestTriple))]
internal static class Patch_RaycastTriple_ThroughHoles {
    /// <summary>
    /// Same handling as the single raycast above. The recast callback passes the same mask and
    /// radius through, so retried segments use the original triple-ray shape.
    /// </summary>
    private static void Postfix(DetPhysics __instance, Vec2 origin, Vec2 dir, Fix distance, LayerMask mask, Fix radius, ref RaycastInformation __result) {
        if (BeamPierce.RayDepth <= 0 || !BeamPierce.AnyThrough || BeamPierce.Passing) {
            return;
        }

        var det = __instance;
        BeamPierce.PassRay(det, origin, dir, distance, ref __result, (o, d, dist) => det.RaycastToClosestTriple(o, d, dist, mask, radius));
    }
}

// --- Beam healing: enlarging a holed platform refills the hole it was cut through ---
[HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.ApplyScaleChange))]
internal static class Patch_GrowRay_HealsHoles {
    /// <summary>
    /// Runs after each scale change the grow ray applies, using the hit it was applied to.
    /// </summary>
    private static void Postfix(ShootScaleChange __instance, RaycastInformation hit) {
        // A multiplier of one or less is treated as shrinking and never refills holes; with no
        // holes at all there is nothing to heal.
        if (BeamPierce.Count == 0
            || __instance.ScaleChangerPrefab == null || __instance.ScaleChangerPrefab.multiplier <= Fix.One) {
            return; // only growth refills
        }

        // A missing or destroyed transform, or one without a StickyRoundedRectangle, yields null,
        // and nothing is healed.
        var platform = hit.pp.fixTrans != null && !hit.pp.fixTrans.IsDestroyed
            ? hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>()
            : null;
        if (platform != null) {
            BeamPierce.Heal(platform);
        }
    }
}

/// <summary>
/// The visuals of a tunnel being burnt through a platform: a glowing face at the impact, smouldering
/// embers along the tunnel, flames, sparks, rubble, smoke and cracks spreading from the mouth.
/// </summary>
internal sealed class BeamScarVisual : MonoBehaviour {
    /// <summary>
    /// Holds at most 16 cracks, a cap enforced in AddCracks. Each crack's points are stored in the
    /// platform's local space, so the cracks move with the platform.
    /// </summary>
    internal readonly List<Crack> CrackLines = new List<Crack>();
    /// <summary>
    /// The longest crack fan-out created so far, in world units.
    /// </summary>
    internal float CrackReach;
    /// <summary>
    /// A static count of cracks created across all scars. Nothing in this class resets it.
    /// </summary>
    internal static int Cracks;
    internal static int RealCuts => PlatformHoles.RealCuts;
    internal static int FallbackHoles => PlatformHoles.FallbackHoles;
    /// <summary>How hot the tunnel is: rises while someone can see it, fades after they look away.</summary>
    public float Heat { get; private set; }
    public bool IsRealCut => holes != null && holes.IsRealCut;
    internal PlatformHoles Holes => holes;
    internal int DebugCrackCount => CrackLines.Count;
    internal string DebugCut() => holes == null ? "delik haritasi yok" : holes.DebugCut();

    /// <summary>Width of the hole halfway along the drilled part of the tunnel.</summary>
    internal float DebugCutWidth {
        get {
            // Returns 0 when there is no hole map, or no live tunnel to measure.
            if (holes == null || tunnel == null || !tunnel.Alive) {
                return 0f;
            }

            var d = (Vector2) tunnel.Dir;
            // Samples halfway down the drilled length, across the tunnel's axis. For example, with
            // Drilled = 2 the sample point is entry + dir × 1.
            var mid = (Vector2) tunnel.Entry + d * ((float) tunnel.Drilled * 0.5f);
            return holes.DebugWidthAt(mid, new Vector2(-d.y, d.x));
        }
    }

    private BeamPierce.Tunnel tunnel;
    private PlatformHoles holes;
    private SpriteRenderer face;
    private SpriteRenderer embers;
    private float sparkTimer;
    private float smokeTimer;
    private float sizzleTimer;
    private float rubbleTimer;
    private float crackTimer;
    private float shakeTimer;
    private float flameTimer;
    /// <summary>
    /// Starting at -1 makes the first LateUpdate always differ by more than 0.04 from the real
    /// depth, so the hole map is marked dirty from 0 up to the current depth.
    /// </summary>
    private float lastDrilled = -1f;
    /// <summary>
    /// Set once by Close. It blocks a second Remove and all later updates.
    /// </summary>
    private bool closed;

    internal sealed class Crack {
        public Vector2[] Points;
        public float Width;
    }

    public static BeamScarVisual Create(BeamPierce.Tunnel tunnel) {
        // The scar's root object is not parented to the platform. Its position comes from the
        // tunnel, and its children are created through Make.
        var v = new GameObject("MitarelMod_BeamScar").AddComponent<BeamScarVisual>();
        v.tunnel = tunnel;
        v.holes = PlatformHoles.For(tunnel.Platform);
        // The hole map may be null, in which case the tunnel is not registered and the visual
        // works without cut data.
        v.holes?.Add(tunnel);

        // A bright, glowing, flickering face over the impact.
        v.face = v.Make("Face", IceArt.Glow, SortingLayer.NameToID("effect"), 16);
        // Both renderers start hidden; LateUpdate decides each frame whether they show.
        v.face.enabled = false;
        // The tunnel's own glow, over its interior, on the platform's overlay sorting layer when there is one.
        var holeMap = v.holes;
        // With a hole map, the embers draw one order above its overlay so they sit over the cut.
        // Without one they use order 15 on the effect layer, just below the face at 16.
        v.embers = v.Make("Embers", IceArt.Glow, holeMap != null ? holeMap.OverlayLayer : SortingLayer.NameToID("effect"), 
            holeMap != null ? holeMap.OverlayOrder + 1 : 15);
        v.embers.enabled = false;

        HolePassVisuals.Ensure();
        BloodSounds.Play(BloodSounds.Kind.Sizzle, 0.9f, 1f);
        BloodSounds.Play(BloodSounds.Kind.Crunch, 0.7f, 0.7f);

        // The first cracks are in from the start.
        v.AddCracks(atExit: false, count: 3);
        return v;
    }

    /// <summary>
    /// Children are parented to this object, so the Destroy in Close removes them as well.
    /// </summary>
    private SpriteRenderer Make(string name, Sprite sprite, int layer, int order) {
        var child = new GameObject(name);
        child.transform.SetParent(transform, false);
        var r = child.AddComponent<SpriteRenderer>();
        r.sprite = sprite;
        r.sharedMaterial = IceArt.DefaultSpriteMaterial;
        r.sortingLayerID = layer;
        r.sortingOrder = order;
        return r;
    }

    /// <summary>
    /// Each crack starts 0.9 radius to a random side of a point on the tunnel axis, at the exit
    /// when atExit is set. It heads mostly sideways, with a random forward or backward lean and
    /// extra forward bias at the exit. It is walked in four segments of fanOut / 4; for example,
    /// radius 0.5 and a roll of 2.0 give fanOut 1.0 and segments of 0.25.
    /// </summary>
    private void AddCracks(bool atExit, int count) {
        var platform = tunnel?.Platform;
        if (platform == null || platform.IsDestroyed || CrackLines.Count >= 16) {
            return;
        }

        var radius = (float) tunnel.Radius;
        var dir = (Vector2) tunnel.Dir;
        var side = new Vector2(-dir.y, dir.x);
        // The 0.1 floor keeps the random start range non-empty when nothing has been drilled yet.
        var length = Mathf.Max(0.1f, (float) tunnel.Drilled);
        var t = platform.transform;
        for (var i = 0; i < count && CrackLines.Count < 16; i++) {
            var sign = VisualRandom.Range(0f, 1f) < 0.5f ? -1f : 1f;
            var along = atExit ? length : VisualRandom.Range(0f, length);
            var start = (Vector2) tunnel.Entry + dir * along + side * sign * radius * 0.9f;
            var heading = (side * sign + dir * VisualRandom.Range(-0.6f, 0.7f) + (atExit ? dir * 0.5f : Vector2.zero)).normalized;
            var fanOut = radius * VisualRandom.Range(0.9f, 2.1f);
            const int segments = 4;
            var pts = new Vector2[segments + 1];
            pts[0] = t.InverseTransformPoint(start);
            var p = start;
            for (var s = 1; s <= segments; s++) {
                // kinked, not arced: each piece turns on its own
                var kink = VisualRandom.Range(-28f, 28f) * Mathf.Deg2Rad;
                // Rotates the heading by the kink angle with a 2D rotation matrix, so each segment
                // bends independently of the last.
                heading = new Vector2(heading.x * Mathf.Cos(kink) - heading.y * Mathf.Sin(kink),
                                      heading.x * Mathf.Sin(kink) + heading.y * Mathf.Cos(kink));
                p += heading * (fanOut / segments);
                pts[s] = t.InverseTransformPoint(p);
            }

            var crack = new Crack { Points = pts, Width = VisualRandom.Range(0.07f, 0.12f) };
            CrackLines.Add(crack);
            CrackReach = Mathf.Max(CrackReach, fanOut);
            Cracks++;
            // Tells the hole map the new crack needs to be drawn.
            holes?.MarkDirty(crack);
        }
    }

    public void Close() {
        // Unity's overloaded equality makes this true for a destroyed component, so calling Close
        // after destruction does nothing. The closed flag prevents a second Remove.
        if (this == null || closed) {
            return;
        }

        closed = true;
        holes?.Remove(tunnel);
        Destroy(gameObject);
    }

    /// <summary>The platform grew: refill the tunnel with a brief glow and close it.</summary>
    public void Heal() {
        if (this == null || closed) {
            return;
        }

        // The refill effects need a live platform. The sound and Close happen either way.
        if (tunnel != null && tunnel.Platform != null && !tunnel.Platform.IsDestroyed) {
            var layer = BloodFx.EffectLayer;
            var start = (Vector2) tunnel.Entry;
            var dir = (Vector2) tunnel.Dir;
            // Uses the full thickness with a 0.3 floor, so very thin platforms still get a visible
            // fill.
            var len = Mathf.Max(0.3f, (float) tunnel.Thickness);
            for (var i = 0; i < 12; i++) {
                IceVisuals.Twinkle(start + dir * VisualRandom.Range(0f, len) + VisualRandom.InsideUnitCircle() * 0.5f,
                    0.9f, layer, 34);
            }

            var fill = Debris.Spawn(IceArt.Glow, start + dir * len * 0.5f, len * 1.2f,
                new Color(0.7f, 1f, 0.75f, 0.6f), layer, 33);
            fill.Growth = 1.5f;
            fill.MaxLife = 0.45f;
        }

        BloodSounds.Play(BloodSounds.Kind.Squelch, 0.7f, 1.4f);
        Close();
    }

    /// <summary>The beam cut all the way through. One-time, at the moment it happens.</summary>
    public void BrokeThrough() {
        if (this == null || closed || !tunnel.Alive) {
            return;
        }

        var layer = BloodFx.EffectLayer;
        // The exit point is the far face of the platform: entry + dir × Thickness.
        var exit = (Vector2) tunnel.Entry + (Vector2) tunnel.Dir * (float) tunnel.Thickness;
        var dir = (Vector2) tunnel.Dir;

        BloodFx.Flash(exit, 3.2f, layer, 30, 0.9f);
        BloodFx.Ring(exit, 0.4f, 7f, new Color(1f, 0.45f, 0.25f, 1f), layer, 31, 0.3f);
        BloodFx.Ring(exit, 0.3f, 11f, new Color(1f, 0.9f, 0.7f, 0.8f), layer, 31, 0.18f);
        BloodFx.Burst(exit, 16, 9f, 0.3f, layer, 32, dir * 0.8f);
        for (var i = 0; i < 16; i++) {
            BloodFx.Ember(exit, (dir + VisualRandom.InsideUnitCircle() * 0.7f) * VisualRandom.Range(6f, 15f), layer, 33);
        }

        for (var i = 0; i < 14; i++) {
            Rubble(exit, dir * VisualRandom.Range(6f, 13f) + VisualRandom.InsideUnitCircle() * 5f, layer, 32);
        }

        BloodSounds.Play(BloodSounds.Kind.Crunch, 1f, 0.6f);
        BloodSounds.Play(BloodSounds.Kind.Boom, 0.8f, 1.1f);
        IceVisuals.ShakeCamera(0.55f);

        // Adds four more cracks at the exit, still subject to the 16-crack cap.
        AddCracks(atExit: true, count: 4);
    }

    private static void Rubble(Vector2 pos, Vector2 velocity, int layer, int order) {
        // A random shade between a light and a dark grey-brown. Strong gravity and spin make the
        // chips fall and tumble.
        var color = Color.Lerp(new Color(0.42f, 0.36f, 0.33f, 1f), new Color(0.2f, 0.17f, 0.17f, 1f),
            VisualRandom.Range(0f, 1f));
        var d = Debris.Spawn(IceArt.RandomChunk(), pos, VisualRandom.Range(0.12f, 0.3f), color, layer, order);
        d.Velocity = velocity;
        d.Gravity = 26f;
        d.Spin = VisualRandom.Range(-700f, 700f);
        d.MaxLife = VisualRandom.Range(0.7f, 1.2f);
        d.FadeStart = 0.7f;
    }

    /// <summary>
    /// The order matters. The scar closes itself once the tunnel dies; otherwise it updates the
    /// hole map, then Heat, then the face and embers. Particles and sounds are skipped while Heat
    /// is at or below 0.05.
    /// </summary>
    private void LateUpdate() {
        if (closed) {
            return;
        }

        if (tunnel == null || !tunnel.Alive) {
            Close();
            return;
        }

        var dt = Time.deltaTime;
        float depth = (float) tunnel.Drilled;
        // The 0.04 threshold limits hole-map redraws to real progress. The dirty range runs from
        // the last recorded depth, floored at 0, to the new depth.
        if (Mathf.Abs(depth - lastDrilled) > 0.04f) {
            holes?.MarkDirty(tunnel, Mathf.Max(0f, lastDrilled), depth);
            lastDrilled = depth;
        }

        // The tunnel counts as seen while Unseen is below 0.08. Heat climbs at 3 per second, going
        // from 0 to 1 in about 0.33 s, and falls at 0.4 per second, going from 1 to 0 in 2.5 s.
        var seen = tunnel.Unseen < (Fix) 0.08;
        Heat = seen ? Mathf.Min(1f, Heat + dt * 3f) : Mathf.Max(0f, Heat - dt / 2.5f);

        var entry = (Vector2) tunnel.Entry;
        var dir = (Vector2) tunnel.Dir;
        var side = new Vector2(-dir.y, dir.x);
        var radius = (float) tunnel.Radius;
        // The 0.05 floor keeps the impact point and ember size meaningful at zero depth.
        var drilled = Mathf.Max(0.05f, depth);
        // still cutting: seen and not yet through
        var cutting = seen && !tunnel.Through;
        var impact = entry + dir * drilled;

        // Flickering glow at the impact while it is still cutting
        face.enabled = cutting;
        if (cutting) {
            face.transform.position = impact;
            // The flicker swings between 1.15 and 1.85 at 47 rad/s. Dividing by the sprite's width
            // makes the face's world diameter radius × flicker.
            var flicker = 1.5f + 0.35f * Mathf.Sin(Time.time * 47f);
            var s = radius * flicker / IceArt.Glow.bounds.size.x;
            face.transform.localScale = new Vector3(s, s, 1f);
            face.color = new Color(1f, 0.8f, 0.45f, 0.9f);
        }

        // The tunnel itself smoulders while it is hot and keeps glowing for a while after someone
        // looks away.
        embers.enabled = Heat > 0.02f && drilled > 0.1f;
        if (embers.enabled) {
            embers.transform.position = entry + dir * (drilled * 0.5f);
            embers.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            var spriteWidth = IceArt.Glow.bounds.size.x;
            // The length covers the drilled part plus one radius, and the width is 2.2 radii, both
            // scaled by sprite width. For example, drilled 1 and radius 0.5 give 1.65 × 1.1 world
            // units.
            embers.transform.localScale = new Vector3((drilled + radius) * 1.1f / spriteWidth, radius * 2.2f / spriteWidth, 1f);
            var pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 13f + drilled);
            // The colour shifts from dark red to orange as Heat rises. Alpha is 0.55 × Heat ×
            // pulse, so the embers fade out together with Heat.
            embers.color = Color.Lerp(new Color(0.8f, 0.12f, 0.03f, 1f), new Color(1f, 0.55f, 0.15f, 1f), Heat)
                         * new Color(1f, 1f, 1f, 0.55f * Heat * pulse);
        }

        if (Heat <= 0.05f) {
            return;
        }

        var layer = BloodFx.EffectLayer;
        Vector2 Along(float min, float max) => entry + dir * VisualRandom.Range(min, max);

        // Flames licking up along the channel's sides.
        flameTimer -= dt;
        if (flameTimer <= 0f && Heat > 0.25f) {
            // Flames spawn every 0.2 s at low heat, down to every 0.08 s at full heat, and not at
            // all at or below 0.25.
            flameTimer = Mathf.Lerp(0.2f, 0.08f, Heat);
            var sign = VisualRandom.Range(0f, 1f) < 0.5f ? -1f : 1f;
            var c = Along(0f, drilled) + side * sign * radius * VisualRandom.Range(0.95f, 1.15f);
            var p = Debris.Spawn(IceArt.Glow, c, VisualRandom.Range(0.35f, 0.7f) * Mathf.Lerp(0.6f, 1f, Heat),
                Color.Lerp(new Color(1f, 0.35f, 0.05f, 0.85f), new Color(1f, 0.8f, 0.3f, 0.9f), VisualRandom.Range(0f, 1f)), layer, 28);
            p.Velocity = Vector2.up * VisualRandom.Range(1.5f, 3.2f) + side * sign * VisualRandom.Range(0.2f, 0.8f);
            p.Growth = -0.9f;
            p.MaxLife = VisualRandom.Range(0.3f, 0.55f);
            p.FadeStart = 0.4f;
        }

        // Sparks: spat backwards while someone is watching, and off the impact while it is still cutting.
        sparkTimer -= dt;
        if (sparkTimer <= 0f && seen) {
            sparkTimer = 0.07f;
            var back = -dir;
            BloodFx.Ember(entry, (back + VisualRandom.InsideUnitCircle() * 0.9f) * VisualRandom.Range(6f, 12f), layer, 33);
            if (cutting) {
                var s = side * (VisualRandom.Range(0f, 1f) < 0.5f ? -1f : 1f);
                BloodFx.Ember(impact, (s * 1.2f + back * 0.6f) * VisualRandom.Range(4f, 9f), layer, 34);
            }
        }

        // Chips of the wall thrown back out of the mouth while it is still cutting.
        rubbleTimer -= dt;
        if (rubbleTimer <= 0f && cutting) {
            rubbleTimer = 0.18f;
            Rubble(entry, (-dir + VisualRandom.InsideUnitCircle() * 0.8f) * VisualRandom.Range(5f, 10f) + Vector2.up * 2f, layer, 32);
        }

        // Smoke: lots while fire is hitting something, a thin wisp otherwise.
        smokeTimer -= dt;
        if (smokeTimer <= 0f) {
            // Smoke keeps coming while Heat is above 0.05: every 0.2 s while seen, otherwise every
            // 0.5 s.
            smokeTimer = seen ? 0.2f : 0.5f;
            // Once through, about 40% of the puffs leave from just past the exit and drift
            // forward. The rest leave from just before the mouth and drift back.
            var exiting = tunnel.Through && VisualRandom.Range(0f, 1f) < 0.4f;
            var c = exiting ? entry + dir * ((float) tunnel.Thickness + 0.2f) : entry - dir * 0.2f;
            var smoke = Debris.Spawn(IceArt.Glow, c + VisualRandom.InsideUnitCircle() * 0.3f,
                0.5f + Heat * 0.5f, new Color(0.42f, 0.38f, 0.36f, 0.32f), layer, 27);
            smoke.Velocity = (exiting ? dir : -dir) * VisualRandom.Range(0.6f, 1.4f) + Vector2.up * VisualRandom.Range(1.4f, 2.4f);
            smoke.Drag = 1.2f;
            smoke.Growth = 1.4f;
            smoke.MaxLife = VisualRandom.Range(0.8f, 1.2f);
            smoke.FadeIn = 0.1f;
            smoke.FadeStart = 0.25f;
        }

        // Cracks while it is still cutting
        crackTimer -= dt;
        if (crackTimer <= 0f && cutting) {
            // Adds one crack every 0.6 s while cutting, until the 16-crack cap stops AddCracks.
            crackTimer = 0.6f;
            AddCracks(atExit: false, count: 1);
        }

        // Sizzle
        sizzleTimer -= dt;
        if (sizzleTimer <= 0f && seen) {
            // Sizzles every 0.28 s while seen. While cutting, half of them also get a quiet
            // crunch.
            sizzleTimer = 0.28f;
            BloodSounds.Play(BloodSounds.Kind.Sizzle, 0.75f, VisualRandom.Range(0.9f, 1.1f));
            if (cutting && VisualRandom.Range(0f, 1f) < 0.5f) {
                BloodSounds.Play(BloodSounds.Kind.Crunch, 0.35f, VisualRandom.Range(0.7f, 0.9f));
            }
        }

        // Slight camera jitter while it is still cutting
        shakeTimer -= dt;
        if (shakeTimer <= 0f && cutting) {
            shakeTimer = 0.2f;
            IceVisuals.ShakeCamera(0.12f);
        }
    }
}

// Stand-in for the game's DetPhysics (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The deterministic physics world: lists of the live colliders (rebuilt from the scene on every query), ray and
/// overlap queries, beams, and the collision pass that tells touching colliders about each other.
/// </summary>
public partial class DetPhysics : MonoBehaviour
{
    public static DetPhysics instance;

    public PhysicsBodyList<Box> boxes = new PhysicsBodyList<Box>();
    public PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();

    public const int MaxBeams = 16;
    public BeamBody[] beamBodies = new BeamBody[MaxBeams];
    public bool[] beamIsReflected = new bool[MaxBeams];
    public FixTransform[] beamRaycastHitRRs = new FixTransform[MaxBeams];
    public bool[] beamInUse = new bool[MaxBeams];
    public Fix maxBeamDistance = (Fix)100;
    public Fix beamWidth = Fix.One;
    public LayerMask beamHitMask = -1;

    public partial struct BeamBody
    {
        public Vec2 position;
        public Vec2 direction;
        public Fix distance;
        public Fix scale;
        public int ownerId;
        public BeamColors colors;
    }

    public partial class BeamColors
    {
        public Color white;
        public Color yellow;
        public Color orange;
        public Color red;
    }

    public static DetPhysics Get()
    {
        if (instance == null) instance = Object.FindObjectOfType<DetPhysics>();
        if (instance == null) instance = new GameObject("DetPhysics").AddComponent<DetPhysics>();
        return instance;
    }

    private static bool InMask(LayerMask mask, int layer) => (mask.value & (1 << layer)) != 0;

    // ---------------------------------------------------------------- collider lists

    private readonly List<PhysicsColliderBase> all = new List<PhysicsColliderBase>();

    /// <summary>Rebuilds boxes/circles/roundedRects from the live colliders in the scene.</summary>
    public void Sync()
    {
        boxes.Clear(); circles.Clear(); roundedRects.Clear(); all.Clear();
        foreach (var c in Object.FindObjectsOfType<PhysicsColliderBase>())
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            all.Add(c);
            RoundedRect s = c.GetShape();
            PhysicsParent pp = c.GetPhysicsParent();
            if (c is DPhysicsBox) boxes.Add(s.box, pp);
            else if (c is DPhysicsCircle) circles.Add(new Circle { center = s.box.center, radius = s.radius, layer = s.layer }, pp);
            else roundedRects.Add(s, pp);
        }
    }

    // ---------------------------------------------------------------- ray queries

    private RaycastInformation Cast(Vec2 origin, Vec2 dir, Fix distance, LayerMask mask, bool roundedRectsOnly)
    {
        Sync();
        dir = Vec2.NormalizedSafe(dir);
        RaycastInformation best = RaycastInformation.Empty();
        foreach (var c in all)
        {
            if (roundedRectsOnly ? !(c is DPhysicsRoundedRect) : !InMask(mask, c.gameObject.layer)) continue;
            Fix near = Fix.Zero, far = Fix.Zero;
            if (!Raycast.RayCastRoundedRect(origin, dir, c.GetShape(), ref near, ref far)) continue;
            Fix at = Fix.Max(near, Fix.Zero);
            if (at > distance || (best.hit && at >= best.nearDist)) continue;
            best = new RaycastInformation
            {
                hit = true, pp = c.GetPhysicsParent(), nearDist = at, farDist = far,
                nearPos = origin + dir * at
            };
        }
        return best;
    }

    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 dir, Fix distance, LayerMask mask)
        => Cast(origin, dir, distance, mask, false);

    public RaycastInformation RaycastToClosestRoundedRect(Vec2 origin, Vec2 dir, Fix distance)
        => Cast(origin, dir, distance, default(LayerMask), true);

    /// <summary>Three parallel rays (centre and both sides at radius); the closest hit wins.</summary>
    public RaycastInformation RaycastToClosestTriple(Vec2 origin, Vec2 dir, Fix distance, LayerMask mask, Fix radius)
    {
        Vec2 side = Vec2.MulByI(Vec2.NormalizedSafe(dir)) * radius;
        RaycastInformation best = Cast(origin, dir, distance, mask, false);
        foreach (Vec2 o in new[] { origin + side, origin - side })
        {
            RaycastInformation r = Cast(o, dir, distance, mask, false);
            if (r && (!best || r.nearDist < best.nearDist)) best = r;
        }
        return best;
    }

    /// <summary>The rounded rect (platform) that contains origin, if any.</summary>
    public RaycastInformation PointCheckAllRoundedRects(Vec2 origin)
    {
        Sync();
        for (int i = 0; i < roundedRects.Length; i++)
        {
            if (!roundedRects.colliders[i].OverlapPoint(origin)) continue;
            return new RaycastInformation
            {
                hit = true, pp = roundedRects.physicsParents[i], nearPos = origin
            };
        }
        return RaycastInformation.Empty();
    }

    // ---------------------------------------------------------------- overlap queries

    private int Collect(RoundedRect probe, LayerMask mask, ref PhysicsParent[] result)
    {
        Sync();
        int n = 0;
        var m = new CollisionManifold();
        foreach (var c in all)
        {
            if (!InMask(mask, c.gameObject.layer) || !PhysTools.Overlap(probe, c.GetShape(), ref m)) continue;
            if (result == null) result = new PhysicsParent[8];
            if (n == result.Length) System.Array.Resize(ref result, n * 2);
            result[n++] = c.GetPhysicsParent();
        }
        return n;
    }

    public int CircleCastAll(Vec2 center, Fix radius, LayerMask mask, ref PhysicsParent[] result)
    {
        var probe = new RoundedRect { box = new Box { center = center }, radius = radius };
        return Collect(probe, mask, ref result);
    }

    public int CollideBox(Box box, ref PhysicsParent[] result, LayerMask mask)
        => Collect(new RoundedRect { box = box, radius = Fix.Zero, layer = box.layer }, mask, ref result);

    /// <summary>Pushes the collider's object out of every platform (rounded rect) it overlaps.</summary>
    public void MoveObjectOutOfWalls(IPhysicsCollider collider)
    {
        if (collider == null || collider.IsDestroyed) return;
        var ft = collider.GetPhysicsParent().fixTrans;
        if (ft == null) return;
        Sync();
        var m = new CollisionManifold();
        for (int i = 0; i < roundedRects.Length; i++)
        {
            if (roundedRects.physicsParents[i].monobehaviourCollider == collider) continue;
            if (PhysTools.Overlap(collider.GetShape(), roundedRects.colliders[i], ref m))
                ft.position = ft.position + m.normal * m.depth;
        }
    }

    // ---------------------------------------------------------------- beams

    /// <summary>Takes a free beam slot, or -1.</summary>
    public int AddBeam()
    {
        for (int i = 0; i < MaxBeams; i++)
            if (!beamInUse[i]) { beamInUse[i] = true; beamBodies[i] = new BeamBody { scale = Fix.One }; return i; }
        return -1;
    }

    public void RemoveBeam(int ind)
    {
        if (ind < 0 || ind >= MaxBeams) return;
        beamInUse[ind] = false;
        beamRaycastHitRRs[ind] = null;
        beamIsReflected[ind] = false;
    }

    /// <summary>Casts beam ind from its position along its direction: sets its distance and what it hit.</summary>
    public void RaycastBeam(int ind)
    {
        ref BeamBody b = ref beamBodies[ind];
        beamIsReflected[ind] = false;
        RaycastInformation hit = RaycastToClosest(b.position, b.direction, maxBeamDistance, beamHitMask);
        b.distance = hit ? hit.nearDist : maxBeamDistance;
        beamRaycastHitRRs[ind] = hit ? hit.pp.fixTrans : null;
    }

    // ---------------------------------------------------------------- collision pass

    private static readonly Dictionary<System.Type, MethodInfo> onCollide = new Dictionary<System.Type, MethodInfo>();

    /// <summary>
    /// Every pair of touching colliders on different objects: each side's game components that have
    /// OnCollide(CollisionInformation) are told about the other side.
    /// </summary>
    public void CollideAll()
    {
        Sync();
        var list = new List<PhysicsColliderBase>(all);
        var m = new CollisionManifold();
        for (int i = 0; i < list.Count; i++)
            for (int j = i + 1; j < list.Count; j++)
            {
                PhysicsColliderBase a = list[i], b = list[j];
                if (a == null || b == null || a.gameObject == b.gameObject) continue;
                if (a is DPhysicsRoundedRect && b is DPhysicsRoundedRect) continue;
                if (!Touch(a, b, ref m)) continue;
                Tell(a, b);
                if (a != null && b != null) Tell(b, a);
            }
    }

    // A box or circle against a platform goes through the game's collision test; other pairs overlap as shapes.
    // The normal points from b towards a.
    private static bool Touch(PhysicsColliderBase a, PhysicsColliderBase b, ref CollisionManifold m)
    {
        if (a is DPhysicsRoundedRect && !(b is DPhysicsRoundedRect))
        {
            if (!Touch(b, a, ref m)) return false;
            m.normal = -m.normal;
            return true;
        }
        RoundedRect s = a.GetShape();
        if (b is DPhysicsRoundedRect && a is DPhysicsBox) return PhysTools.CollisionTest(s.box, b.GetShape(), ref m);
        if (b is DPhysicsRoundedRect && a is DPhysicsCircle)
            return PhysTools.CollisionTest(new Circle { center = s.box.center, radius = s.radius, layer = s.layer }, b.GetShape(), ref m);
        return PhysTools.Overlap(s, b.GetShape(), ref m);
    }

    private static void Tell(PhysicsColliderBase self, PhysicsColliderBase other)
    {
        var info = new CollisionInformation
        {
            pp = self.GetPhysicsParent(), colliderPP = other.GetPhysicsParent(), layer = other.gameObject.layer
        };
        var args = new object[] { info };
        foreach (var mb in self.GetComponents<MonoBehaviour>())
        {
            if (mb == null || mb.GetType().Assembly != typeof(DetPhysics).Assembly) continue;
            System.Type t = mb.GetType();
            if (!onCollide.TryGetValue(t, out MethodInfo mi))
            {
                mi = t.GetMethod("OnCollide", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(CollisionInformation) }, null);
                onCollide[t] = mi;
            }
            if (mi != null) Updater.Invoke(mi, mb, args);
        }
    }
}

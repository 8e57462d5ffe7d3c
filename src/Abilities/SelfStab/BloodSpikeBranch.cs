/*
 * Adds branch spikes: extra SpikeAttack objects parented to the ground, turned off the main stab
 * by SpikeBranchAngle and grown with an ease-out after a delay. Three SpikeAttack patches serve
 * both branch and side spikes. The position patch swaps the normal placement for their own Place.
 * The collision patch drops wall hits, and for side spikes also hits on the caster. The UpdateSim
 * postfix advances their time, resizes them, and destroys them when their stab or ground is gone
 * or, for side spikes, when Done. All three return early while both Live counters are zero.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // A spike branching off one side of the stab, turned by the branch angle
    // and kept joined to the stab while it lives.
    internal sealed class BranchSpike : MonoBehaviour
    {
        public SpikeAttack Main;
        public SpikeAttack Self;
        public StickyRoundedRectangle Ground;
        /// <summary>
        /// -1 or 1, the side of the stab this branch leans toward.
        /// </summary>
        public int Side;
        public Fix Time;
        public Fix Target;

        // How many branch spikes are enabled. The spike patches below only do
        // their checks while this or SideSpike.Live is above zero.
        internal static int Live;
        /// <summary>
        /// Instance id of the object at spawn; Alive compares it so a cloned object is never
        /// treated as a branch.
        /// </summary>
        public int ObjectId;

        private void OnEnable() { Live++; }
        private void OnDisable() { Live--; }

        private static readonly AccessTools.FieldRef<SpikeAttack, StickyRoundedRectangle> groundRef =
            AccessTools.FieldRefAccess<SpikeAttack, StickyRoundedRectangle>("attachedGround");

        public static void Spawn(SpikeAttack prefab, SpikeAttack main, StickyRoundedRectangle ground, Vec2 surface,
            Fix offset, Fix scale, int side)
        {
            if (prefab == null) return;
            SpikeAttack spike = FixTransform.InstantiateFixed(prefab, surface);
            // Initial orientation only; Place sets it again on every placement.
            spike.GetComponent<FixTransform>().up = BranchUp(main.GetComponent<FixTransform>().up, side);
            spike.transform.SetParent(ground.transform);
            spike.transform.localScale = new Vector3(1f / ground.transform.localScale.x, 1f / ground.transform.localScale.x, 1f);

            BranchSpike branch = spike.gameObject.AddComponent<BranchSpike>();
            branch.Main = main;
            branch.Self = spike;
            branch.Ground = ground;
            branch.Side = side;
            branch.ObjectId = spike.gameObject.GetInstanceID();
            branch.Target = scale;

            // Time is zero here, so ScaleNow starts the branch at the 0.1 floor.
            spike.Initialize(surface, offset, ground, branch.ScaleNow, true, false);
            branch.Place();
            BloodSpikeLook.Attach(spike, true, false);

            // If the stab has a blood look, it is told about the branch.
            BloodSpikeLook look = main.GetComponent<BloodSpikeLook>();
            if (look != null) look.AddBranch(branch);
        }

        // The stab's up, turned by the branch angle toward the given side.
        private static Vec2 BranchUp(Vec2 mainUp, int side)
        {
            // Degrees to radians; e.g. 30 becomes π/6, negated for side -1.
            Fix angle = SelfStabTuning.SpikeBranchAngle * Fix.PiTimes2 / (Fix)360 * (Fix)side;
            // Rotates mainUp by the angle; the two negations cancel.
            return -Vec2.ComplexMul(-mainUp, new Vec2(angle));
        }

        public bool Alive
        {
            // False once the object is a copy, the stab or ground is destroyed, or the stab has
            // moved to other ground; the tick patch then destroys the branch.
            get { return gameObject.GetInstanceID() == ObjectId && Main != null && !Main.IsDestroyed && Ground != null && !Ground.IsDestroyed && groundRef(Main) == Ground; }
        }

        public Fix ScaleNow
        {
            get
            {
                // Delayed, so the branch starts growing after the stab.
                Fix up = Fix.Clamp01((Time - SelfStabTuning.SpikeBranchDelay) / SelfStabTuning.SpikeBranchThrustTime);
                // Ease-out; e.g. halfway through the thrust time gives 0.5 × 1.5 = 0.75, with the
                // 0.1 floor before growth starts.
                up = up * ((Fix)2 - up);
                return Fix.Max((Fix)0.1, Target * up);
            }
        }

        public void Place()
        {
            // Nothing is placed while the branch or its own spike is gone.
            if (!Alive || Self == null || Self.IsDestroyed) return;

            FixTransform mainT = Main.GetComponent<FixTransform>();
            FixTransform selfT = Self.GetComponent<FixTransform>();
            // Outward is the stab's up negated; the branch's own up is recomputed from the stab
            // each time, so it follows the stab's turn.
            Vec2 outward = -mainT.up;
            Vec2 up = BranchUp(mainT.up, Side);
            selfT.up = up;

            // Joined to the stab at BaseAlong of its half height.
            Fix halfMain = Main.GetHitbox().CalcExtents().y;
            Fix halfSelf = Self.GetHitbox().CalcExtents().y;
            // From the stab's centre, BaseAlong of its half height along outward, then the
            // branch's half height back along -up; e.g. halfMain 2 puts the joint 0.7 out.
            Vec2 goal = mainT.position + outward * (halfMain * BaseAlong) + -up * halfSelf;

            BoplBody body = Ground.GetGroundBody();
            // Undoes the ground body's rotation so the anchor and twist are local to it, as in
            // SideSpike.Place.
            Vec2 inverse = new Vec2(Fix.PiTimes2 - body.rotation);
            Vec2 anchor = Vec2.ComplexMul(inverse, goal - body.position);
            Vec2 twist = Vec2.ComplexMul(selfT.right, inverse);
            Self.GetHitbox().SetRelativePositionOfChildBody(anchor, twist);
        }

        // Fraction of the stab's half height at which a branch joins it.
        internal static readonly Fix BaseAlong = (Fix)0.35;
    }

    [HarmonyPatch]
    internal static class Patch_SpikeAttack_BranchPosition
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SpikeAttack), "UpdatePosition");
            yield return AccessTools.Method(typeof(SpikeAttack), "RepositionOnParent");
        }

        private static bool Prefix(SpikeAttack __instance)
        {
            // With no branch or side spikes alive, the original placement runs for every spike.
            if (BranchSpike.Live == 0 && SideSpike.Live == 0) return true;

            BranchSpike branch = __instance.GetComponent<BranchSpike>();
            if (branch != null && branch.Alive)
            {
                branch.Place();
                // Skipping the original keeps it from overwriting the position Place just set.
                return false;
            }

            SideSpike side = __instance.GetComponent<SideSpike>();
            if (side != null && side.Mine && side.Attached)
            {
                side.Place();
                return false;
            }
            return true;
        }
    }

    // Branch spikes ignore walls; side spikes ignore walls and their own caster.
    [HarmonyPatch(typeof(SpikeAttack), "OnCollide")]
    internal static class Patch_SpikeAttack_BranchNoWallPush
    {
        /// <summary>
        /// -2 marks "not looked up yet", since NameToLayer returns -1 for an unknown name.
        /// </summary>
        private static int wall = -2;

        private static bool Prefix(SpikeAttack __instance, CollisionInformation collision)
        {
            if (BranchSpike.Live == 0 && SideSpike.Live == 0) return true;
            if (wall == -2) wall = UnityEngine.LayerMask.NameToLayer("wall");

            SideSpike side = SideSpike.Live > 0 ? __instance.GetComponent<SideSpike>() : null;
            if (side != null && side.Mine)
            {
                // Side spikes ignore walls entirely.
                if (collision.layer == wall) return false;
                FixTransform from = collision.colliderPP.fixTrans;
                IPlayerIdHolder holder = from != null && !from.IsDestroyed ? from.GetComponent<IPlayerIdHolder>() : null;
                // Skips only a collision with a player whose id matches the caster; all else
                // proceeds.
                return holder == null || holder.GetPlayerId() != side.Owner;
            }

            if (collision.layer != wall) return true;
            // Branch spikes skip wall collisions; ordinary spikes proceed as usual.
            return __instance.GetComponent<BranchSpike>() == null;
        }
    }

    // Grows branch and side spikes, and removes them once they are done or
    // have lost what they stand on.
    [HarmonyPatch(typeof(SpikeAttack), "UpdateSim")]
    internal static class Patch_SpikeAttack_BranchTick
    {
        private static void Postfix(SpikeAttack __instance, Fix simDeltaTime)
        {
            // Side spikes are ticked first and independently of whether any branch exists.
            if (SideSpike.Live > 0) SideTick(__instance, simDeltaTime);
            if (BranchSpike.Live == 0) return;
            BranchSpike branch = __instance.GetComponent<BranchSpike>();
            if (branch == null) return;

            if (!branch.Alive)
            {
                // A branch is removed as soon as its stab or ground is gone or the stab has moved.
                Updater.DestroyFix(__instance.gameObject);
                return;
            }

            // The time before this step decides whether growth still applies; the extra 0.1 lets
            // the step that reaches full size still set it.
            Fix before = branch.Time;
            branch.Time += simDeltaTime * GameTime.PlayerTimeScale;

            // Only while it is still growing; after that it is left alone.
            if (before > SelfStabTuning.SpikeBranchDelay + SelfStabTuning.SpikeBranchThrustTime + (Fix)0.1)
                return;

            DPhysicsBox box = __instance.GetHitbox();
            Fix want = branch.ScaleNow;
            // A tick that changes the scale does not call Place here; Place runs on a tick where
            // the scale already matches.
            if (box.Scale != want)
            {
                box.Scale = want;
            }
            else
            {
                branch.Place();
            }
        }

        private static void SideTick(SpikeAttack spike, Fix dt)
        {
            SideSpike side = spike.GetComponent<SideSpike>();
            if (side == null || !side.Mine) return;

            // A side spike whose ground is destroyed is removed at once.
            if (side.Ground == null || side.Ground.IsDestroyed)
            {
                Updater.DestroyFix(spike.gameObject);
                return;
            }

            side.Time += dt * GameTime.PlayerTimeScale;
            // Removed once it has fully sunk after SideSpikeLife plus SideSpikeSink.
            if (side.Done)
            {
                Updater.DestroyFix(spike.gameObject);
                return;
            }

            // Only a spike still on its ground is resized and placed.
            if (!side.Attached) return;

            DPhysicsBox box = spike.GetHitbox();
            Fix want = side.ScaleNow;
            if (box.Scale != want)
            {
                box.Scale = want;
                // As with branches, a resizing tick returns before Place, which runs on the next
                // tick whose scale already matches.
                return;
            }
            side.Place();
        }
    }
}

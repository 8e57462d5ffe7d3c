/*
 * Extends a berserk player's spike cast. After Spike.CastSpike makes a new SpikeAttack, that spike
 * is enlarged and given the blood look, two branch spikes grow off it, and up to four side spikes
 * are spawned on the ground around the caster. SideSpike keeps each side spike's age, turns it
 * into a rising then sinking scale, and pins its hitbox to the ground body in Place. The
 * SpikeAttack patches beside BranchSpike drive those updates. SideSpike.Live gates those patches
 * and the collision prefix that stops a side spike from killing its own caster.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // The stab, a branch spike on each side of it, and side spikes rising from
    // the ground around the caster.
    [HarmonyPatch(typeof(Spike), "CastSpike")]
    internal static class Patch_Spike_Branches
    {
        /// <summary>
        /// FieldRefs into Spike's non-public fields, read only after the cast has run.
        /// </summary>
        private static readonly AccessTools.FieldRef<Spike, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<Spike, PlayerInfo>("playerInfo");
        private static readonly AccessTools.FieldRef<Spike, SpikeAttack> currentRef =
            AccessTools.FieldRefAccess<Spike, SpikeAttack>("currentSpike");
        private static readonly AccessTools.FieldRef<Spike, SpikeAttack> prefabRef =
            AccessTools.FieldRefAccess<Spike, SpikeAttack>("spikePrefab");
        private static readonly AccessTools.FieldRef<Spike, DPhysicsRoundedRect> groundRectRef =
            AccessTools.FieldRefAccess<Spike, DPhysicsRoundedRect>("groundRect");
        private static readonly AccessTools.FieldRef<Spike, DPhysicsBox> hitBoxRef =
            AccessTools.FieldRefAccess<Spike, DPhysicsBox>("hitBox");
        private static readonly AccessTools.FieldRef<Spike, Fix> offsetRef =
            AccessTools.FieldRefAccess<Spike, Fix>("surfaceOffset");
        private static readonly AccessTools.FieldRef<Spike, PlayerBody> bodyRef =
            AccessTools.FieldRefAccess<Spike, PlayerBody>("body");

        /// <summary>
        /// Remembers the spike that was current before the cast, so the postfix can tell whether
        /// CastSpike produced a new one.
        /// </summary>
        private static void Prefix(Spike __instance, out SpikeAttack __state)
        {
            __state = currentRef(__instance);
        }

        private static void Postfix(Spike __instance, SpikeAttack __state)
        {
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef(__instance).playerId)) return;

            SpikeAttack spike = currentRef(__instance);
            DPhysicsRoundedRect rect = groundRectRef(__instance);
            // An unchanged currentSpike means no new stab was cast this call, so nothing is added
            // to an older spike.
            if (spike == null || spike.IsDestroyed || spike == __state || rect == null) return;

            StickyRoundedRectangle ground = rect.GetComponent<StickyRoundedRectangle>();
            if (ground == null || ground.IsDestroyed) return;

            BloodSpikeLook.Attach(spike, false, false);

            // The Spike hitbox's scale is the base that every extra spike size below is multiplied
            // from.
            Fix scale = hitBoxRef(__instance).Scale;
            spike.GetHitbox().Scale = scale * SelfStabTuning.SpikeMainScale;
            // Re-places the stab so its enlarged hitbox sits correctly on the ground.
            spike.UpdatePosition();

            Vec2 at = ground.PositionFromLocalPlayerPos(spike.LocalPlatformPosition, Fix.Zero);
            // Branch size; e.g. scale 1, SpikeMainScale 1.5 and SpikeBranchScale 0.5 give 0.75 per
            // branch.
            Fix each = scale * SelfStabTuning.SpikeMainScale * SelfStabTuning.SpikeBranchScale;
            // Side -1 and side 1 put one branch on each side of the stab.
            BranchSpike.Spawn(prefabRef(__instance), spike, ground, at, offsetRef(__instance), each, -1);
            BranchSpike.Spawn(prefabRef(__instance), spike, ground, at, offsetRef(__instance), each, 1);
            SideSpike.SpawnAround(prefabRef(__instance), bodyRef(__instance).position, ground, rect, scale, infoRef(__instance).playerId);
        }
    }

    // Spikes beside the stab, each its own spike with its own growth. A near
    // pair sits close to the caster and a far pair further out, rising a little
    // later, then they sink again.
    internal sealed class SideSpike : MonoBehaviour
    {
        /// <summary>
        /// Number of enabled side spikes; the patches skip their work while it is zero.
        /// </summary>
        internal static int Live;
        /// <summary>
        /// Running total of side spikes created; it is only ever incremented.
        /// </summary>
        internal static int Spawned;

        public SpikeAttack Self;
        public StickyRoundedRectangle Ground;
        public int Owner;
        public Fix Time;
        public Fix Delay;
        /// <summary>
        /// Instance id of the object the component was added to. A Unity clone copies this public
        /// field but gets a new id, so Mine is false on copies.
        /// </summary>
        public int ObjectId;

        public bool Mine => gameObject.GetInstanceID() == ObjectId;

        /// <summary>
        /// True only while the ground still exists and the spike's attachedGround is still that
        /// ground; otherwise the spike is not resized or placed.
        /// </summary>
        public bool Attached =>
            Ground != null && !Ground.IsDestroyed && Self != null && !Self.IsDestroyed
            && groundRef(Self) == Ground;

        private void OnEnable() { Live++; }
        private void OnDisable() { Live--; }

        // Delayed, not just slow, so the stab itself lands first.
        public Fix Out
        {
            get
            {
                // Time since the delay ended; before that the spike has no size beyond the floor
                // in ScaleNow.
                Fix past = Time - Delay;
                if (past <= Fix.Zero) return Fix.Zero;

                Fix up = Fix.Clamp01(past / SelfStabTuning.SideSpikeThrust);
                // Ease-out curve: a linear 0.5 becomes 0.5 × 1.5 = 0.75, and the curve reaches 1
                // at the end of SideSpikeThrust.
                up = up * ((Fix)2 - up);

                // Stays at 1 until SideSpikeLife, then falls to 0 over SideSpikeSink.
                Fix sinking = Fix.One - Fix.Clamp01((Time - SelfStabTuning.SideSpikeLife) / SelfStabTuning.SideSpikeSink);
                // The smaller of rise and sink wins, so the spike grows first, then shrinks.
                return Fix.Min(up, sinking);
            }
        }

        /// <summary>
        /// Fully sunk; the tick patch destroys the spike once this holds.
        /// </summary>
        public bool Done { get { return Time >= SelfStabTuning.SideSpikeLife + SelfStabTuning.SideSpikeSink; } }

        /// <summary>
        /// Full-grown scale: player scale × SideSpikeScale.
        /// </summary>
        public Fix Target;
        private static readonly AccessTools.FieldRef<SpikeAttack, StickyRoundedRectangle> groundRef =
            AccessTools.FieldRefAccess<SpikeAttack, StickyRoundedRectangle>("attachedGround");

        // Both pairs in one pass, each placed on the ground below its spot.
        public static void SpawnAround(SpikeAttack prefab, Vec2 caster, StickyRoundedRectangle ground, DPhysicsRoundedRect groundRect, Fix playerScale, int owner)
        {
            if (prefab == null || ground == null || groundRect == null) return;

            RoundedRect rect = groundRect.GetRoundedRect();
            // Casts from the caster back along the ground normal to find the surface point below.
            Vec2 strikeNormal = ground.currentNormal(caster);
            Fix depth = default;
            Fix exit = default;
            // If nothing is hit below the caster, no side spikes are spawned.
            if (!Raycast.RayCastRoundedRect(caster, -strikeNormal, rect, ref depth, ref exit)) return;

            Vec2 exact = caster - strikeNormal * depth;
            // The normal turned a quarter turn, so it runs along the surface.
            Vec2 tangent = new Vec2(strikeNormal.y, -strikeNormal.x);

            Fix d = default;
            // Ring 0 is the near pair and ring 1 the far pair; side -1 and 1 give one spike on
            // each side, so at most four spikes.
            for (int ring = 0; ring < 2; ring++)
            {
                Fix step = (ring == 0 ? SelfStabTuning.SideSpikeNear : SelfStabTuning.SideSpikeFar) * playerScale;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Starts 1.5 above the surface along the normal, so the ray begins outside the
                    // ground.
                    Vec2 at = exact + tangent * (step * (Fix)side) + strikeNormal * (Fix)1.5;
                    Vec2 n = ground.currentNormal(at);
                    if (!Raycast.RayCastRoundedRect(at, -n, rect, ref d, ref exit)) continue;
                    // A spot whose surface lies more than 4 below the start, such as past a
                    // platform edge, gets no spike.
                    if (d > (Fix)4) continue;

                    // The delay is 0 for the near ring and SideSpikeStagger for the far ring.
                    Spawn(prefab, ground, at - n * d, n, playerScale * SelfStabTuning.SideSpikeScale, owner, SelfStabTuning.SideSpikeStagger * (Fix)ring);
                }
            }
        }

        private static void Spawn(SpikeAttack prefab, StickyRoundedRectangle ground, Vec2 surface, Vec2 normal, Fix scale, int owner, Fix delay)
        {
            SpikeAttack spike = FixTransform.InstantiateFixed(prefab, surface);
            // Aimed along the surface normal at its own spot.
            spike.GetComponent<FixTransform>().up = -normal;
            // Parented to the ground so it moves with it; the local scale divides by the ground's
            // x scale on both axes.
            spike.transform.SetParent(ground.transform);
            spike.transform.localScale = new Vector3(1f / ground.transform.localScale.x, 1f / ground.transform.localScale.x, 1f);

            SideSpike mark = spike.gameObject.AddComponent<SideSpike>();
            mark.Self = spike;
            mark.Ground = ground;
            mark.Owner = owner;
            mark.Delay = delay;
            // Stored before Place, which checks it through Mine.
            mark.ObjectId = spike.gameObject.GetInstanceID();
            mark.Target = scale;

            // Time is still zero, so the spike starts at the 0.1 floor of ScaleNow.
            spike.Initialize(surface, Fix.Zero, ground, mark.ScaleNow, true, false);
            mark.Place();
            Spawned++;

            BloodSpikeLook.Attach(spike, true, true);
        }

        public Fix ScaleNow
        {
            // Floored at 0.1, so the hitbox is never set to zero size.
            get { return Fix.Max((Fix)0.1, Target * Out); }
        }

        public void Place()
        {
            // Places only the original object and only while it stays on its ground.
            if (!Mine || !Attached) return;
            DPhysicsBox box = Self.GetHitbox();
            Vec2 outward = box.up;
            Vec2 at = Ground.PositionFromLocalPlayerPos(Self.LocalPlatformPosition, Fix.Zero);
            Fix half = box.CalcExtents().y;
            // Offset along the hitbox's up by half its height minus SideSpikeOut of its full
            // height; e.g. half 2 and SideSpikeOut 0.25 give 2 - 1 = 1.
            Vec2 goal = at + outward * (half - SelfStabTuning.SideSpikeOut * half * (Fix)2);

            BoplBody body = Ground.GetGroundBody();
            // Rotating by 2π minus the body's rotation undoes that rotation, so anchor and turn
            // are in the ground body's own frame for SetRelativePositionOfChildBody.
            Vec2 inverse = new Vec2(Fix.PiTimes2 - body.rotation);
            Vec2 anchor = Vec2.ComplexMul(inverse, goal - body.position);
            Vec2 turn = Vec2.ComplexMul(box.right, inverse);
            box.SetRelativePositionOfChildBody(anchor, turn);
        }
    }

    // A side spike never kills the player that cast it.
    [HarmonyPatch(typeof(PlayerCollision), "KillPlayerOnCollision")]
    internal static class Patch_PlayerCollision_SideSpikeOwner
    {
        /// <summary>
        /// Count of caster kills this prefix has prevented.
        /// </summary>
        internal static int Spared;

        private static readonly AccessTools.FieldRef<PlayerCollision, IPlayerIdHolder> holderRef =
            AccessTools.FieldRefAccess<PlayerCollision, IPlayerIdHolder>("playerIdHolder");

        private static bool Prefix(PlayerCollision __instance, CollisionInformation collision, ref bool __result)
        {
            // With no side spikes alive, the original kill check runs untouched.
            if (SideSpike.Live == 0) return true;
            FixTransform from = collision.colliderPP.fixTrans;
            if (from == null || from.IsDestroyed) return true;
            SideSpike side = from.GetComponent<SideSpike>();
            IPlayerIdHolder holder = holderRef(__instance);
            // Only the original side-spike object touching its own owner is stopped; every other
            // collision falls through.
            if (side == null || !side.Mine || holder == null || holder.GetPlayerId() != side.Owner) return true;

            // Skips the original method and reports that no kill happened.
            __result = false;
            Spared++;
            return false;
        }
    }
}

using BoplFixedMath;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Tuning values of the self-stab ability and of the blood-red forms the other abilities take
    /// while berserk. Times are in seconds, lengths in world units; "multiplier" means a factor on
    /// the game's own value (1 changes nothing).
    /// </summary>
    internal static class SelfStabTuning
    {
        // Ability and phase lengths.
        public static readonly Fix Cooldown = (Fix)3L;              // ability cooldown, seconds (also after a cancelled stab)
        public static readonly Fix StabTime = (Fix)6.2;             // hold time of the stab phase, seconds (>= 3.05 + 1.15)
        public static readonly Fix BerserkTime = (Fix)15L;          // length of the berserk phase, seconds
        public static readonly Fix StageTime = (Fix)4L;             // seconds of berserk per stage step (stage 1 at 4 s, stage 2 at 8 s)
        public static readonly Fix DyingTime = (Fix)2L;             // last seconds of berserk that count as dying (stage 3)
        public static readonly Fix FinaleTime = (Fix)1L;            // last seconds of berserk spent collapsing (within DyingTime)

        // Berserk strength and player buffs.
        public static readonly Fix EndPower = (Fix)0.5;             // power at zero time left (1 at the start), fraction
        public static readonly Fix SpeedBoost = (Fix)0.4;           // extra move speed at full power, fraction (1 + x * power)
        public static readonly Fix JumpBoost = (Fix)0.3;            // extra jump strength at full power, fraction
        public static readonly Fix ExplosionBoost = (Fix)0.6;       // extra explosion size at full power, fraction
        public static readonly Fix BeamBoost = (Fix)0.5;            // extra beam size at full power, fraction
        public static readonly Fix DashBoostSpeed = (Fix)0.5;       // extra speed while a dash boost runs, fraction
        public static readonly Fix DashBoostTime = (Fix)1L;         // length of a dash boost, seconds
        public static readonly Fix CooldownStart = (Fix)3L;         // cooldown speed multiplier at the start of berserk
        public static readonly Fix CooldownEnd = (Fix)1.25;         // cooldown speed multiplier when berserk runs out

        // Dying limp.
        public static readonly Fix DyingEndSpeed = (Fix)0.3;        // speed multiplier reached at the end of dying
        public static readonly Fix LimpStepTime = (Fix)0.8;         // length of one limp step, seconds
        public static readonly Fix LimpStepShare = (Fix)0.4;        // share of a limp step that lifts and moves at full speed, 0..1
        public static readonly Fix LimpDrag = (Fix)0.3;             // speed multiplier for the rest of a limp step

        // Air slow while stabbing.
        public static readonly Fix StabAirGravity = (Fix)0.25;      // gravity multiplier in the air while stabbing
        public static readonly Fix StabAirMaxSpeed = (Fix)3L;       // velocity cap in the air while stabbing, world units per second

        // Blood-pool slow fields and poison clouds.
        public static readonly Fix SlowFieldTime = (Fix)4L;         // lifetime of a blood-pool slow field, seconds
        public static readonly Fix SlowFieldSpeed = (Fix)0.5;       // speed multiplier inside a slow field
        public static readonly Fix SlowFieldSize = (Fix)0.5;        // slow field radius as a fraction of the grown explosion radius
        public static readonly Fix PoisonRadius = (Fix)3L;          // poison cloud radius, world units
        public static readonly Fix PoisonTime = (Fix)5L;            // poison cloud lifetime, seconds
        public static readonly Fix PoisonSpeed = (Fix)0.6;          // speed multiplier inside a poison cloud

        // Weapons while berserk.
        public static readonly Fix ArrowSpreadCos = (Fix)0.9659258; // cos of the side arrows' spread angle (15 degrees)
        public static readonly Fix ArrowSpreadSin = (Fix)0.2588190; // sin of the same 15 degrees
        public static readonly Fix BeamTime = (Fix)1.5;             // multiplier on the beam's max firing time
        public static readonly Fix MachoBoulderScale = (Fix)1.5;    // multiplier on the thrown boulder's size
        public static readonly Fix MachoThrowSpeed = (Fix)1L;       // throw speed per unit of boulder scale, multiplier
        public static readonly Fix MachoShrink = (Fix)1.5;          // multiplier on how much a boulder pull shrinks the platform
        public static readonly Fix EngineForce = (Fix)2L;           // rocket engine push multiplier (1 adds nothing)
        public static readonly Fix RollWaterDepth = (Fix)3L;        // depth below the water line a berserk roll survives, world units
        public static readonly Fix BlackHoleStartSize = (Fix)1.5;   // black hole start size multiplier (also on the spawn offset)
        public static readonly Fix BlackHoleOwnerGrace = (Fix)0.5;  // seconds after spawning that a blood black hole ignores its owner
        public static readonly Fix MissileSpeed = (Fix)1.5;         // multiplier on missile speed and acceleration
        public static readonly Fix TeleportScale = (Fix)1.5;        // multiplier on the teleport radius
        public static readonly Fix DrillAccel = (Fix)1.5;           // multiplier on the drill's strength
        public static readonly Fix DrillStartSpeed = (Fix)1.5;      // multiplier on the drill's minimum underground speed
        public static readonly Fix DrillTipReach = (Fix)2L;         // multiplier on the drill tip's offset
        public static readonly Fix DrillTipScale = (Fix)2L;         // multiplier on the drill tip's hitbox size
        public static readonly Fix RockExtraTime = (Fix)2L;         // seconds added to the rock form's duration
        public static readonly Fix SlamMaxBoost = (Fix)2L;          // slam power multiplier at a full charge
        public static readonly Fix MagnetThrow = (Fix)1.5;          // multiplier on every magnet throw force
        public static readonly Fix MagnetSecondGap = (Fix)1.2;      // sideways offset of the second held object, world units per player scale
        public static readonly Fix MagnetSecondSpread = (Fix)0.2;   // turn of the second object's throw direction, radians

        // Blood spikes.
        public static readonly Fix SpikeMainScale = (Fix)1.5;       // multiplier on the stab spike's size
        public static readonly Fix SpikeBranchScale = (Fix)0.6;     // branch size as a fraction of the enlarged stab
        public static readonly Fix SpikeBranchAngle = (Fix)35L;     // branch angle from the stab, degrees
        public static readonly Fix SpikeBranchDelay = (Fix)0.1;     // seconds before a branch starts growing
        public static readonly Fix SpikeBranchThrustTime = (Fix)0.2; // seconds a branch takes to grow out
        public static readonly Fix SideSpikeNear = (Fix)1.5;        // distance of the near side pair from the caster, world units per player scale
        public static readonly Fix SideSpikeFar = (Fix)3L;          // distance of the far side pair from the caster, world units per player scale
        public static readonly Fix SideSpikeScale = (Fix)0.8;       // side spike size per player scale, multiplier
        public static readonly Fix SideSpikeStagger = (Fix)0.15;    // seconds the far pair starts after the near pair
        public static readonly Fix SideSpikeThrust = (Fix)0.15;     // seconds a side spike takes to rise
        public static readonly Fix SideSpikeLife = (Fix)1.5;        // seconds before a side spike starts sinking
        public static readonly Fix SideSpikeSink = (Fix)0.5;        // seconds a side spike takes to sink away
        public static readonly Fix SideSpikeOut = (Fix)0.6;         // share of a side spike's height that shows above ground, 0..1

        // Glacier melting.
        public static readonly Fix GlacierFreezeGrow = (Fix)0.25;   // size a freeze gives back, fraction of the original scale
        public static readonly Fix GlacierMaxScale = (Fix)1L;       // largest size after refreezing, fraction of the original scale
        public static readonly Fix GlacierFreezeResist = (Fix)1L;   // melt resistance added per freeze (1 halves the melt rate)
        public static readonly Fix GlacierBeamMelt = (Fix)0.25;     // melt rate under a beam, fraction of the original scale per second
        public static readonly Fix GlacierIdleMelt = (Fix)0.02;     // melt rate without a beam, fraction of the original scale per second
        public static readonly Fix GlacierMinScale = (Fix)0.2;      // size at which the platform vanishes, fraction of the original scale

        // Beam tunnels.
        public static readonly Fix BeamHoleKeepDot = (Fix)0.9;      // least direction dot product for reusing a tunnel (about 25 degrees)
        public static readonly Fix BeamHoleKeep = (Fix)1.5;         // reuse distance from a tunnel's entry, in tunnel radii
        public static readonly Fix BeamHoleWidth = (Fix)1.2;        // tunnel radius as a multiple of the beam's half width
        public static readonly Fix BeamHoleMinRadius = (Fix)0.5;    // smallest tunnel radius, world units
        public static readonly Fix BeamHoleMaxRadius = (Fix)2L;     // largest tunnel radius, world units
        public static readonly Fix BeamHoleMargin = (Fix)0.5;       // tunnel length added before the entry and past the exit, world units
        public static readonly Fix BeamHolePass = (Fix)0.8;         // share of the tunnel radius tested for a clear path, 0..1
        public static readonly Fix BeamPierceMaxTime = (Fix)1.5;    // seconds to drill through a platform, before the speed limits
        public static readonly Fix BeamPierceSpeed = (Fix)1L;       // slowest drilling speed, world units per second
        public static readonly Fix BeamPierceMaxSpeed = (Fix)8L;    // fastest drilling speed, world units per second
        public static readonly Fix HoleHealTime = (Fix)3L;          // seconds without a beam before a tunnel heals
        public static readonly Fix BeamTunnelRadius = (Fix)1L;      // radius of a debug-made tunnel, world units
    }
}

/*
 * Xunit tests that drive a hosted game level frame by frame. They check that each weapon gets its
 * berserk form while its owner is berserk from the self-stab, that a player who is not berserk
 * keeps the game's behaviour, and that values boosted for one call come back afterwards. Each test
 * builds a level through Level, equips a weapon into a slot with GameHost.Equip, holds or releases
 * its button with Press and advances time with GameHost.Step. It then compares Fix values, either
 * exactly or within Near's tolerance. Counters such as BloodRock.Shattered and
 * Patch_PlayerCollision_SideSpikeOwner.Spared are static, so tests read them as a change from a
 * value taken earlier rather than as absolute numbers.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.SelfStab;
using UnityEngine;
using Xunit;

public class WeaponsTests
{
    // A level with the self-stab in player 1's slot 0 (player 2, if asked for, has nothing).
    private static HostPlayer Level(bool second = false)
    {
        // Every call loads the plugin and boots again before building, so each test works on a
        // newly built level.
        GameHost.LoadPlugin();
        GameHost.Boot();
        // The two branches differ only in the second ability list: the empty array still creates
        // player 2, with no abilities.
        if (second) GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName }, new string[0]);
        else GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName });
        // Always player 1; tests that need player 2 read GameHost.Players[1] themselves.
        return GameHost.Players[0];
    }

    /// <summary>
    /// This writes straight into the input array, so a pressed button stays down over every later
    /// Step until Press is called again with false.
    /// </summary>
    private static void Press(HostPlayer p, int slot, bool down) => p.Player.Inputs.abilityButton_IS_DOWN[slot] = down;

    /// <summary>
    /// Compares as floats within 0.01 either side, for values that pass through division,
    /// magnitudes or several fixed-point products where exact Fix equality is not expected; for
    /// example, want 2 accepts any got from 1.99 to 2.01.
    /// </summary>
    private static void Near(Fix want, Fix got) => Assert.InRange((float)got, (float)want - 0.01f, (float)want + 0.01f);

    [Fact]
    public void BerserkMagnetHoldsASecondThingBesideTheFirstAndThrowsBothHarder()
    {
        var p = Level();
        var magnet = GameHost.Equip<MagnetGun>(p, 1);
        GameHost.GoBerserk(p);
        Vec2 fire = p.Body.position + Vec2.right;
        // The first thing sits half a unit past the fire point and the second three units out, so
        // the first becomes the magnet's normal held item and the second is left for DoubleMagnet.
        var first = GameHost.Thing(fire + Vec2.right * Fix.Half);
        var second = GameHost.Thing(fire + Vec2.right * (Fix)3);
        Press(p, 1, true);
        // Forty frames with the button held give both things time to be pulled in.
        GameHost.Step(40);
        var dm = magnet.GetComponent<DoubleMagnet>();
        Assert.Same(first, magnet.heldItem);
        Assert.Same(second, dm.Item);
        // The second item is held MagnetSecondGap above the first item's held position, compared
        // only on y.
        Near(magnet.heldPosition.y + SelfStabTuning.MagnetSecondGap, second.position.y);
        Press(p, 1, false);
        GameHost.Step(1);
        Assert.Equal(magnet.FireForce * SelfStabTuning.MagnetThrow, first.velocity.x);
        // MagnetSecondSpread is used as a direction: comparing the ratios y/x checks the second
        // throw's angle, and the magnitude check that follows checks that it leaves as fast as the
        // first.
        Vec2 spread = new Vec2(SelfStabTuning.MagnetSecondSpread);
        Near(spread.y / spread.x, second.velocity.y / second.velocity.x);
        Near(magnet.FireForce * SelfStabTuning.MagnetThrow, Vec2.Magnitude(second.velocity));
        // Once thrown, the second slot is empty again.
        Assert.False(dm.HasSecond);
    }

    [Fact]
    public void BerserkMagnetLetsGoOfTheSecondOutOfReachWhenTheAbilityExitsAndWhenBerserkEnds()
    {
        var p = Level();
        var magnet = GameHost.Equip<MagnetGun>(p, 1);
        GameHost.GoBerserk(p);
        Vec2 fire = p.Body.position + Vec2.right;
        GameHost.Thing(fire + Vec2.right * Fix.Half);
        var second = GameHost.Thing(fire + Vec2.right * (Fix)3);
        Press(p, 1, true);
        GameHost.Step(40);
        var dm = magnet.GetComponent<DoubleMagnet>();
        // Five units above the fire point is out of reach, so a single frame is enough for the
        // second hold to be dropped.
        second.position = fire + Vec2.up * (Fix)5;
        GameHost.Step(1);
        Assert.False(dm.HasSecond);
        // Put back within reach, with the button still held, 40 frames grab it again.
        second.position = fire + Vec2.right * (Fix)3;
        GameHost.Step(40);
        Assert.True(dm.HasSecond);
        magnet.ExitAbility(default);
        Assert.False(dm.HasSecond);
        // With the button still down, the large cooldown timer value comes before 40 more frames,
        // after which the second is held again.
        p.Slime.abilityCooldownTimers[1] = (Fix)100000;
        GameHost.Step(40);
        Assert.True(dm.HasSecond);
        // Stepping the whole berserk time ends berserk, and the second hold must end with it.
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime));
        Assert.False(SelfStabManager.IsBerserk(p.Player.Id));
        Assert.False(dm.HasSecond);
    }

    [Fact]
    public void BerserkSlamLandsAtFullPowerPushesHarderCracksTheGroundAndShowsItsCharge()
    {
        var p = Level();
        var slam = GameHost.Equip<MeteorSmash>(p, 1);
        GameHost.GoBerserk(p);
        Press(p, 1, true);
        // Three frames of holding are enough for BloodSlamCharge to be attached to the slam.
        GameHost.Step(3);
        Assert.NotNull(slam.GetComponent<BloodSlamCharge>());
        Press(p, 1, false);
        GameHost.Step(1);
        var wave = UnityEngine.Object.FindObjectOfType<Shockwave>();
        // Let go early, yet at full charge: the push is the slam's force times the berserk power (over 1).
        Assert.Equal(slam.maxHoldTime, slam.timePassed);
        Assert.True(BloodSlam.LastPower > 1f);
        Near(slam.playerPushForce * (Fix)BloodSlam.LastPower, wave.defaultForce);
        // The berserk shockwave is wider than the prefab's, and cracks appear as children of the
        // ground.
        Assert.True(wave.radius > slam.ShockwavePrefab.radius);
        Assert.NotEmpty(GameHost.Ground.GetComponentsInChildren<BloodCrack>());
    }

    [Fact]
    public void BerserkSpikeIsBiggerGrowsBranchesAndSideSpikesThatSpareTheCaster()
    {
        var p = Level();
        var spike = GameHost.Equip<Spike>(p, 1);
        GameHost.GoBerserk(p);
        Press(p, 1, true);
        GameHost.Step(1);
        Press(p, 1, false);
        // The expected main spike scale is the player's scale times SpikeMainScale.
        Fix size = p.Player.Scale * SelfStabTuning.SpikeMainScale;
        Assert.Equal(size, spike.currentSpike.GetHitbox().Scale);
        var branches = UnityEngine.Object.FindObjectsOfType<BranchSpike>();
        var sides = UnityEngine.Object.FindObjectsOfType<SideSpike>();
        // A berserk stab makes exactly two branches and four side spikes.
        Assert.Equal(2, branches.Length);
        Assert.Equal(4, sides.Length);
        // Branches start at scale 0.1; after the delay plus thrust time, with two extra frames of
        // margin, they reach size times SpikeBranchScale.
        Assert.All(branches, b => Assert.Equal((Fix)0.1, b.Self.GetHitbox().Scale));
        GameHost.Step(GameHost.Frames(SelfStabTuning.SpikeBranchDelay + SelfStabTuning.SpikeBranchThrustTime) + 2);
        Assert.All(branches, b => Assert.Equal(size * SelfStabTuning.SpikeBranchScale, b.Self.GetHitbox().Scale));
        // Each branch's base sits BaseAlong of the stab's half height out from its centre, and it points out.
        var stab = spike.currentSpike.GetHitbox();
        // The joint is the stab's centre plus BaseAlong times its half height along world up; only
        // the y parts are compared.
        Vec2 joint = stab.position + Vec2.up * (stab.CalcExtents().y * BranchSpike.BaseAlong);
        Assert.All(branches, b => Near(joint.y, b.Self.GetHitbox().position.y + b.Self.GetHitbox().up.y * b.Self.GetHitbox().CalcExtents().y));
        // Each branch's centre lies above the joint, which is what pointing out means here.
        Assert.All(branches, b => Assert.True(b.Self.GetHitbox().position.y > joint.y));
        // Side spikes show SideSpikeOut of their height above the ground.
        Fix surface = GameHost.Ground.PositionFromLocalPlayerPos(sides[0].Self.LocalPlatformPosition, Fix.Zero).y;
        // Twice the y extent is the side spike's full height, so its top must stand SideSpikeOut
        // of that height above the surface.
        Assert.All(sides, s => Near(surface + SelfStabTuning.SideSpikeOut * (Fix)2 * s.Self.GetHitbox().CalcExtents().y,
            s.Self.GetHitbox().position.y + s.Self.GetHitbox().CalcExtents().y));
        // The caster steps onto a risen side spike and lives.
        p.Body.position = sides[0].Self.GetHitbox().position;
        GameHost.Step(2);
        Assert.True(p.Player.IsAlive);
        // The Spared counter shows that a collision with the owner's side spike took place and was
        // let through, rather than never being touched.
        Assert.True(Patch_PlayerCollision_SideSpikeOwner.Spared > 0);
        // A wall the far side spike runs into neither pushes it nor is pushed.
        var wall = GameHost.Platform(sides.First(s => s.Delay > Fix.Zero).Self.GetHitbox().position, new Vec2(Fix.Half, Fix.Half));
        GameHost.Step(2);
        // After two frames the wall's body still has zero velocity.
        Assert.Equal(Vec2.zero, wall.GetGroundBody().velocity);
        // After SideSpikeLife plus SideSpikeSink, every side spike and branch is gone.
        GameHost.Step(GameHost.Frames(SelfStabTuning.SideSpikeLife + SelfStabTuning.SideSpikeSink));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<SideSpike>());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BranchSpike>());
    }

    [Fact]
    public void BerserkDrillDigsFasterWithALongerTipOnlyDuringItsUpdate()
    {
        var p = Level();
        var drill = GameHost.Equip<Drill>(p, 1);
        // The configured tip offset and hitbox are saved before berserk, to show later that the
        // fields themselves were not changed.
        Vec2 offset = drill.drillOffset, box = drill.drillHitbox;
        GameHost.GoBerserk(p);
        p.Player.Inputs.joystick = Vec2.down;
        Press(p, 1, true);
        while (!DetPhysics.Get().PointCheckAllRoundedRects(drill.Ft.position)) GameHost.Step(1);
        // One more frame, so the underground speed has been applied once.
        GameHost.Step(1);
        Assert.Equal(drill.minUndergroundSpeed * SelfStabTuning.DrillStartSpeed, Vec2.Magnitude(drill.velocity));
        // The live hitbox is wider than the configured box while drillOffset and drillHitbox are
        // unchanged, so the longer tip exists only inside the update.
        Assert.True(drill.hitbox.startExtents.x > box.x);
        Assert.Equal(offset, drill.drillOffset);
        Assert.Equal(box, drill.drillHitbox);
    }

    [Fact]
    public void BerserkRockLastsLongerAndShattersWhenBerserkEnds()
    {
        var p = Level();
        var rock = GameHost.Equip<BounceBall>(p, 1);
        GameHost.GoBerserk(p);
        // The rock is cast one second more than its duration before berserk ends. With berserk
        // time T and duration d it is cast near T−d−1, checked near T−0.5 (past its normal end),
        // and berserk ends about a second later.
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime - rock.maxDuration - Fix.One));
        Press(p, 1, true);
        GameHost.Step(1);
        Press(p, 1, false);
        GameHost.Step(GameHost.Frames(rock.maxDuration + Fix.Half));
        Assert.True(rock.active);
        // While berserk, the rock's maxDuration reads 3.
        Assert.Equal((Fix)3, rock.maxDuration);
        int shattered = BloodRock.Shattered;
        GameHost.Step(GameHost.Frames(Fix.One) + 1);
        Assert.False(SelfStabManager.IsBerserk(p.Player.Id));
        // Berserk ending shatters exactly one rock.
        Assert.Equal(shattered + 1, BloodRock.Shattered);
    }

    [Fact]
    public void BerserkBoulderIsBiggerThrownFasterAlsoQuicklyAndShrinksThePlatformMore()
    {
        var p = Level();
        var macho = GameHost.Equip<MachoThrow2>(p, 1);
        GameHost.GoBerserk(p);
        Fix ground = GameHost.Ground.rr.Scale;
        Press(p, 1, true);
        // Holding one frame past quickThrowTime, the ground shrinks by
        // scaleReductionOnGroundPlatform times MachoShrink.
        GameHost.Step(GameHost.Frames(macho.quickThrowTime) + 1);
        Assert.Equal(ground - macho.scaleReductionOnGroundPlatform * SelfStabTuning.MachoShrink, GameHost.Ground.rr.Scale);
        var held = macho.heldBoulder;
        Assert.Equal(SelfStabTuning.MachoBoulderScale, held.hitbox.Scale);
        Press(p, 1, false);
        GameHost.Step(1);
        // The expected throw speed is throwSpeed times the berserk boulder scale times
        // MachoThrowSpeed.
        Fix fast = macho.throwSpeed * SelfStabTuning.MachoBoulderScale * SelfStabTuning.MachoThrowSpeed;
        Assert.Equal(fast, held.hitbox.velocity.x);
        // After the large cooldown timer value, a one-frame press and release makes a quick throw,
        // read from ringBuffer[1], which must match the same scale and speed.
        p.Slime.abilityCooldownTimers[1] = (Fix)100000;
        Press(p, 1, true);
        GameHost.Step(1);
        Press(p, 1, false);
        GameHost.Step(1);
        var quick = macho.ringBuffer[1];
        Assert.Equal(SelfStabTuning.MachoBoulderScale, quick.hitbox.Scale);
        Assert.Equal(fast, quick.hitbox.velocity.x);
    }

    [Fact]
    public void BerserkRocketEngineHasTwiceTheRadiusPushesHarderAndBurnsRed()
    {
        var p = Level();
        GameHost.Equip<PlaceRocketEngine>(p, 1);
        GameHost.GoBerserk(p);
        var platform = GameHost.Ground.GetGroundBody();
        Press(p, 1, true);
        GameHost.Step(1);
        var engine = UnityEngine.Object.FindObjectOfType<RocketEngine>();
        // The berserk engine's radius is 2.
        Assert.Equal((Fix)2, engine.radius);
        Vec2 before = platform.velocity;
        GameHost.Step(1);
        // Over one frame the platform's y velocity changes by minus the force curve at zero times
        // EngineForce times the fixed time step, so the push is downward.
        Near(-engine.ForceAnim.Evaluate(Fix.Zero) * SelfStabTuning.EngineForce * GameTime.FixedTimeStep, (platform.velocity - before).y);
        Assert.Contains(engine.GetComponentsInChildren<SpriteRenderer>(), r => r.gameObject.name == "BloodFlame0" && r.enabled);
        // A green channel below 1 shows the engine's sprite is tinted.
        Assert.True(engine.GetComponent<SpriteRenderer>().color.g < 1f);
    }

    [Fact]
    public void BerserkRollSplashesInWaterAndBelowTheLineLeavesTheAbilityWhereItIsSafe()
    {
        var p = Level();
        var roll = GameHost.Equip<Roll>(p, 1);
        var water = GameHost.Water();
        GameHost.GoBerserk(p);
        Press(p, 1, true);
        GameHost.Step(1);
        var body = roll.GetComponent<BoplBody>();
        // 0.3 above the water line is close enough to make one splash without harming the player.
        body.position = new Vec2(Fix.Zero, SceneBounds.WaterHeight + (Fix)0.3);
        GameHost.Step(1);
        Assert.Single(water.splashes);
        Assert.True(roll.active && p.Player.IsAlive);
        // The berserk splash's bubbles, not the game's own.
        Assert.True(Object.FindObjectsOfType<Debris>().Count(d => d.GetComponent<SpriteRenderer>().sprite == BloodArt.Bubble) >= 6);
        // Below the line, with the safe state the rolling berserk roll keeps: out of the ability, not destroyed.
        body.position = new Vec2(Fix.Zero, SceneBounds.WaterHeight - (Fix)1.5);
        // 1.5 below the line leaves the ability, yet the roll is not destroyed and the slime
        // object stays active.
        GameHost.Step(1);
        Assert.False(roll.active);
        Assert.False(roll.IsDestroyed);
        Assert.True(p.Slime.gameObject.activeSelf);
    }

    [Fact]
    public void WeaponsOfAPlayerWhoIsNotBerserkWorkAsTheGameMadeThem()
    {
        // Both players exist, only player 1 goes berserk, and every weapon below is used by player
        // 2.
        var p = Level(second: true);
        var q = GameHost.Players[1];
        GameHost.GoBerserk(p);
        var magnet = GameHost.Equip<MagnetGun>(q, 0);
        Vec2 fire = q.Body.position + Vec2.right;
        var first = GameHost.Thing(fire + Vec2.right * Fix.Half);
        var second = GameHost.Thing(fire + Vec2.right * (Fix)3);
        Press(q, 0, true);
        GameHost.Step(40);
        Assert.Same(first, magnet.heldItem);
        // Only one thing is held; the second has no magnet holder.
        Assert.Null(second.magnetGunHolder);
        Press(q, 0, false);
        GameHost.Step(1);
        Assert.Equal(magnet.FireForce, first.velocity.x);
        var spike = GameHost.Equip<Spike>(q, 1);
        Press(q, 1, true);
        GameHost.Step(1);
        Press(q, 1, false);
        // Player 2's spike keeps scale one and makes neither branches nor side spikes.
        Assert.Equal(Fix.One, spike.currentSpike.GetHitbox().Scale);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BranchSpike>());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<SideSpike>());
        var macho = GameHost.Equip<MachoThrow2>(q, 2);
        Fix ground = GameHost.Ground.rr.Scale;
        Press(q, 2, true);
        GameHost.Step(1);
        Press(q, 2, false);
        GameHost.Step(1);
        // Without berserk the ground shrinks by exactly scaleReductionOnGroundPlatform, and the
        // boulder in ringBuffer[0] has scale one and plain throwSpeed.
        Assert.Equal(ground - macho.scaleReductionOnGroundPlatform, GameHost.Ground.rr.Scale);
        Assert.Equal(Fix.One, macho.ringBuffer[0].hitbox.Scale);
        Assert.Equal(macho.throwSpeed, macho.ringBuffer[0].hitbox.velocity.x);
        // Slot 0 is reused, replacing the magnet.
        GameHost.Equip<PlaceRocketEngine>(q, 0);
        Press(q, 0, true);
        GameHost.Step(1);
        var engine = UnityEngine.Object.FindObjectOfType<RocketEngine>();
        Assert.Equal(Fix.One, engine.radius);
        Assert.Null(engine.GetComponent<BloodEngine>());
    }

    [Fact]
    public void FormsThatTakeThePlaceOfAPlayerWhoIsNotBerserkWorkAsTheGameMadeThem()
    {
        var p = Level(second: true);
        var q = GameHost.Players[1];
        var water = GameHost.Water();
        GameHost.GoBerserk(p);
        var rock = GameHost.Equip<BounceBall>(q, 1);
        Press(q, 1, true);
        GameHost.Step(1);
        Press(q, 1, false);
        // Half a second past maxDuration the rock is already inactive, so its duration is not
        // extended.
        GameHost.Step(GameHost.Frames(rock.maxDuration + Fix.Half));
        Assert.False(rock.active);
        var drill = GameHost.Equip<Drill>(q, 2);
        q.Player.Inputs.joystick = Vec2.down;
        Press(q, 2, true);
        while (!DetPhysics.Get().PointCheckAllRoundedRects(drill.Ft.position)) GameHost.Step(1);
        GameHost.Step(1);
        // Underground the drill is slower than the berserk start speed, and its live hitbox equals
        // the configured one.
        Assert.True(Vec2.Magnitude(drill.velocity) < drill.minUndergroundSpeed * SelfStabTuning.DrillStartSpeed);
        Assert.Equal(drill.drillHitbox, drill.hitbox.startExtents);
        Press(q, 2, false);
        // The drill is released and exited before the next weapon is equipped.
        drill.ExitAbility(default);
        var slam = GameHost.Equip<MeteorSmash>(q, 0);
        Press(q, 0, true);
        GameHost.Step(3);
        Press(q, 0, false);
        GameHost.Step(1);
        Assert.Null(slam.GetComponent<BloodSlamCharge>());
        var wave = UnityEngine.Object.FindObjectOfType<Shockwave>();
        // Without berserk the shockwave pushes less than playerPushForce, keeps the prefab radius
        // and leaves no cracks.
        Assert.True(wave.defaultForce < slam.playerPushForce);
        Assert.Equal(slam.ShockwavePrefab.radius, wave.radius);
        Assert.Empty(GameHost.Ground.GetComponentsInChildren<BloodCrack>());
        var roll = GameHost.Equip<Roll>(q, 0);
        Press(q, 0, true);
        GameHost.Step(1);
        roll.GetComponent<BoplBody>().position = new Vec2(Fix.Zero, SceneBounds.WaterHeight + (Fix)0.3);
        GameHost.Step(1);
        // The same 0.3 above the water that player 1 survived kills player 2.
        Assert.False(q.Player.IsAlive);
        // Too deep, a berserk roll without a safe state is lost as the game decides.
        var deep = GameHost.Equip<Roll>(p, 1);
        Press(p, 1, true);
        GameHost.Step(1);
        // RollWaterDepth plus one unit below the water line is deeper than the berserk roll's safe
        // depth.
        deep.GetComponent<BoplBody>().position = new Vec2(Fix.Zero, SceneBounds.WaterHeight - SelfStabTuning.RollWaterDepth - Fix.One);
        GameHost.Step(1);
        Assert.True(deep.IsDestroyed);
    }

    [Fact]
    public void ValuesBoostedForACallAreRestoredAfterItEvenWhenItThrows()
    {
        var p = Level();
        GameHost.GoBerserk(p);
        // A PlayerInfo built by hand for slot 1 lets each weapon's Cast be called directly.
        var info = new PlayerInfo { playerId = p.Player.Id, slimeController = p.Slime, AbilityButtonUsedIndex012 = 1 };
        var magnet = GameHost.Equip<MagnetGun>(p, 1);
        // A local function that snapshots all seven magnet forces, so they can be compared before
        // and after.
        Fix[] Forces() => new[] { magnet.FireForce, magnet.FireForceMines, magnet.FireRagdollForce, magnet.FireBlackHoleForce,
            magnet.FireRockForce, magnet.FireMissileForce, magnet.FireBoulderForce };
        var forces = Forces();
        magnet.Cast(info);
        // Each call is run through GameMethod.ThrowsInside with the name of the method that uses
        // the boosted values; the assertion after it compares against the snapshot taken before
        // Cast.
        GameMethod.ThrowsInside(typeof(MagnetGun), "Shoot", () => magnet.Shoot(Vec2.right));
        Assert.Equal(forces, Forces());
        var slam = GameHost.Equip<MeteorSmash>(p, 1);
        var wave = slam.ShockwavePrefab;
        Fix[] Slam() => new[] { slam.groundForce, slam.playerPushForce, slam.shakeStr, wave.defaultForce, wave.platformForce, wave.radius };
        var slamValues = Slam();
        slam.Cast(info);
        GameMethod.ThrowsInside(typeof(MeteorSmash), "Dash", () => slam.Dash());
        Assert.Equal(slamValues, Slam());
        // Each ability is exited before the next weapon takes slot 1.
        slam.ExitAbility(default);
        var drill = GameHost.Equip<Drill>(p, 1);
        // The tuple compares offset, hitbox, strength and speed one by one.
        var tip = (drill.drillOffset, drill.drillHitbox, drill.drillstr, drill.minUndergroundSpeed);
        drill.Cast(info);
        GameMethod.ThrowsInside(typeof(Drill), "UpdateSim", () => drill.UpdateSim());
        Assert.Equal(tip, (drill.drillOffset, drill.drillHitbox, drill.drillstr, drill.minUndergroundSpeed));
        drill.ExitAbility(default);
        var rock = GameHost.Equip<BounceBall>(p, 1);
        Fix duration = rock.maxDuration;
        rock.Cast(info);
        GameMethod.ThrowsInside(typeof(BounceBall), "LateUpdateSim", () => rock.LateUpdateSim());
        Assert.Equal(duration, rock.maxDuration);
        rock.ExitAbility(default);
        var macho = GameHost.Equip<MachoThrow2>(p, 1);
        Fix shrink = macho.scaleReductionOnGroundPlatform;
        // For the boulder, the call given to ThrowsInside is Cast itself, with shrinkPlatform
        // named, so there is no separate cast before it.
        GameMethod.ThrowsInside(typeof(MachoThrow2), "shrinkPlatform", () => macho.Cast(info));
        Assert.Equal(shrink, macho.scaleReductionOnGroundPlatform);
    }
}

/*
 * Checks the berserk versions of projectile abilities. BerserkWith builds a level with the
 * self-stab and one ability, and turns player 1 berserk through a real cast. Each test then casts
 * with the cooldown filled and compares results with the base value times a SelfStabTuning factor.
 * Fix values match within Tiny. Fields that the berserk path raises, such as accel, maxTime,
 * blackholeOffset and radius, must read their original values afterwards, even when the call
 * throws. A player who is not berserk gets the game's plain result.
 */
using BoplFixedMath;
using Example;
using MiraVia.Abilities.SelfStab;
using Xunit;

public class ProjectilesTests
{
    /// <summary>
    /// The tolerance for fixed-point comparisons, loose enough for rounding in Fix arithmetic.
    /// </summary>
    private static readonly Fix Tiny = (Fix)0.001;

    // A level, loaded as the game loads one, with the projectile abilities in the list; one player per ability set.
    private static void Level(params string[][] abilitiesPerPlayer)
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        GameHost.AddProjectileAbilities();
        GameHost.BuildLevel(abilitiesPerPlayer);
    }

    // Player 1 holds the self-stab and the given ability, and turns berserk through a real cast.
    private static HostPlayer BerserkWith(string ability)
    {
        Level(new[] { SelfStabAbility.AbilityName, ability });
        var p = GameHost.Players[0];
        GameHost.GoBerserk(p);
        Assert.True(SelfStabManager.IsBerserk(p.Player.Id));
        return p;
    }

    // As a player does: presses the slot's button for one frame, the ability ready.
    private static void Cast(HostPlayer p, int slot)
    {
        // Filling the timer to 100000 makes the slot ready whatever happened before.
        p.Slime.abilityCooldownTimers[slot] = (Fix)100000;
        GameHost.Cast(p, slot);
    }

    /// <summary>
    /// The failure message shows both values as floats.
    /// </summary>
    private static void Near(Fix expected, Fix actual) => Assert.True(Fix.Abs(expected - actual) < Tiny, $"{(float)expected} != {(float)actual}");

    private static void Near(Vec2 expected, Vec2 actual) { Near(expected.x, actual.x); Near(expected.y, actual.y); }

    /// <summary>
    /// Counts ring sprites within 0.01 of the point, so several bursts at one spot each count.
    /// </summary>
    private static int BloodRingsAt(Vec2 at)
    {
        int n = 0;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<UnityEngine.SpriteRenderer>())
            if (r.sprite == BloodArt.Ring && ((UnityEngine.Vector2)r.transform.position - (UnityEngine.Vector2)at).magnitude < 0.01f) n++;
        return n;
    }

    [Fact]
    public void BerserkSparkShotFliesFasterWithABloodTrailAndItsMissileSpeedsUpOnlyInItsUpdate()
    {
        var p = BerserkWith(GameHost.SparkShotName);
        var shot = (SparkShot)p.Slime.abilities[1];
        Cast(p, 1);
        var body = shot.sparkBody;
        // The start velocity points right at speed times MissileSpeed.
        Near(Vec2.right * shot.speed * SelfStabTuning.MissileSpeed, body.StartVelocity);
        Assert.NotNull(body.GetComponent<BloodMissile>());

        var missile = body.GetComponent<Missile>();
        Fix accel = missile.accel;
        // After two frames, one more frame must change the velocity by accel times MissileSpeed
        // times the step. missile.accel still reads its base value, so the raised acceleration
        // applies only inside the update.
        GameHost.Step(2);
        Fix before = body.velocity.x;
        GameHost.Step();
        Near(accel * SelfStabTuning.MissileSpeed * GameTime.FixedTimeStep, body.velocity.x - before);
        Assert.Equal(accel, missile.accel);
    }

    [Fact]
    public void BerserkBowFiresTwoMorePoisonedArrowsAtTheSpreadAngles()
    {
        var p = BerserkWith(GameHost.BowName);
        var bow = (BowTransform)p.Slime.abilities[1];
        Cast(p, 1);
        Assert.Equal(3, bow.Arrows.Length);
        // Three arrows: the first straight, the others turned up and down by the spread angle
        // through its cosine and sine.
        Fix c = SelfStabTuning.ArrowSpreadCos, s = SelfStabTuning.ArrowSpreadSin;
        Near(Vec2.right, bow.Arrows[0].up);
        Near(new Vec2(c, s), bow.Arrows[1].up);
        Near(new Vec2(c, -s), bow.Arrows[2].up);
        for (int i = 0; i < 3; i++)
        {
            Assert.NotNull(bow.Arrows[i].GetComponent<PoisonArrow>());
            Assert.NotNull(bow.Arrows[i].GetComponent<PoisonArrowLook>());
        }
    }

    [Fact]
    public void BerserkBeamIsWiderBloodColouredAndLastsLongerOnlyInItsUpdate()
    {
        var p = BerserkWith(GameHost.BeamName);
        int id = p.Player.Id;
        var beam = (Beam)p.Slime.abilities[1];
        Cast(p, 1);
        // The game's limit for this cast, the ground or the air time. The beam is still active
        // when it has passed, and the field itself is unchanged.
        Fix limit = beam.castOnGround ? beam.maxTime : beam.maxTimeAir;
        GameHost.Step(GameHost.Frames(limit));
        Assert.True(beam.active);
        Assert.Equal(limit, beam.castOnGround ? beam.maxTime : beam.maxTimeAir);
        var body = DetPhysics.Get().beamBodies[beam.beamIndex];
        Near(beam.Ft.Scale * SelfStabManager.BeamFactor(id), body.scale);
        // Both width and colours come from the berserk path; the colour array is the same object,
        // not a copy.
        Assert.Same(Patch_Beam_Berserk.BloodColors, body.colors);

        // It ends once limit times BeamTime has passed in all. For example, a factor of 1.5 on a
        // 2-second limit adds 1 second.
        GameHost.Step(GameHost.Frames(limit * (SelfStabTuning.BeamTime - Fix.One)));
        Assert.False(beam.active);
    }

    [Fact]
    public void BerserkBlackHoleIsBigFromTheStartAndSparesItsOwnerForTheGraceTime()
    {
        var p = BerserkWith(GameHost.BlackHoleName);
        var clap = (BlackHoleClap)p.Slime.abilities[1];
        Vec2 offset = clap.blackholeOffset, from = p.Body.position;
        Cast(p, 1);
        var hole = clap.lastBlackHole;
        Assert.NotNull(hole.GetComponent<BloodBlackHole>());
        // Both the target size and the offset from the owner are scaled by BlackHoleStartSize, and
        // clap.blackholeOffset reads unchanged afterwards.
        Near(hole.baseSize * SelfStabTuning.BlackHoleStartSize, hole.targetSize);
        Near(from + offset * SelfStabTuning.BlackHoleStartSize, hole.GetComponent<FixTransform>().position);
        Assert.Equal(offset, clap.blackholeOffset);

        // With the owner placed on the hole, it is alive one frame later and dead once the grace
        // time has passed.
        p.Body.position = hole.GetComponent<FixTransform>().position;
        GameHost.Step();
        Assert.True(p.Player.IsAlive);
        GameHost.Step(GameHost.Frames(SelfStabTuning.BlackHoleOwnerGrace));
        Assert.False(p.Player.IsAlive);
    }

    [Fact]
    public void BerserkTeleportGoesFartherWithAScaledIndicatorAndBloodPortalsAtTheEnds()
    {
        var p = BerserkWith(GameHost.TeleportName);
        var teleport = p.Slime.abilities[1].GetComponent<Teleport>();
        Fix radius = teleport.radius;
        Vec2 from = p.Body.position;
        Cast(p, 1);
        var indicator = teleport.teleportIndicator;
        Vec2 to = indicator.GetComponent<FixTransform>().position;
        // The destination is radius times TeleportScale times the player's scale to the right, and
        // the indicator takes the same scale.
        Near(from + Vec2.right * radius * SelfStabTuning.TeleportScale * p.Player.Scale, to);
        Near(SelfStabTuning.TeleportScale * p.Player.Scale, indicator.scale);
        Assert.Equal(radius, teleport.radius);
        // At least two rings mark the destination. The second cast moves the body there and leaves
        // at least two rings at the origin.
        Assert.True(BloodRingsAt(to) >= 2);

        from = p.Body.position;
        Cast(p, 1);
        Near(to, p.Body.position);
        Assert.True(BloodRingsAt(from) >= 2);
    }

    [Fact]
    public void AnOwnerNotBerserkGetsTheGamesPlainProjectilesWhileAnotherIsBerserk()
    {
        // Player 2, who is not berserk, holds the shot, bow and beam while player 1 turns berserk.
        Level(new[] { SelfStabAbility.AbilityName }, new[] { GameHost.SparkShotName, GameHost.BowName, GameHost.BeamName });
        var p = GameHost.Players[1];
        GameHost.GoBerserk(GameHost.Players[0]);
        var shot = (SparkShot)p.Slime.abilities[0];
        var bow = (BowTransform)p.Slime.abilities[1];
        var beam = (Beam)p.Slime.abilities[2];
        Cast(p, 0);
        Cast(p, 1);
        Cast(p, 2);
        Near(Vec2.right * shot.speed, shot.sparkBody.StartVelocity);
        Assert.Null(shot.sparkBody.GetComponent<BloodMissile>());
        Assert.Equal(1, bow.Arrows.Length);
        Assert.Null(bow.Arrows[0].GetComponent<PoisonArrow>());
        var body = DetPhysics.Get().beamBodies[beam.beamIndex];
        Assert.Equal(beam.Ft.Scale, body.scale);
        Assert.Same(Beam.DefaultColors, body.colors);
        GameHost.Step(GameHost.Frames(beam.castOnGround ? beam.maxTime : beam.maxTimeAir));
        Assert.False(beam.active);

        // A fresh level for the black hole and teleport, with the same layout.
        Level(new[] { SelfStabAbility.AbilityName }, new[] { GameHost.BlackHoleName, GameHost.TeleportName });
        p = GameHost.Players[1];
        GameHost.GoBerserk(GameHost.Players[0]);
        var clap = (BlackHoleClap)p.Slime.abilities[0];
        var teleport = p.Slime.abilities[1].GetComponent<Teleport>();
        Vec2 from = p.Body.position;
        Cast(p, 0);
        Cast(p, 1);
        Assert.Null(clap.lastBlackHole.GetComponent<BloodBlackHole>());
        Assert.Equal(clap.lastBlackHole.baseSize, clap.lastBlackHole.targetSize);
        Near(from + clap.blackholeOffset, clap.lastBlackHole.GetComponent<FixTransform>().position);
        Near(from + Vec2.right * teleport.radius, teleport.teleportIndicator.GetComponent<FixTransform>().position);
        Assert.Equal(Fix.One, teleport.teleportIndicator.scale);
    }

    [Fact]
    public void ValuesChangedForABerserkCallAreRestoredEvenWhenTheCallThrows()
    {
        Level(new[] { SelfStabAbility.AbilityName, GameHost.SparkShotName, GameHost.BeamName },
            new[] { SelfStabAbility.AbilityName, GameHost.BlackHoleName, GameHost.TeleportName });
        HostPlayer p1 = GameHost.Players[0], p2 = GameHost.Players[1];
        GameHost.GoBerserk(p1);
        GameHost.GoBerserk(p2);

        Cast(p1, 1);
        var missile = ((SparkShot)p1.Slime.abilities[1]).sparkBody.GetComponent<Missile>();
        Fix accel = missile.accel, min = missile.minimumForwardsSpeed, wobble = missile.instabilityAccel;
        // ThrowsInside makes the named game method throw during the call; the missile's three
        // values must be the same afterwards.
        GameMethod.ThrowsInside(typeof(Missile), "UpdateSim", () => GameHost.Step());
        Assert.Equal((accel, min, wobble), (missile.accel, missile.minimumForwardsSpeed, missile.instabilityAccel));

        var beam = (Beam)p1.Slime.abilities[2];
        Cast(p1, 2);
        Fix maxTime = beam.maxTime, maxTimeAir = beam.maxTimeAir;
        GameMethod.ThrowsInside(typeof(Beam), "UpdateSim", () => GameHost.Step());
        Assert.Equal((maxTime, maxTimeAir), (beam.maxTime, beam.maxTimeAir));

        var clap = (BlackHoleClap)p2.Slime.abilities[1];
        Vec2 offset = clap.blackholeOffset;
        // The throw happens during the cast, and the offset must still read its original value.
        GameMethod.ThrowsInside(typeof(BlackHoleClap), "FireCommon", () => Cast(p2, 1));
        Assert.Equal(offset, clap.blackholeOffset);

        var teleport = p2.Slime.abilities[2].GetComponent<Teleport>();
        Fix radius = teleport.radius;
        GameMethod.ThrowsInside(typeof(Teleport), "CastAbility", () => Cast(p2, 2));
        Assert.Equal(radius, teleport.radius);
    }
}

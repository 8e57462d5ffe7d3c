/*
 * Drives the plug-in through GameHost to check how berserk changes thrown items. Each test builds
 * a fresh three-player level, may put the owner into berserk, casts abilities by slot, steps the
 * game and then inspects the live objects found through FindObjectsOfType. The helpers pick the
 * object with the highest instance ID, read a collider's scale and tell red explosions by their
 * effect component. The tests cover blast growth and colour, blood pools and the slow field they
 * leave, mini clusters that don't cluster again, the unchanged game without berserk, and restoring
 * state when a call throws.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.SelfStab;
using Xunit;
using Object = UnityEngine.Object;

public class ClustersTests
{
    /// <summary>
    /// Player id of ps[0]: items it casts carry this OwnerId, and ps[1]'s items carry 2.
    /// </summary>
    private const int Owner = 1;

    // Owner (team 1): self-stab, grenade, mine; enemy (team 2): mine; a third player (team 3, or the owner's).
    private static HostPlayer[] Level(bool berserk = true)
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        GameHost.AddThrowers();
        // Slot order matters here: Cast(ps[0], 1) throws the grenade, Cast(ps[0], 2) lays a mine
        // and Cast(ps[1], 0) lays the enemy's mine.
        GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName, GameHost.GrenadeName, GameHost.MineName },
            new[] { GameHost.MineName }, new[] { "Dash" });
        if (berserk) GameHost.GoBerserk(GameHost.Players[0]);
        return GameHost.Players.ToArray();
    }

    private static T[] All<T>() where T : UnityEngine.Object => Object.FindObjectsOfType<T>();
    /// <summary>
    /// Orders by GetInstanceID and takes the last one; Last throws when no object of the type
    /// exists.
    /// </summary>
    private static T Newest<T>() where T : UnityEngine.Object => All<T>().OrderBy(o => o.GetInstanceID()).Last();
    private static Fix ScaleOf(UnityEngine.Component c) => c.GetComponent<IPhysicsCollider>().Scale;
    private static bool Red(Explosion e) => e.GetComponent<RedExplosionFx>() != null;

    // The enemy's run speed for one step at a spot (its accelerations raised so one step reaches it).
    private static Fix RunSpeedAt(HostPlayer p, Vec2 spot)
    {
        p.Physics.accel = p.Physics.airAccel = (Fix)100000;
        p.Body.position = spot;
        // Clearing the velocity first keeps an earlier run from carrying over, so the returned x
        // is only what this one step allowed at the spot.
        p.Body.selfImposedVelocity = Vec2.zero;
        p.Player.Inputs.joystick = Vec2.right;
        GameHost.Step(1);
        return p.Body.selfImposedVelocity.x;
    }

    [Fact]
    public void BerserkBlastsAreBigAndRedAndTheirPoolsSlowOnlyOtherTeamsWithoutStackingWhileTheyLast()
    {
        var ps = Level();
        // With ps[2] on the owner's team, the pool must spare teammates and not only the owner.
        ps[2].Player.Team = ps[0].Player.Team;
        GameHost.Cast(ps[0], 1);
        Fix before = Fix.Zero;
        // Records the factor before each step, so the blast's scale must lie between the factor
        // after the last step and the one from just before it.
        for (int i = 0; i < 300 && All<GrenadeExplode>().Length > 0; i++)
        {
            before = SelfStabManager.ExplosionFactor(Owner);
            GameHost.Step(1);
        }
        Explosion blast = Newest<Explosion>();
        Assert.True(ScaleOf(blast) >= SelfStabManager.ExplosionFactor(Owner) && ScaleOf(blast) <= before);
        Assert.True(Red(blast));
        Vec2 spot = blast.GetComponent<FixTransform>().position;
        Assert.Single(All<BloodPoolVisual>());
        // The owner's mine goes off beside it: a second pool over the first.
        GameHost.Cast(ps[0], 2);
        Mine mine = All<Mine>().Single();
        mine.GetComponent<FixTransform>().position = spot + Vec2.right * Fix.Half;
        mine.Detonate();
        Assert.Equal(2, All<BloodPoolVisual>().Length);

        // Waits 0.3 s of frames before measuring speeds.
        GameHost.Step(GameHost.Frames((Fix)0.3));
        Fix full = ps[1].Physics.Speed;
        // Two pools overlap at this spot, yet the enemy's speed is scaled by SlowFieldSpeed only
        // once; with a full speed of 10 and a SlowFieldSpeed of 0.5 it runs at 5, not 2.5.
        Assert.Equal(full * SelfStabTuning.SlowFieldSpeed, RunSpeedAt(ps[1], spot));
        Assert.Equal(ps[2].Physics.Speed, RunSpeedAt(ps[2], spot));
        Assert.Equal(Fix.One, SelfStabManager.SlowFactorAt(Owner, spot));
        PlayerHandler.Get().players.Remove(ps[0].Player);                // an owner the level no longer knows is still spared
        Assert.Equal(Fix.One, SelfStabManager.SlowFactorAt(Owner, spot));
        // Once SlowFieldTime has passed, the enemy runs at full speed again.
        GameHost.Step(GameHost.Frames(SelfStabTuning.SlowFieldTime));
        Assert.Equal(full, RunSpeedAt(ps[1], spot));
    }

    [Fact]
    public void BerserkGrenadeIsABloodItemWhoseBlastBringsAMiniClusterThatDoesNotClusterAgain()
    {
        var ps = Level();
        GameHost.Cast(ps[0], 1);
        GrenadeExplode grenade = All<GrenadeExplode>().Single();
        Assert.False(grenade.GetComponent<BloodItemMark>().Mini);
        Assert.NotNull(grenade.GetComponent<BloodMineLook>());

        // Steps for up to 300 frames, until the grenade reference compares equal to null.
        for (int i = 0; i < 300 && grenade != null; i++) GameHost.Step(1);
        Fix grown = ScaleOf(Newest<Explosion>());
        Assert.Empty(All<GrenadeExplode>());
        GameHost.Step(GameHost.Frames((Fix)0.3));
        GrenadeExplode[] minis = All<GrenadeExplode>();
        Assert.Equal(3, minis.Length);
        foreach (GrenadeExplode m in minis)
        {
            Assert.True(m.GetComponent<BloodItemMark>().Mini);
            Assert.NotNull(m.GetComponent<BloodMineLook>());
            Assert.Equal(Owner, m.GetComponent<Item>().OwnerId);
            // Each mini is 0.6 times the grown blast's scale: a blast of scale 2 gives minis of
            // scale 1.2.
            Assert.Equal(grown * (Fix)0.6, ScaleOf(m));
        }

        for (int i = 0; i < 300 && All<GrenadeExplode>().Length > 0; i++) GameHost.Step(1);
        GameHost.Step(GameHost.Frames((Fix)0.5));
        // Once every mini has gone off and another 0.5 s has passed, none are left, so minis never
        // spawn minis.
        Assert.Empty(All<GrenadeExplode>());
        Assert.Equal(1, SelfStabManager.FieldCount); // the minis' blasts leave no pool
    }

    [Fact]
    public void AThrowerNotBerserkGetsThePlainGame()
    {
        var ps = Level(berserk: false);
        GameHost.Cast(ps[0], 1);
        GameHost.Cast(ps[0], 2);
        // Without berserk nothing carries a BloodItemMark, and the mine's blast keeps scale one,
        // is not red and leaves no pool.
        Assert.Empty(All<BloodItemMark>());
        All<Mine>().Single().Detonate();
        Explosion blast = Newest<Explosion>();
        Assert.Equal(Fix.One, ScaleOf(blast));
        Assert.False(Red(blast));
        Assert.Empty(All<BloodPoolVisual>());
        GameHost.Step(GameHost.Frames((Fix)0.5));
        // Half a second later the mine is gone and no minis have taken its place.
        Assert.Empty(All<Mine>());
    }

    [Fact]
    public void OnlyTheBerserkOwnersNewMinesAreBloodMinesAndOnlyTheirBlastClusters()
    {
        var ps = Level(berserk: false);
        GameHost.Cast(ps[0], 2);
        // This mine is laid before berserk and must stay plain; only the mine cast after GoBerserk
        // gets the mark.
        Mine before = All<Mine>().Single();
        GameHost.GoBerserk(ps[0]);
        GameHost.Cast(ps[1], 0);
        Mine enemys = All<Mine>().Single(m => m.GetComponent<Item>().OwnerId == 2);
        GameHost.Cast(ps[0], 2);
        Mine blood = All<Mine>().Single(m => m.GetComponent<BloodItemMark>() != null);
        Assert.NotSame(before, blood);
        Assert.Equal(Owner, blood.GetComponent<Item>().OwnerId);
        Assert.NotNull(blood.GetComponent<BloodMineLook>());
        // The blood mine's light is tinted: its red channel is full and its green channel is below
        // half.
        Assert.Equal(1f, blood.Light.color.r);
        Assert.True(blood.Light.color.g < 0.5f);

        GameHost.Step(30);
        enemys.Detonate();
        Assert.Equal(Fix.One, ScaleOf(Newest<Explosion>()));
        Assert.False(Red(Newest<Explosion>()));
        blood.Detonate();
        GameHost.Step(GameHost.Frames((Fix)0.3));
        Mine[] minis = All<Mine>().Where(m => m.GetComponent<BloodItemMark>() != null).ToArray();
        Assert.Equal(3, minis.Length);
        Assert.All(minis, m => Assert.True(m.GetComponent<BloodItemMark>().Mini));
        minis[0].Detonate();
        GameHost.Step(GameHost.Frames((Fix)0.5));
        // Three mines must remain; any minis spawned by this mini's blast would raise the count.
        Assert.Equal(3, All<Mine>().Length);
    }

    [Fact]
    public void BlastSizeIsRestoredAfterTheCallEvenWhenItThrows()
    {
        var ps = Level();
        GameHost.Cast(ps[0], 1);
        GrenadeExplode grenade = All<GrenadeExplode>().Single();
        // A direct detonation grows the blast to the owner's factor, but the grenade's own scale
        // goes back to one and no owner is left pending (-1).
        grenade.Detonate();
        Assert.Equal(SelfStabManager.ExplosionFactor(Owner), ScaleOf(Newest<Explosion>()));
        Assert.Equal(Fix.One, ScaleOf(grenade));
        Assert.Equal(-1, BerserkExplosions.PendingOwner);

        GameHost.Cast(ps[0], 2);
        Mine mine = All<Mine>().Single();
        // ThrowsInside makes Explosion.Spawn throw during the detonation; even so, the mine's
        // scale and PendingOwner must come back to their defaults.
        GameMethod.ThrowsInside(typeof(Explosion), "Spawn", () => mine.Detonate());
        Assert.Equal(Fix.One, ScaleOf(mine));
        Assert.Equal(-1, BerserkExplosions.PendingOwner);
    }

    [Fact]
    public void BerserkMissileBlastGrowsUnlessItIsHeldOrHitsARope()
    {
        Level();
        Fix factor = SelfStabManager.ExplosionFactor(Owner);
        // Fires a missile from (8, 5) heading right, holds it if asked, then collides it with the
        // given layer; the missile's own scale must stay one, and the newest explosion's scale is
        // returned.
        Fix Blast(int layer, bool held)
        {
            Missile m = GameHost.FireMissile(Owner, new Vec2((Fix)8, (Fix)5), Vec2.right);
            if (held) m.GetComponent<BoplBody>().Hold(3L, null, false);
            m.OnCollide(new CollisionInformation { layer = layer });
            Assert.Equal(Fix.One, ScaleOf(m));
            return ScaleOf(Newest<Explosion>());
        }
        int wall = UnityEngine.LayerMask.NameToLayer("wall");
        Assert.Equal(factor, Blast(wall, false));
        Assert.True(Red(Newest<Explosion>()));
        // A held missile and a missile that hits a rope both give a blast of scale one.
        Assert.Equal(Fix.One, Blast(wall, true));
        Assert.Equal(Fix.One, Blast(UnityEngine.LayerMask.NameToLayer("Rope"), false));
    }
}

/*
 * Checks that abilities joined to berserk change only for the berserk player. Start loads, boots
 * and registers the host-side ability before the level is built. Level gives player 1 the
 * self-stab plus that ability, and player 2 the ability alone. Each test turns player 1 berserk,
 * casts for both players, and asserts that the added blood components are on one and absent from
 * the other. Rings collects the Debris whose sprite is BloodArt.Ring, the mark a blood burst
 * leaves.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.SelfStab;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The pieces that are started by a join: each one through a berserk player's real cast, and left alone for
/// a player who is not berserk.</summary>
public class JoinsTests
{
    /// <summary>
    /// The joined ability is in slot 1 for the berserk player and in slot 0 for the calm one.
    /// </summary>
    private static (HostPlayer berserk, HostPlayer calm) Level(string ability)
    {
        GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName, ability }, new[] { ability });
        return (GameHost.Players[0], GameHost.Players[1]);
    }

    private static void Start(System.Action addAbility)
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        addAbility();
    }

    /// <summary>
    /// Filters all Debris in the scene by the ring sprite, so counts before and after a step show
    /// new bursts.
    /// </summary>
    private static Debris[] Rings() => Object.FindObjectsOfType<Debris>().Where(d => d.GetComponent<SpriteRenderer>().sprite == BloodArt.Ring).ToArray();

    [Fact]
    public void BerserkRockTakesTheBloodLookAndHopsWhenItBounces()
    {
        Start(() => GameHost.AddAbility<BounceBall>("Rock"));
        var (p, other) = Level("Rock");
        var rock = GameHost.OwnAbility<BounceBall>(p, 1);
        var calm = GameHost.OwnAbility<BounceBall>(other, 0);
        GameHost.GoBerserk(p);
        GameHost.Cast(p, 1);
        GameHost.Cast(other, 0);
        Assert.NotNull(rock.GetComponent<BloodRock>());
        Assert.Null(calm.GetComponent<BloodRock>());

        // Each hop (a bounce off the ground) leaves its ring at the berserk rock, and nothing else does.
        int hops = 0;
        // Over 60 ticks, the rings are compared before and after the simulation tick alone, so
        // every new ring comes from that tick and must lie within 0.1 of the rock.
        for (int i = 0; i < 60; i++)
        {
            var before = Rings();
            Updater.TickSimulation(GameTime.FixedTimeStep);
            foreach (var ring in Rings().Except(before))
            {
                Assert.True((ring.transform.position - rock.transform.position).magnitude < 0.1f);
                hops++;
            }
            EngineLoop.Frame((float)GameTime.FixedTimeStep);
        }
        Assert.True(hops > 0);
    }

    [Fact]
    public void BerserkDrillGetsTheBloodClaw()
    {
        Start(() => GameHost.AddAbility<Drill>("Drill"));
        var (p, other) = Level("Drill");
        var drill = GameHost.OwnAbility<Drill>(p, 1);
        var calm = GameHost.OwnAbility<Drill>(other, 0);
        GameHost.GoBerserk(p);
        GameHost.Cast(p, 1);
        GameHost.Cast(other, 0);
        GameHost.Step(1);
        // Exactly one look component is added, and a child named BloodDrillBit is drawn.
        Assert.Single(drill.GetComponents<BloodDrillLook>());
        Assert.Contains(drill.GetComponentsInChildren<SpriteRenderer>(), r => r.gameObject.name == "BloodDrillBit");
        Assert.Null(calm.GetComponent<BloodDrillLook>());
    }

    [Fact]
    public void BerserkRollIsInvulnerableWithATrailAndASafetyValidOnlyWhileItRolls()
    {
        // The Roll object gets a PlayerCollision when it is built, so the test can try to kill it.
        Start(() => GameHost.AddAbility<Roll>("Roll", (go, roll) => go.AddComponent<PlayerCollision>()));
        var (p, other) = Level("Roll");
        var roll = GameHost.OwnAbility<Roll>(p, 1);
        var calm = GameHost.OwnAbility<Roll>(other, 0);
        GameHost.GoBerserk(p);
        GameHost.Cast(p, 1);
        GameHost.Cast(other, 0);

        Assert.True(roll.GetComponent<RollSafety>().Valid);
        Assert.NotNull(roll.GetComponent<BloodRollTrail>());
        // While the berserk roll is rolling, killPlayer returns false and the owner stays alive.
        Assert.False(roll.playerCollision.killPlayer(other.Player.Id, false, true, CauseOfDeath.Other));
        Assert.True(p.Player.IsAlive);
        Assert.Null(calm.GetComponent<RollSafety>());
        Assert.False(calm.playerCollision.IsInvulnerable);

        // Once the roll is over its safety is no longer valid and its collision can be hurt again.
        GameHost.Step(GameHost.Frames(roll.duration));
        Assert.False(roll.gameObject.activeSelf);
        Assert.False(roll.GetComponent<RollSafety>().Valid);
        Assert.False(roll.playerCollision.IsInvulnerable);
    }

    [Fact]
    public void BerserkPoisonedArrowLeavesAPoisonCloudWhereItStrikes()
    {
        Start(GameHost.AddProjectileAbilities);
        var (p, other) = Level(GameHost.BowName);
        GameHost.GoBerserk(p);
        GameHost.Cast(p, 1);
        // Steps at most 30 frames, stopping once a poison field exists.
        for (int i = 0; i < 30 && SelfStabManager.PoisonCount == 0; i++) GameHost.Step(1);

        var cloud = SelfStabManager.NewestField;
        Assert.Equal(1, SelfStabManager.PoisonCount);
        Assert.Equal(p.Player.Id, cloud.OwnerId);
        // The cloud forms within one unit of the other player's x, where the arrow struck.
        Assert.True(Fix.Abs(cloud.Position.x - other.Body.position.x) < Fix.One);
        Assert.NotNull(cloud.PoisonVisual);
        // The arrow that struck is poisoned no more; the two that flew past still are.
        GameHost.Step(1);
        Assert.Equal(2, Object.FindObjectsOfType<PoisonArrow>().Length);
    }

    [Fact]
    public void BerserkTeleportStartsTheDashBoostThatRunsOut()
    {
        Start(GameHost.AddProjectileAbilities);
        var (p, _) = Level(GameHost.TeleportName);
        GameHost.GoBerserk(p);
        // The speed factor before any boost, for comparison.
        Fix speed = SelfStabManager.SpeedFactor(p.Player.Id);
        GameHost.Cast(p, 1);
        // The first cast starts no boost. The second cast, with the cooldown refilled, does, and
        // it raises the speed factor until DashBoostTime passes.
        Assert.False(SelfStabManager.HasDashBoost(p.Player.Id));

        p.Slime.abilityCooldownTimers[1] = (Fix)100000;
        GameHost.Cast(p, 1);
        Assert.True(SelfStabManager.HasDashBoost(p.Player.Id));
        Assert.True(SelfStabManager.SpeedFactor(p.Player.Id) > speed);
        GameHost.Step(GameHost.Frames(SelfStabTuning.DashBoostTime));
        Assert.False(SelfStabManager.HasDashBoost(p.Player.Id));
    }

    [Fact]
    public void BerserkSmokeGrenadeIsABloodSmokeBombThatBurstsOnceWhenItGoesOff()
    {
        Start(GameHost.AddThrowers);
        var (p, other) = Level(GameHost.SmokeName);
        GameHost.GoBerserk(p);
        GameHost.Cast(p, 1);
        GameHost.Cast(other, 0);
        var smoke = Object.FindObjectsOfType<SmokeGrenadeExplode2>();
        var bombs = Object.FindObjectsOfType<BloodSmokeBomb>();
        // Both players' grenades are smoke grenades, but only the berserk one is a blood bomb, and
        // it carries no BloodItemMark.
        Assert.Equal(2, smoke.Length);
        Assert.Single(bombs);
        Assert.Null(bombs[0].GetComponent<BloodItemMark>());

        // Its fuse sets it off: one blood burst (its ring), and none when it is set off again.
        var grenade = bombs[0].GetComponent<GrenadeExplode>();
        // Steps to three frames before the fuse delay. Four more frames must detonate it and add
        // one ring; a manual Detonate afterwards adds none.
        GameHost.Step(GameHost.Frames(bombs[0].GetComponent<Grenade>().selfDestructDelay) - 3);
        int rings = Rings().Length;
        Assert.False(grenade.detonated);
        GameHost.Step(4);
        Assert.True(grenade.detonated);
        Assert.Equal(rings + 1, Rings().Length);
        grenade.Detonate();
        Assert.Equal(rings + 1, Rings().Length);
    }
}

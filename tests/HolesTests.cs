using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.SelfStab;
using MiraVia.Shared;
using UnityEngine;
using Xunit;

public class HolesTests
{
    private static readonly Vec2 Down = new Vec2(Fix.Zero, -Fix.One), Up = new Vec2(Fix.Zero, Fix.One);

    // Player 1 (a beam in slot 1) at (-2, 0) over the ground (top at -0.5, bottom at -3.5); player 2 at (2, 0). Both
    // have the self-stab; player 1 (or else player 2) goes berserk.
    private static HostPlayer Level(bool berserk = true)
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName }, new[] { SelfStabAbility.AbilityName });
        var p = GameHost.Players[0];
        GameHost.Equip<Beam>(p, 1);
        GameHost.GoBerserk(berserk ? p : GameHost.Players[1]);
        return p;
    }

    // Frames a berserk player's beam fires: the beam's 1.5 s on the ground, stretched.
    private static int BeamFrames => GameHost.Frames(SelfStabTuning.BeamTime * (Fix)1.5);
    private static Fix BeamDistance() => DetPhysics.Get().beamBodies[0].distance;
    private static FixTransform BeamHit() => DetPhysics.Get().beamRaycastHitRRs[0];
    // Alpha of the ground's picture at a world point.
    private static float GroundAlpha(float x, float y)
    {
        var ren = GameHost.Ground.GetComponent<SpriteRenderer>();
        return ren.sprite.texture.GetPixel((int)((x + 20.5f) * 16f), (int)((y + 3.5f) * 16f)).a;
    }

    [Fact]
    public void BerserkBeamDrillsThroughThePlatformShowsTheHoleAndTheHoleHealsAfterItsTime()
    {
        var p = Level();
        GameHost.Fire(p, 1, Down, 1);
        GameHost.Step(10);
        Fix first = BeamDistance();
        Assert.Equal(1, BeamPierce.Count);
        Assert.Same(GameHost.Ground.GetComponent<FixTransform>(), BeamHit());
        Assert.InRange((float)first, 0.6f, 1f);        // stops in the tunnel, below the surface at 0.5
        GameHost.Step(30);
        Assert.True(BeamDistance() > first + (Fix)0.5);  // deeper each tick
        Assert.False(BeamPierce.AnyThrough);
        GameHost.Step(60);
        Assert.True(BeamPierce.AnyThrough);
        Assert.Equal(10f, (float)BeamDistance(), 1);     // past the platform, down to the water line at -10
        Assert.Null(BeamHit());
        Assert.Equal(0f, GroundAlpha(-2f, -2f));          // the platform shows the hole
        Assert.Equal(1f, GroundAlpha(-4f, -2f));
        GameHost.Step(GameHost.Frames(SelfStabTuning.HoleHealTime));
        Assert.Equal(0, BeamPierce.Count);
        Assert.False(BeamPierce.AnyThrough);
        Assert.Equal(1f, GroundAlpha(-2f, -2f));
    }

    [Fact]
    public void ThroughATunnelMissilesFlyRayGunShotsPassAndMissileSpritesShowAboveTheHole()
    {
        var p = Level();
        GameHost.AddThrowers();
        GameHost.RayGunAbility(p, 2, (Fix)1.5);
        GameHost.Fire(p, 1, Down, 1);
        GameHost.Step(BeamFrames);   // drilled through, the beam is over
        Assert.True(BeamPierce.AnyThrough);
        // The grow ray's muzzle (-2, -1) is inside the tunnel: its point check and its ray find nothing to grow.
        GameHost.Fire(p, 2, Down, 1);
        Assert.Equal(Fix.Zero, p.Slime.abilityCooldownTimers[2]);    // the shot is out
        Assert.Equal(Fix.One, GameHost.Ground.rr.Scale);
        Assert.Equal(1, BeamPierce.Count);
        // A missile inside the tunnel flies out below instead of bursting on the platform, drawn above the hole.
        var missile = GameHost.FireMissile(2, new Vec2((Fix)(-2), (Fix)(-1.2)), Down);
        var ren = missile.GetComponent<SpriteRenderer>();
        var holes = PlatformHoles.Find(GameHost.Ground);
        GameHost.Step(5);
        Assert.Equal(holes.OverlayOrder + 2, ren.sortingOrder);
        GameHost.Step(25);
        Assert.False(missile.exploded);
        Assert.True(missile.GetComponent<BoplBody>().position.y < (Fix)(-4.5));
        Assert.Equal(0, ren.sortingOrder);
    }

    [Fact]
    public void BerserkBeamMeltsAnIcePlatformFasterWhileHittingItUntilItVanishes()
    {
        var p = Level();
        var ice = GameHost.Platform(new Vec2((Fix)(-2), (Fix)4), new Vec2((Fix)2, Fix.Half), PlatformType.Ice);
        GameHost.Fire(p, 1, Up, 61);
        Assert.InRange((float)ice.rr.Scale, 0.74f, 0.76f);         // a quarter a second under the beam
        Assert.Equal(0, BeamPierce.Count);                       // no tunnel: it melts instead
        GameHost.Step(BeamFrames - 55);
        Fix after = ice.rr.Scale;
        GameHost.Step(60);                                       // the beam is over: it melts slowly
        Assert.Equal(0.02f, (float)(after - ice.rr.Scale), 2);
        GameHost.Fire(p, 1, Up, 120);
        Assert.False(ice.gameObject.activeSelf);                 // gone below a fifth of its size
        Assert.True(ice.rr.Scale > (Fix)0.2);
    }

    [Fact]
    public void BerserkBeamHeatsASpacePlatformUntilItExplodesForTheOwnerAndComesBackWhenNoPlayerIsInTheWay()
    {
        var p = Level();
        GameHost.AddThrowers();
        // Above player 2, who stands within reach of its edge.
        var rock = GameHost.Platform(new Vec2((Fix)2, (Fix)1.8), new Vec2((Fix)2, Fix.Half), PlatformType.space);
        GameHost.Fire(p, 1, new Vec2(Fix.One, Fix.Half), 1);
        GameHost.Step(80);
        Assert.True(rock.GetComponent<ShakablePlatform>().shakeStrength > Fix.Zero);
        Assert.True(rock.gameObject.activeSelf);
        GameHost.Step(GameHost.Frames(SpaceTrash.HeatToExplode) - 80);
        Assert.False(rock.gameObject.activeSelf);
        var blasts = Object.FindObjectsOfType<Explosion>();
        Assert.Equal(3, blasts.Length);
        Assert.All(blasts, e => Assert.Equal(1, e.PlayerOwnerId));
        p.Player.Inputs.joystick = Vec2.zero;
        GameHost.Step(GameHost.Frames(SpaceTrash.RespawnTime) + 30);
        Assert.False(rock.gameObject.activeSelf);                // player 2 is in the way
        GameHost.Players[1].Player.Inputs.joystick = new Vec2(Fix.One, Fix.Zero);
        GameHost.Step(60);
        Assert.True(rock.gameObject.activeSelf);
    }

    [Fact]
    public void ABeamOfAPlayerNotBerserkLeavesPlatformsAndTheGameHitAlone()
    {
        var p = Level(berserk: false);
        GameHost.AddThrowers();
        var ice = GameHost.Platform(new Vec2((Fix)(-2), (Fix)4), new Vec2((Fix)2, Fix.Half), PlatformType.Ice);
        var rock = GameHost.Platform(new Vec2((Fix)(-6), Fix.Zero), new Vec2(Fix.Half, Fix.Half), PlatformType.space);
        GameHost.Fire(p, 1, Down, 30);
        Assert.Equal(0.5f, (float)BeamDistance(), 2);
        Assert.Same(GameHost.Ground.GetComponent<FixTransform>(), BeamHit());
        p.Player.Inputs.joystick = Up;
        GameHost.Step(30);
        p.Player.Inputs.joystick = -Vec2.right;
        GameHost.Step(30);
        Assert.Same(rock.GetComponent<FixTransform>(), BeamHit());
        Assert.Equal(0, BeamPierce.Count);
        Assert.Equal(Fix.One, ice.rr.Scale);
        Assert.Equal(0f, SpaceTrash.HeatOf(rock));
    }

    [Fact]
    public void WhileTimeIsStoppedForTheOwnerTheTunnelHoldsItsDepthAndHealsNot()
    {
        var p = Level();
        GameHost.Fire(p, 1, Down, 30);
        GameTime.timeStopped = true;
        GameTime.timeStopOwner = 2;
        Fix depth = BeamDistance();
        GameHost.Step(60);
        Assert.Equal(depth, BeamDistance());                     // the beam still ends in the tunnel
        Assert.Equal(1, BeamPierce.Count);
        GameTime.timeStopped = false;
        GameHost.Step(10);
        Assert.True(BeamDistance() > depth);
    }

    [Fact]
    public void AGrowRayHitOnAHoledPlatformHealsItsTunnelsAShrinkRayDoesNot()
    {
        var p = Level();
        var p2 = GameHost.Players[1];
        GameHost.RayGunAbility(p2, 1, Fix.Half);
        GameHost.RayGunAbility(p2, 2, (Fix)1.5);
        GameHost.Fire(p, 1, Down, BeamFrames);
        GameHost.Fire(p2, 1, Down, 1);                           // its muzzle is in the ground, away from the tunnel
        Assert.Equal(Fix.Half, GameHost.Ground.rr.Scale);
        Assert.Equal(1, BeamPierce.Count);
        GameHost.Fire(p2, 2, Down, 1);
        Assert.Equal(0, BeamPierce.Count);
    }

    [Fact]
    public void OutsideARayGunShotRaysAndPointChecksStillMeetThePlatformAtATunnel()
    {
        var p = Level();
        GameHost.AddThrowers();
        GameHost.RayGunAbility(p, 2, (Fix)1.5);
        GameHost.Fire(p, 1, Down, BeamFrames + 1);
        GameHost.Fire(p, 2, Down, 1);
        Assert.Equal(Fix.Zero, p.Slime.abilityCooldownTimers[2]);    // the shot is out
        Assert.True(BeamPierce.AnyThrough);
        var det = DetPhysics.Get();
        var inHole = new Vec2((Fix)(-2), (Fix)(-1));
        Assert.True(det.RaycastToClosest(inHole, Down, (Fix)50, -1));
        Assert.True(det.PointCheckAllRoundedRects(inHole));
    }

    [Fact]
    public void ASpacePlatformCoolsWhenTheBeamTurnsAwayAndOnASpaceLevelTheBeamGoesPastTheWaterLine()
    {
        var p = Level();
        var rock = GameHost.Platform(new Vec2((Fix)(-6), Fix.Zero), new Vec2(Fix.Half, Fix.Half), PlatformType.space);
        Constants.leveltype = LevelType.space;
        try
        {
            GameHost.Fire(p, 1, Down, 100);
            Assert.True(BeamPierce.AnyThrough);
            Assert.True(BeamDistance() > (Fix)50);               // far past the water line at -10
            p.Player.Inputs.joystick = -Vec2.right;
            GameHost.Step(30);
            Assert.True(SpaceTrash.HeatOf(rock) > 0.2f);
            GameHost.Step(80);                                   // the beam is over: it cools off
            Assert.Equal(0f, SpaceTrash.HeatOf(rock));
            Assert.True(rock.gameObject.activeSelf);
        }
        finally { Constants.leveltype = LevelType.grass; }
    }
}

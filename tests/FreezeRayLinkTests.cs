using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.SelfStab;
using Xunit;

/// <summary>
/// The link to the optional freeze-ray plug-in. The loader loads that plug-in before this one, and a loaded assembly
/// stays for the process, so the round with it present runs in a process of its own ("Example --freeze-ray"); this
/// test process never loads it.
/// </summary>
public class FreezeRayLinkTests
{
    [Fact]
    public void WithoutTheFreezeRayEveryPatchAppliesTheTimersRunAndAnIcePlatformIsAGlacier()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName });
        var p = GameHost.Players[0];
        var ice = GameHost.Platform(new Vec2((Fix)(-20), (Fix)10), new Vec2((Fix)2, Fix.Half), PlatformType.Ice);
        GameHost.GoBerserk(p);
        Fix remaining = SelfStabManager.Remaining(p.Player.Id);
        GameHost.Step(10);
        Assert.True(SelfStabManager.Remaining(p.Player.Id) < remaining);
        Assert.True(GlacierMelt.IsGlacier(ice));
        Assert.DoesNotContain("Patch uygulanamadi", GameHost.LoadLog);
    }

    [Fact]
    public void WithTheFreezeRayFrozenTimersPauseAFreezeRegrowsAGlacierAndAHitSpacePlatformGlitches()
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "exec", typeof(GameHost).Assembly.Location, "--freeze-ray" }) start.ArgumentList.Add(arg);
        using var run = Process.Start(start);
        var said = new Dictionary<string, string>();
        foreach (var line in run.StandardOutput.ReadToEnd().Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0 && !line.StartsWith("[")) said[line.Substring(0, eq)] = line.Substring(eq + 1).Trim();
        }
        run.WaitForExit();
        Assert.True(run.ExitCode == 0, run.StandardError.ReadToEnd());

        Assert.Equal("True", said["frozen"]);
        Assert.Equal("True", said["stabPausedWhileFrozen"]);
        Assert.Equal("True", said["berserkPausedWhileFrozen"]);
        Assert.Equal("True", said["berserkRunsWhenThawed"]);
        // The melting glacier regrows and the plug-in's own ice-over is skipped; a plain ice platform is iced over.
        Assert.Equal("True", said["glacierMelted"]);
        Assert.Equal("True", said["glacierRegrown"]);
        Assert.Equal("False", said["glacierIced"]);
        Assert.Equal("True", said["plainIceIced"]);
        // The space platform glitches, blows up small, then big.
        Assert.Equal("True", said["spaceGlitching"]);
        Assert.Equal("1", said["spaceSmallBoom"]);
        Assert.Equal("True", said["spaceBlownUp"]);
    }
}

using System;
using HarmonyLib;
using Xunit;

/// <summary>Makes a game method fail, as a failing game call would.</summary>
internal static class GameMethod
{
    /// <summary>Runs call with the game method made to throw inside, after the plug-in's prefixes have changed its values.</summary>
    public static void ThrowsInside(Type type, string method, Action call)
    {
        var harmony = new Harmony("tests.game-method.throw");
        var target = AccessTools.Method(type, method);
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(GameMethod), nameof(Throw)) { priority = Priority.Last });
        try { Assert.Throws<InvalidOperationException>(call); }
        finally { harmony.Unpatch(target, HarmonyPatchType.Prefix, harmony.Id); }
    }

    private static void Throw() => throw new InvalidOperationException("thrown inside the game method");
}

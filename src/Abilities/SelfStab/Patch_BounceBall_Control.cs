using BoplFixedMath;
using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// A berserk player's rock takes the blood look while it is steered, and each bounce off the ground (falling
    /// before the step, rising after it) is a hop.
    /// </summary>
    [HarmonyPatch(typeof(BounceBall), "UpdateSim")]
    internal static class Patch_BounceBall_Control
    {
        internal static readonly AccessTools.FieldRef<BounceBall, PlayerInfo> InfoRef =
            AccessTools.FieldRefAccess<BounceBall, PlayerInfo>("playerInfo");

        private static void Prefix(BounceBall __instance, out bool __state)
        {
            BoplBody body = __instance.GetComponent<BoplBody>();
            __state = body != null && body.velocity.y < Fix.Zero;
        }

        private static void Postfix(BounceBall __instance, bool __state)
        {
            if (!SelfStabManager.Any || !SelfStabManager.IsBerserk(InfoRef.Invoke(__instance).playerId)) return;
            BloodRock.Attach(__instance);
            BoplBody body = __instance.GetComponent<BoplBody>();
            if (__state && body != null && body.velocity.y > Fix.Zero) BloodRock.Hop(__instance);
        }
    }
}

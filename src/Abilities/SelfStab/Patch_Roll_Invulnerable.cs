using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    internal static class Patch_Roll_Invulnerable
    {
        internal static readonly AccessTools.FieldRef<Roll, PlayerCollision> colRef =
            AccessTools.FieldRefAccess<Roll, PlayerCollision>("playerCollision");
    }
}

using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    internal static class Patch_BounceBall_Control
    {
        internal static readonly AccessTools.FieldRef<BounceBall, PlayerInfo> InfoRef =
            AccessTools.FieldRefAccess<BounceBall, PlayerInfo>("playerInfo");
    }
}

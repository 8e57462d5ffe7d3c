using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    internal static class Patch_HitboxCombo_BigDrill
    {
        internal static readonly AccessTools.FieldRef<Drill, PlayerInfo> DrillInfo =
            AccessTools.FieldRefAccess<Drill, PlayerInfo>("playerInfo");
    }
}

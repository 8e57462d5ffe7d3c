using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// A berserk player's drill gets the blood claw on its tip (the tip hitbox itself is widened by
    /// Patch_Drill_DigTip).
    /// </summary>
    [HarmonyPatch(typeof(Drill), "UpdateSim")]
    internal static class Patch_HitboxCombo_BigDrill
    {
        internal static readonly AccessTools.FieldRef<Drill, PlayerInfo> DrillInfo =
            AccessTools.FieldRefAccess<Drill, PlayerInfo>("playerInfo");

        private static void Postfix(Drill __instance)
        {
            if (SelfStabManager.Any && SelfStabManager.IsBerserk(DrillInfo(__instance).playerId)) BloodDrillLook.Attach(__instance);
        }
    }
}

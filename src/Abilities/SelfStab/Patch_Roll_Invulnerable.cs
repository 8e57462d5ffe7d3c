using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// A berserk player's roll is invulnerable and carries a valid RollSafety for as long as its owner stays berserk;
    /// the step it becomes so, the blood trail is released.
    /// </summary>
    [HarmonyPatch(typeof(Roll), "UpdateSim")]
    internal static class Patch_Roll_Invulnerable
    {
        internal static readonly AccessTools.FieldRef<Roll, PlayerCollision> colRef =
            AccessTools.FieldRefAccess<Roll, PlayerCollision>("playerCollision");
        private static readonly AccessTools.FieldRef<Roll, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<Roll, PlayerInfo>("playerInfo");

        private static void Postfix(Roll __instance)
        {
            RollSafety safety = __instance.GetComponent<RollSafety>();
            bool on = SelfStabManager.Any && SelfStabManager.IsBerserk(infoRef(__instance).playerId) && __instance.gameObject.activeInHierarchy;
            if (safety == null && !on) return;
            if (safety == null) safety = __instance.gameObject.AddComponent<RollSafety>();
            if (safety.Valid == on) return;
            safety.Valid = on;
            PlayerCollision col = colRef(__instance);
            if (col != null) col.isInvulnerable = on;
            if (on) BloodRoll.Released(__instance);
        }
    }
}

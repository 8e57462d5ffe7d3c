using HarmonyLib;

namespace MiraVia.Abilities.SelfStab
{
    internal static class BerserkRefs
    {
        private static readonly AccessTools.FieldRef<Roll, PlayerInfo> rollInfo =
            AccessTools.FieldRefAccess<Roll, PlayerInfo>("playerInfo");

        /// <summary>
        /// The rolling player's movement physics, or null when the roll has no player yet.
        /// </summary>
        public static PlayerPhysics RollPhysics(Roll roll)
        {
            PlayerInfo info = rollInfo(roll);
            return info != null && info.slimeController != null ? info.slimeController.playerPhysics : null;
        }
    }
}

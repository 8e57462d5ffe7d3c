using HarmonyLib;

namespace MiraVia.Core
{
    [HarmonyPatch(typeof(LocalizationTable), nameof(LocalizationTable.GetText))]
    internal static class Patch_LocalizationTable_GetText
    {
        // Makes a custom ability show up in the chosen language instead of only English.
        private static bool Prefix(string enText, Language lang, ref string __result)
        {
            if (!AbilityRegistry.TryTranslate(enText, lang, out string translated))
            {
                return true;
            }
            // Returning false skips the game's GetText, so our result is the one used.
            __result = translated; // handled by our own method
            return false;
        }
    }
}

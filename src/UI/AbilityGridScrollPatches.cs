/*
 * Harmony postfixes that install the scroll component after AbilityGrid.Awake and make an
 * installed one snap to the selection after each Init.
 */
using HarmonyLib;
using MiraVia.Core;

namespace MiraVia.UI
{
    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        private static void Postfix(AbilityGrid __instance)
        {
            AbilityGridScroll.Install(__instance);
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Init")]
    internal static class Patch_AbilityGrid_Init
    {
        private static void Postfix(AbilityGrid __instance)
        {
            var scroll = __instance.GetComponent<AbilityGridScroll>();
            if (scroll != null) scroll.SnapToSelection();
        }
    }
}

/*
 * Registers the "Seppuku" custom ability, built from the ability template whose source object has
 * an Invisibility component. SetupTemplate strips the invisibility behaviour, sets the cooldown
 * and tags the template with the empty SelfStabMark. Three Harmony patches recognise the ability
 * by that mark. The EnterAbility postfix hands the cast to SelfStabManager.Begin. The IsCastable
 * postfix refuses a recast while a state exists or after the player has used it. The DropAbilities
 * prefix skips the original drop when the checked slot holds a used seppuku.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab {
    internal static class SelfStabAbility {
        public const string AbilityName = "Seppuku";

        public static void Register() {
            // IsTemplate picks the source sprite whose associated object carries Invisibility, and
            // Setup then rebuilds that template.
            Core.AbilityRegistry.Add(new Core.CustomAbility {
                Name = AbilityName,
                IconFile = "Seppuku.png",
                PlaceholderColor = new Color(0.60f, 0.05f, 0.25f),
                IsTemplate = source => source.associatedGameObject.GetComponent<Invisibility>() != null,
                Setup = SetupTemplate,
                Translations = { [Language.Turkish] = "seppuku" }
            });
        }

        private static void SetupTemplate(GameObject template, NamedSprite source) {
            var ability = template.GetComponent<InstantAbility>();

            // DestroyImmediate removes the component now instead of at the end of the frame, as
            // Destroy would.
            UnityEngine.Object.DestroyImmediate(template.GetComponent<Invisibility>());
            // Empty event, no effect, empty audio clip name and the flag off. Together these make
            // casting do nothing by itself, and all behaviour comes from the patches below.
            ability.funcOnEnter = new UnityEngine.Events.UnityEvent();
            ability.EffectOnEnter = null;
            ability.AudioOnCast = "";
            ability.isInvisibilty = false;

            // The same SelfStabTuning.Cooldown that SelfStabManager.RestoreCooldown writes back
            // after a cancelled stab.
            ability.SetCoolDown(SelfStabTuning.Cooldown);
            template.AddComponent<SelfStabMark>();
            // Iki sureci simdiden isit.
            BloodArt.Warmup();
            BloodSounds.Warmup();
            Plugin.Log.LogInfo($"Seppuku: bekleme suresi {(float)SelfStabTuning.Cooldown:0.##} sn");
        }
    }

    /// <summary>
    /// Has no members. Only its presence on an ability object matters.
    /// </summary>
    internal sealed class SelfStabMark : MonoBehaviour {
    }

    [HarmonyPatch(typeof(InstantAbility), "EnterAbility")]
    internal static class Patch_InstantAbility_SelfStab {
        /// <summary>
        /// Runs after the original EnterAbility. Unmarked abilities return at once, and Begin
        /// itself ignores a player who already has a state or has used the ability.
        /// </summary>
        private static void Postfix(InstantAbility __instance, PlayerInfo playerInfo) {
            if (__instance.GetComponent<SelfStabMark>() == null) return;
            SelfStabManager.Begin(playerInfo.slimeController, __instance, playerInfo.AbilityButtonUsedIndex012);
        }
    }

    [HarmonyPatch(typeof(InstantAbility), "IsCastable")]
    internal static class Patch_InstantAbility_SelfStabCastable {
        private static void Postfix(InstantAbility __instance, Player player, ref bool __result) {
            // Only ever turns a true result into false. When the manager is inactive, Find and
            // IsUsed would both fail anyway, so this early exit is just a shortcut.
            if (!__result || player == null || !SelfStabManager.Active) return;
            if (__instance.GetComponent<SelfStabMark>() != null) {
                // Cift basis da baslatma. Kullanilmis oyuncu yeniden kullanmaya calisamaz.
                if (SelfStabManager.Find(player.Id) != null || SelfStabManager.IsUsed(player.Id)) __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(SlimeController), "DropAbilities")]
    internal static class Patch_SlimeController_DropEmpty {
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");
        private static readonly AccessTools.FieldRef<SlimeController, AbilityReadyIndicator[]> indicatorsRef =
            AccessTools.FieldRefAccess<SlimeController, AbilityReadyIndicator[]>("AbilityReadyIndicators");

        private static bool Prefix(SlimeController __instance) {
            var list = abilitiesRef(__instance);
            var indicators = indicatorsRef(__instance);
            if (list == null || indicators == null) return true;

            // Walks down from the last configured slot to the highest one that has a non-null
            // indicator. For example, with NumberOfAbilities 3 and two indicators, i goes from 2
            // to 1.
            int i = Settings.Get().NumberOfAbilities - 1;
            while (i >= 0 && (i >= indicators.Length || indicators[i] == null)) i--;
            if (i < 0 || i >= list.Count || list[i] == null) return true;

            // Returning false skips the original DropAbilities. That happens only when this slot's
            // ability carries the mark and the player is in the used set; otherwise the original
            // runs.
            return !(list[i].GetComponent<SelfStabMark>() != null && SelfStabManager.IsUsed(__instance.GetPlayerId()));
        }
    }
}

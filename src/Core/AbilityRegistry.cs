using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Core
{
    internal static class AbilityRegistry
    {
        private static readonly List<CustomAbility> abilities = new List<CustomAbility>();
        /// <summary>
        /// Keyed by lowercased name; a second ability with the same name replaces the first here
        /// but stays in the list.
        /// </summary>
        private static readonly Dictionary<string, CustomAbility> byLowerName =
            new Dictionary<string, CustomAbility>();

        // Holds the built prefabs: inactive and kept across scene loads. Created
        // along with the first prefab
        private static GameObject templateHolder;

        // Every registered ability
        public static IReadOnlyList<CustomAbility> All
        {
            get
            {
                return abilities;
            }
        }


        public static void Add(CustomAbility ability)
        {
            abilities.Add(ability);
            byLowerName[ability.Name.ToLowerInvariant()] = ability;
        }

        // Everything the game asks for by name gets checked here first
        public static bool TryTranslate(string enText, Language lang, out string result)
        {
            result = null;
            CustomAbility a;
            // Only names of registered abilities are claimed; everything else goes back to the
            // game's own table.
            if (enText == null || !byLowerName.TryGetValue(enText.ToLowerInvariant(), out a))
            {
                return false;
            }
            // A missing language falls back to the text the game asked with.
            if (!a.Translations.TryGetValue(lang, out result)) 
            {
                result = enText;
            }
            return true;
        }

        // Called every time a fresh list is about to be built - from SteamManager at
        // boot, and from AbilityGrid.Awake for whatever scene is loaded when the grid
        // is asked for
        public static void EnsureRegistered()
        {
            NamedSpriteList[] lists;
            try 
            { 
                lists = Resources.FindObjectsOfTypeAll<NamedSpriteList>();
            }

            catch (Exception e)
            {
                Plugin.Log.LogError("Yetenek listeleri bulunamadi: " + e);
                return;
            }
            if (lists == null || lists.Length == 0) 
            {
                return;
            }

            foreach (CustomAbility a in abilities)
            {
                // Building is retried on each call until a template turns up, but never after a
                // failure.
                if (a.Prefab == null && !a.BuildFailed)
                {
                    TryBuild(a, lists);
                }
            }

            foreach (NamedSpriteList list in lists)
            {
                // "demo" lists are left alone
                if (list == null || list.sprites == null)
                {
                    continue;
                }
                if (list.name.IndexOf("demo", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                foreach (CustomAbility a in abilities)
                {
                    if (a.Prefab == null)
                    {
                        continue;
                    }
                    // Checked by name so repeated calls do not add the same entry twice.
                    if (list.IndexOf(a.Name) >= 0)
                    {
                        continue;
                    }
                    // An ability only goes into lists that hold the entry it was copied from.
                    if (!ContainsTemplate(list, a))
                    {
                        continue;
                    }

                    list.sprites.Add(new NamedSprite(a.Name, a.Icon, a.Prefab, a.IsOffensive));
                    Plugin.Log.LogInfo(string.Format("'{0}' yetenegi '{1}' listesine eklendi (sira: {2}).",
                        a.Name, list.name, list.sprites.Count - 1));
                }
            }
        }

        private static bool ContainsTemplate(NamedSpriteList list, CustomAbility ability)
        {
            foreach (NamedSprite s in list.sprites)
            {
                if (s.name == ability.TemplateName)
                {
                    return true;
                }
                if (ability.TemplateSource != null && s.associatedGameObject == ability.TemplateSource)
                {
                    return true;
                }
            }
            return false;
        }

        // Builds from the first listed entry the ability's IsTemplate accepts. No match
        // leaves the ability off entirely rather than building it from an unrelated one.
        private static void TryBuild(CustomAbility ability, NamedSpriteList[] lists)
        {
            foreach (NamedSpriteList list in lists)
            {
                if (list == null || list.sprites == null) continue;   // a scene can have been unloaded under us

                foreach (NamedSprite s in list.sprites)
                {
                    if (s.associatedGameObject == null)
                    {
                        continue;
                    }
                    if (!ability.IsTemplate(s))
                    {
                        continue;
                    }

                    try
                    {
                        Build(ability, s);
                    }
                    catch (Exception e)
                    {
                        ability.BuildFailed = true;
                        Plugin.Log.LogError(string.Format(
                            "'{0}' olusturulamadi:\n{1}", ability.Name, e));
                    }
                    // Returns after the first match whether Build worked or not, so only one
                    // template is ever tried.
                    return;
                }
            }
        }

        private static void Build(CustomAbility ability, NamedSprite source)
        {
            if (templateHolder == null)
            {
                templateHolder = new GameObject("MiraVia_Templates");
                // The holder is inactive, so the copies under it stay inert until the game
                // instantiates them.
                templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(templateHolder);
            }

            GameObject prefab = UnityEngine.Object.Instantiate(source.associatedGameObject, templateHolder.transform);
            prefab.name = ability.Name;
            // Setup runs before the fields below are set, so they are still unset if it throws.
            ability.Setup(prefab, source);

            ability.TemplateName = source.name;
            ability.TemplateSource = source.associatedGameObject;
            ability.IsOffensive = source.isOffensiveAbility;
            ability.Icon = IconLoader.LoadOrPlaceholder(ability.IconFile, ability.PlaceholderColor, source.sprite);
            ability.Prefab = prefab;

            Sprite icon = source.sprite;
            Plugin.Log.LogInfo($"'{ability.Name}' olusturuldu ('{source.name}' kopyalandi). " +
                $"Ikon boyutu: {(icon != null ? $"{(int)icon.rect.width}x{(int)icon.rect.height}" : "?")}");
        }
    }

    // Our entries are added to the lists found at boot and again whenever an
    // ability grid wakes

    // Boot
    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class Patch_SteamManager_Awake
    {
        private static void Postfix() => AbilityRegistry.EnsureRegistered();
    }

    // Whatever scene is running when the grid is asked for (menu, restart, rejoin)
    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        /// <summary>
        /// A prefix, so the lists are filled before the grid's own Awake reads them.
        /// </summary>
        private static void Prefix() => AbilityRegistry.EnsureRegistered();
    }
}

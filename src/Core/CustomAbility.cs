using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Core
{
    // This is what a new ability looks like to the game. Handed to AbilityRegistry.Add
    internal class CustomAbility
    {
        // The in-game name. It goes out as the list entry's name, so it has to be
        // unique.
        public string Name;

        // File name in the icons folder. Empty falls back to a generated placeholder.
        public string IconFile;

        // Copied from the template when the ability is built and passed on to the
        // game's list entry.
        public bool IsOffensive;

        // The ability's name per language. A missing language falls back to the
        // English text
        public Dictionary<Language, string> Translations = new Dictionary<Language, string>();

        /// <summary>
        /// Passed to IconLoader.LoadOrPlaceholder along with the icon file.
        /// </summary>
        public Color PlaceholderColor = Color.white;

        // Picks the game's ability whose prefab gets copied to build this one.
        public System.Func<NamedSprite, bool> IsTemplate;

        // Sets a built prefab up. The one thing a custom ability is: turn "+speed"
        // into "freeze ray" here. Handed the copied prefab and what it was copied from
        public System.Action<GameObject, NamedSprite> Setup;

        public GameObject Prefab;
        public Sprite Icon;

        internal string TemplateName;
        internal GameObject TemplateSource;

        /// <summary>
        /// Set when Build throws; the ability is never tried again.
        /// </summary>
        internal bool BuildFailed;
    }
}

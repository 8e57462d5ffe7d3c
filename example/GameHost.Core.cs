// The host's part for the self-stab core: a later-loaded ability list, as the game gives it.
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>An ability list loaded after boot that holds the invisibility entry.</summary>
        public static NamedSpriteList LateList(string name)
            => AbilityList(name, Abilities.sprites[Abilities.IndexOf(InvisibilityName)].associatedGameObject, 0);
    }
}

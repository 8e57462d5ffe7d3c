// The host's part for the self-stab core: the player's material and a later-loaded ability list, as the game gives them.
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>The game's player material (the colours the slime shader reads), on the player's sprite.</summary>
        public static Material PlayerMaterial(HostPlayer p)
        {
            var mat = new Material((Shader)null);
            mat.SetColor("_ShadowColor", new Color(0.1f, 0.5f, 0.1f));
            mat.SetColor("_MainColor", new Color(0.3f, 0.8f, 0.3f));
            mat.SetColor("_ReflectionColour", new Color(0.8f, 1f, 0.8f));
            p.Slime.spriteRen.sharedMaterial = mat;
            return mat;
        }

        /// <summary>An ability list loaded after boot that holds the invisibility entry.</summary>
        public static NamedSpriteList LateList(string name)
            => AbilityList(name, Abilities.sprites[Abilities.IndexOf(InvisibilityName)].associatedGameObject, 0);
    }
}

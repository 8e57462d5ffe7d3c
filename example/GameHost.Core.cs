// The host's part for the self-stab core: the player's material, a rock form in a slot and a later-loaded ability
// list, as the game gives them.
using BoplFixedMath;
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

        /// <summary>A rock form (BounceBall) in the player's next slot: an object of its own, outside the slime, as
        /// it takes the slime's place.</summary>
        public static BounceBall GiveRockForm(HostPlayer p)
        {
            var go = new GameObject("BounceBall");
            go.SetActive(false);
            go.AddComponent<FixTransform>();
            go.AddComponent<BoplBody>().gravityScale = Fix.Zero;
            var ball = go.AddComponent<BounceBall>();
            PutInSlot(p.Slime, p.Slime.abilities.Count, ball);
            return ball;
        }

        /// <summary>An ability list loaded after boot that holds the invisibility entry.</summary>
        public static NamedSpriteList LateList(string name)
            => AbilityList(name, Abilities.sprites[Abilities.IndexOf(InvisibilityName)].associatedGameObject, 0);
    }
}

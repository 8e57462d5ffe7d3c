/*
 * Lazily finds and caches the grenade and mine prefabs by scanning the ability icon list for
 * ability objects whose thrower component holds a body with the right marker components, and
 * caches the index of the "Player" layer.
 */
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    internal static class BerserkPrefabs
    {
        private static BoplBody grenade;
        private static BoplBody mine;

        public static BoplBody Grenade
        {
            get
            {
                // A found prefab is cached, while a failed scan returns null and the scan is
                // retried on the next read.
                if (grenade != null) return grenade;

                foreach (NamedSprite sprite in SteamManager.instance.abilityIcons.sprites)
                {
                    ThrowItem2 thrower = sprite.associatedGameObject != null ? sprite.associatedGameObject.GetComponent<ThrowItem2>() : null;
                    BoplBody body = thrower != null ? thrower.ItemPrefab : null;
                    // Bodies that also carry SmokeGrenadeExplode2 are skipped, so only a plain
                    // exploding grenade is picked.
                    if (body != null && body.GetComponent<GrenadeExplode>() != null && body.GetComponent<SmokeGrenadeExplode2>() == null)
                        return grenade = body;
                }
                return null;
            }
        }

        public static BoplBody Mine
        {
            get
            {
                if (mine != null) return mine;

                foreach (NamedSprite sprite in SteamManager.instance.abilityIcons.sprites)
                {
                    ThrowItem thrower = sprite.associatedGameObject != null ? sprite.associatedGameObject.GetComponent<ThrowItem>() : null;
                    BoplBody body = thrower != null ? thrower.GrenadePrefab : null;
                    if (body != null && body.GetComponent<Mine>() != null)
                        return mine = body;
                }
                return null;
            }
        }
    }

    internal static class BerserkLayers
    {
        /// <summary>
        /// -2 means the layer has not been looked up yet; NameToLayer returns -1 for an unknown
        /// name, and that value is cached as well.
        /// </summary>
        private static int player = -2;

        public static int Player
        {
            get
            {
                if (player == -2) return player = LayerMask.NameToLayer("Player");
                return player;
            }
        }
    }
}

// The host's part for the projectile abilities: the spark shot, bow, beam, black hole clap and teleport entries of
// the ability list, each prefab wired with what it fires, as the game's assets have them.
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        public const string SparkShotName = "Spark", BowName = "Bow", BeamName = "Beam", BlackHoleName = "Black Hole",
            TeleportName = "Teleport";

        /// <summary>Adds the projectile abilities to the main list (after Boot, before BuildLevel).</summary>
        public static void AddProjectileAbilities()
        {
            var spark = ProjectilePrefab("Spark", true);
            spark.AddComponent<Missile>();
            ProjectileEntry(SparkShotName).AddComponent<SparkShot>().sparkPrefab = spark.GetComponent<BoplBody>();
            ProjectileEntry(BowName).AddComponent<BowTransform>().arrowPrefab = ProjectilePrefab("Arrow", true).GetComponent<BoplBody>();
            ProjectileEntry(BeamName).AddComponent<Beam>();
            var hole = ProjectilePrefab("BlackHole", false);
            hole.AddComponent<DPhysicsCircle>().startRadius = Fix.One;
            ProjectileEntry(BlackHoleName).AddComponent<BlackHoleClap>().blackHolePrefab = hole.AddComponent<BlackHole>();

            // The teleport is an instant ability whose cast runs Teleport.CastAbility.
            var go = AbilityPrefab(TeleportName, false);
            Abilities.sprites.Add(new NamedSprite(TeleportName, BlankSprite(new Color(0.6f, 0.3f, 0.9f), 64), go, false));
            var teleport = go.AddComponent<Teleport>();
            teleport.indicatorPrefab = ProjectilePrefab("TeleportIndicator", false).AddComponent<TeleportIndicator>();
            go.GetComponent<InstantAbility>().funcOnEnter.AddListener(teleport.CastAbility);
        }

        // A list entry whose prefab holds one of the game's AbilityMonoBehaviours (added by the caller).
        private static GameObject ProjectileEntry(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            Abilities.sprites.Add(new NamedSprite(name, BlankSprite(new Color(0.9f, 0.4f, 0.2f), 64), go, true));
            return go;
        }

        // What an ability fires, kept with the prefabs: a sprite on a FixTransform; a projectile is a weightless
        // body carrying its owner's item mark, with a small collider.
        private static GameObject ProjectilePrefab(string name, bool projectile)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.AddComponent<FixTransform>();
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(1f, 0.9f, 0.6f), 16);
            if (!projectile) return go;
            go.layer = LayerMask.NameToLayer("Projectile");
            go.AddComponent<BoplBody>().gravityScale = Fix.Zero;
            go.AddComponent<Item>();
            go.AddComponent<DPhysicsCircle>().startRadius = (Fix)0.25;
            return go;
        }
    }
}

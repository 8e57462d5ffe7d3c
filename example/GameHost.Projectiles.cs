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
            BoplBody spark = ProjectilePrefab("Spark");
            spark.gameObject.AddComponent<Missile>();
            AddAbility<SparkShot>(SparkShotName, (go, shot) => shot.sparkPrefab = spark);
            AddAbility<BowTransform>(BowName, (go, bow) => bow.arrowPrefab = ProjectilePrefab("Arrow"));
            AddAbility<Beam>(BeamName);
            var hole = Prefab("BlackHole");
            hole.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(1f, 0.9f, 0.6f), 16);
            hole.AddComponent<DPhysicsCircle>().startRadius = Fix.One;
            AddAbility<BlackHoleClap>(BlackHoleName, (go, clap) => clap.blackHolePrefab = hole.AddComponent<BlackHole>());

            // The teleport is an instant ability whose cast runs Teleport.CastAbility (each copy calls its own).
            var indicator = Prefab("TeleportIndicator").AddComponent<TeleportIndicator>();
            AddAbility<InstantAbility>(TeleportName, (go, ability) =>
            {
                ability.SetCoolDown((Fix)2);
                var teleport = go.AddComponent<Teleport>();
                teleport.indicatorPrefab = indicator;
                ability.funcOnEnter.AddListener(teleport.CastAbility);
            });
        }

        // What an ability fires: a weightless thrown item on the projectile layer.
        private static BoplBody ProjectilePrefab(string name)
        {
            BoplBody body = ItemPrefab(name);
            body.gameObject.layer = LayerMask.NameToLayer("Projectile");
            body.gravityScale = Fix.Zero;
            return body;
        }
    }
}

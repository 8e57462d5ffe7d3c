// The host's part for throwers: the game's grenade (ThrowItem2) and mine (ThrowItem) abilities in the ability list,
// the smoke grenade, their item prefabs (with the explosion prefab) wired as the game wires them, and a flying missile.
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        public const string GrenadeName = "Grenade";
        public const string MineName = "Mine";
        public const string SmokeName = "Smoke Grenade";
        private static BoplBody grenadeItem, mineItem, smokeItem, missileItem;

        /// <summary>Adds the grenade, mine and smoke grenade abilities to the main list (after Boot), as the game's list has them.</summary>
        public static void AddThrowers()
        {
            if (grenadeItem == null)
            {
                var ex = Prefab("Explosion");
                ex.layer = LayerMask.NameToLayer("Explosion");
                ex.AddComponent<DPhysicsCircle>().startRadius = Fix.One;
                ex.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(1f, 0.8f, 0.3f), 32);
                Explosion explosion = ex.AddComponent<Explosion>();

                grenadeItem = ItemPrefab(GrenadeName);
                grenadeItem.gameObject.AddComponent<Grenade>();
                grenadeItem.gameObject.AddComponent<GrenadeExplode>().explosion = explosion;
                mineItem = ItemPrefab(MineName);
                var mine = mineItem.gameObject.AddComponent<Mine>();
                mine.Explosion = explosion;
                var light = new GameObject("Light");
                light.transform.SetParent(mineItem.transform, false);
                mine.Light = light.AddComponent<SpriteRenderer>();
                // A smoke grenade carries the grenade's fuse and GrenadeExplode too, without an explosion.
                smokeItem = ItemPrefab(SmokeName);
                smokeItem.gameObject.AddComponent<Grenade>();
                smokeItem.gameObject.AddComponent<GrenadeExplode>();
                smokeItem.gameObject.AddComponent<SmokeGrenadeExplode2>();
                missileItem = ProjectilePrefab("Missile");
                missileItem.gameObject.AddComponent<Missile>().onHitExplosionPrefab = explosion;
            }
            if (Abilities.IndexOf(GrenadeName) >= 0) return;
            AddAbility<ThrowItem2>(GrenadeName, (go, thrower) => thrower.ItemPrefab = grenadeItem);
            AddAbility<ThrowItem>(MineName, (go, thrower) => thrower.GrenadePrefab = mineItem);
            AddAbility<ThrowItem2>(SmokeName, (go, thrower) => thrower.ItemPrefab = smokeItem);
        }

        /// <summary>A missile of the owner, flying from position along direction (as the missile ability fires it).</summary>
        public static Missile FireMissile(int ownerId, Vec2 position, Vec2 direction)
        {
            BoplBody body = FixTransform.InstantiateFixed(missileItem, position);
            body.up = direction;
            body.StartVelocity = direction * (Fix)10;
            body.GetComponent<Item>().OwnerId = ownerId;
            return body.GetComponent<Missile>();
        }

        // A thrown item: a body on a fixed transform with a circle collider, a sprite and the Item owner mark.
        private static BoplBody ItemPrefab(string name)
        {
            var go = Prefab(name + "Item");
            go.AddComponent<DPhysicsCircle>().startRadius = (Fix)0.4;
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(0.4f, 0.4f, 0.4f), 16);
            go.AddComponent<Item>();
            return go.AddComponent<BoplBody>();
        }
    }
}

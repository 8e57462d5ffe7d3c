// The host's part for throwers: the game's grenade (ThrowItem2) and mine (ThrowItem) abilities in the ability list,
// their item prefabs (with the explosion prefab) wired as the game wires them, and a flying missile.
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        public const string GrenadeName = "Grenade";
        public const string MineName = "Mine";
        private static BoplBody grenadeItem, mineItem, missileItem;

        /// <summary>Adds the grenade and mine abilities to the main list (after Boot), as the game's list has them.</summary>
        public static void AddThrowers()
        {
            if (grenadeItem == null)
            {
                GameObject root = prefabRoot;
                var ex = new GameObject("Explosion");
                ex.transform.SetParent(root.transform, false);
                ex.layer = LayerMask.NameToLayer("Explosion");
                ex.AddComponent<FixTransform>();
                ex.AddComponent<DPhysicsCircle>().startRadius = (Fix)2;
                ex.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(1f, 0.8f, 0.3f), 32);
                Explosion explosion = ex.AddComponent<Explosion>();

                grenadeItem = ItemPrefab(GrenadeName, root);
                grenadeItem.gameObject.AddComponent<Grenade>();
                grenadeItem.gameObject.AddComponent<GrenadeExplode>().explosion = explosion;
                mineItem = ItemPrefab(MineName, root);
                var mine = mineItem.gameObject.AddComponent<Mine>();
                mine.Explosion = explosion;
                var light = new GameObject("Light");
                light.transform.SetParent(mineItem.transform, false);
                mine.Light = light.AddComponent<SpriteRenderer>();
                missileItem = ItemPrefab("Missile", root);
                missileItem.gravityScale = Fix.Zero;
                missileItem.gameObject.AddComponent<Missile>().onHitExplosionPrefab = explosion;
            }
            if (Abilities.IndexOf(GrenadeName) >= 0) return;
            var grenade = new GameObject(GrenadeName);
            grenade.transform.SetParent(prefabRoot.transform, false);
            grenade.AddComponent<ThrowItem2>().ItemPrefab = grenadeItem;
            var mines = new GameObject(MineName);
            mines.transform.SetParent(prefabRoot.transform, false);
            mines.AddComponent<ThrowItem>().GrenadePrefab = mineItem;
            Abilities.sprites.Add(new NamedSprite(GrenadeName, BlankSprite(new Color(0.3f, 0.6f, 0.2f), 64), grenade, true));
            Abilities.sprites.Add(new NamedSprite(MineName, BlankSprite(new Color(0.6f, 0.2f, 0.2f), 64), mines, true));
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
        private static BoplBody ItemPrefab(string name, GameObject root)
        {
            var go = new GameObject(name + "Item");
            go.transform.SetParent(root.transform, false);
            go.AddComponent<FixTransform>();
            go.AddComponent<DPhysicsCircle>().startRadius = (Fix)0.4;
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(0.4f, 0.4f, 0.4f), 16);
            go.AddComponent<Item>();
            return go.AddComponent<BoplBody>();
        }
    }
}

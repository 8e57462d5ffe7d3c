// The host's part for the weapons the plug-in changes while berserk: ability objects and their prefabs wired as the
// game wires them, things to grab and water to fall in.
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>
        /// Puts a game ability in the player's slot, as the game does for a slot that holds it: an object ready to
        /// cast. Abilities that take the slime's place (roll, drill, rock, slam, beam) are objects of their own, waiting
        /// inactive; the others ride on the slime.
        /// </summary>
        public static T Equip<T>(HostPlayer p, int slot) where T : AbilityMonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            bool takesOver = typeof(T) == typeof(Roll) || typeof(T) == typeof(Drill)
                || typeof(T) == typeof(BounceBall) || typeof(T) == typeof(MeteorSmash) || typeof(T) == typeof(Beam);
            if (takesOver) go.SetActive(false);
            else go.transform.SetParent(p.Slime.transform, false);
            go.layer = LayerMask.NameToLayer("Player");
            go.AddComponent<FixTransform>();
            var a = go.AddComponent<T>();
            PutInSlot(p.Slime, slot, a);
            if (a is Roll roll)
            {
                go.AddComponent<BoplBody>().gravityScale = Fix.Zero;
                go.AddComponent<DPhysicsCircle>();
                roll.playerCollision = go.AddComponent<PlayerCollision>();
                go.AddComponent<DestroyIfOutsideSceneBounds>();
            }
            else if (a is BounceBall)
            {
                go.AddComponent<BoplBody>();
                go.AddComponent<DPhysicsCircle>();
                go.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(0.4f, 0.35f, 0.3f), 32);
            }
            else if (a is Drill drill)
            {
                var tip = new GameObject("DrillHitbox");
                tip.transform.SetParent(go.transform, false);
                tip.layer = LayerMask.NameToLayer("weapon");
                tip.AddComponent<FixTransform>();
                drill.hitbox = tip.AddComponent<DPhysicsBox>();
            }
            else if (a is MeteorSmash slam)
                slam.ShockwavePrefab = Prefab("Shockwave").AddComponent<Shockwave>();
            else if (a is Spike spike)
            {
                var prefab = Prefab("SpikeAttack");
                prefab.layer = LayerMask.NameToLayer("weapon");
                prefab.AddComponent<DPhysicsBox>().startExtents = new Vec2((Fix)0.3, Fix.One);
                spike.spikePrefab = prefab.AddComponent<SpikeAttack>();
            }
            else if (a is MachoThrow2 macho)
            {
                var prefab = Prefab("Boulder");
                prefab.layer = LayerMask.NameToLayer("Projectile");
                prefab.AddComponent<BoplBody>();
                var boulder = prefab.AddComponent<Boulder>();
                boulder.hitbox = prefab.AddComponent<DPhysicsBox>();
                macho.boulderPrefab = boulder;
            }
            else if (a is PlaceRocketEngine place)
            {
                var prefab = Prefab("RocketEngine");
                prefab.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(0.6f, 0.6f, 0.65f), 32);
                var engine = prefab.AddComponent<RocketEngine>();
                engine.hitbox = prefab.AddComponent<DPhysicsBox>();
                engine.hitbox.enabled = false;
                place.enginePrefab = engine;
            }
            return a;
        }

        /// <summary>A loose thing that can be picked up (a body with a small round collider, not falling).</summary>
        public static BoplBody Thing(Vec2 position, string layer = "item")
        {
            var go = new GameObject("Thing");
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<FixTransform>().position = position;
            var body = go.AddComponent<BoplBody>();
            body.gravityScale = Fix.Zero;
            go.AddComponent<DPhysicsCircle>().startRadius = (Fix)0.3;
            return body;
        }

        /// <summary>The level's water: a wide kill zone, a thin strip under the water line.</summary>
        public static KillZone Water()
        {
            var go = new GameObject("Water");
            go.layer = LayerMask.NameToLayer("Water");
            go.AddComponent<FixTransform>().position = new Vec2(Fix.Zero, SceneBounds.WaterHeight - (Fix)0.25);
            go.AddComponent<DPhysicsBox>().startExtents = new Vec2((Fix)60, (Fix)0.25);
            return go.AddComponent<KillZone>();
        }

        // A prefab object of the level's abilities: an asset, kept under the inactive prefab root.
        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.AddComponent<FixTransform>();
            return go;
        }
    }
}

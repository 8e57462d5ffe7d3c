// The host's part for beams and the platforms they hit: a player's beam ability, ice and space platforms, and the
// grenade entry of the ability list (whose explosion the game reuses).
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>Puts a beam ability, ready to cast, into the player's slot. The ability object stands apart from the
        /// slime, since it takes the slime's place while it fires.</summary>
        public static Beam BeamAbility(HostPlayer p, int slot)
        {
            var go = new GameObject("Beam");
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("Player");
            go.AddComponent<FixTransform>();
            var beam = go.AddComponent<Beam>();
            PutInSlot(p.Slime, slot, beam);
            return beam;
        }

        /// <summary>Puts a grow (multiplier above 0) or shrink (below 0) ray into the player's slot.</summary>
        public static ShootScaleChange RayGunAbility(HostPlayer p, int slot, Fix multiplier)
        {
            var go = new GameObject("ShootScaleChange");
            go.transform.SetParent(p.Slime.transform, false);
            var gun = go.AddComponent<ShootScaleChange>();
            gun.ScaleChangerPrefab = new GameObject("ScaleChanger").AddComponent<ScaleChanger>();
            gun.ScaleChangerPrefab.multiplier = multiplier;
            gun.ScaleChangerPrefab.gameObject.SetActive(false);
            PutInSlot(p.Slime, slot, gun);
            return gun;
        }

        /// <summary>A missile of the owner flying from position along heading, with its sprite.</summary>
        public static Missile LaunchMissile(Vec2 position, Vec2 heading, int owner)
        {
            var go = new GameObject("Missile");
            go.layer = LayerMask.NameToLayer("Projectile");
            go.AddComponent<FixTransform>().position = position;
            var body = go.AddComponent<BoplBody>();
            body.gravityScale = Fix.Zero;
            body.up = heading;
            go.AddComponent<DPhysicsCircle>().startRadius = (Fix)0.3;
            go.AddComponent<Item>().OwnerId = owner;
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite(new Color(0.9f, 0.3f, 0.2f), 16);
            return go.AddComponent<Missile>();
        }

        /// <summary>As a player does: aims the stick (kept there: a beam follows it) and holds the slot's button for the given frames.</summary>
        public static void Fire(HostPlayer p, int slot, Vec2 aim, int frames)
        {
            p.Player.Inputs.joystick = aim;
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = true;
            Step(frames);
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = false;
        }

        /// <summary>A platform of the given kind: ice platforms melt, space platforms can shake.</summary>
        public static StickyRoundedRectangle Platform(Vec2 position, Vec2 extents, PlatformType type)
        {
            var platform = Platform(position, extents);
            platform.platformType = type;
            if (type == PlatformType.space) platform.gameObject.AddComponent<ShakablePlatform>();
            return platform;
        }

        /// <summary>A platform's picture: a plain sprite as large as its half size, at 16 pixels a unit.</summary>
        public static Sprite PlatformSprite(Color color, Vec2 halfSize)
        {
            int w = Mathf.Max(1, Mathf.CeilToInt((float)halfSize.x * 32f)), h = Mathf.Max(1, Mathf.CeilToInt((float)halfSize.y * 32f));
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>The grenade entry of the main ability list: a thrower whose grenade holds its explosion prefab.</summary>
        public static void AddGrenadeEntry()
        {
            var explosion = new GameObject("Explosion");
            explosion.transform.SetParent(prefabRoot.transform, false);
            explosion.layer = LayerMask.NameToLayer("Explosion");
            explosion.AddComponent<FixTransform>();
            explosion.AddComponent<DPhysicsCircle>();
            var grenade = new GameObject("Grenade");
            grenade.transform.SetParent(prefabRoot.transform, false);
            grenade.AddComponent<FixTransform>();
            grenade.AddComponent<GrenadeExplode>().explosion = explosion.AddComponent<Explosion>();
            var thrower = new GameObject("Grenade ability");
            thrower.transform.SetParent(prefabRoot.transform, false);
            thrower.AddComponent<ThrowItem2>().ItemPrefab = grenade.AddComponent<BoplBody>();
            Abilities.sprites.Add(new NamedSprite("Grenade", BlankSprite(new Color(0.3f, 0.6f, 0.2f), 64), thrower, true));
        }
    }
}

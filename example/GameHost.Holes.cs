// The host's part for beams and the platforms they hit: a player's grow or shrink ray, ice and space platforms.
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>Puts a grow (multiplier above 1) or shrink (below 1) ray into the player's slot.</summary>
        public static ShootScaleChange RayGunAbility(HostPlayer p, int slot, Fix multiplier)
        {
            var gun = Equip<ShootScaleChange>(p, slot);
            gun.ScaleChangerPrefab = Prefab("ScaleChanger").AddComponent<ScaleChanger>();
            gun.ScaleChangerPrefab.multiplier = multiplier;
            return gun;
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
            => BlankSprite(color, Mathf.Max(1, Mathf.CeilToInt((float)halfSize.x * 32f)), Mathf.Max(1, Mathf.CeilToInt((float)halfSize.y * 32f)), 16f);
    }
}

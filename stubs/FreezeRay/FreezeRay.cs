// Stand-in for the optional freeze-ray plug-in (it can't be had here): only what the plug-in looks up by name.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>Who is frozen: an object hit by the freeze ray stays frozen for FreezeTime of game time.</summary>
    public static class FreezeManager
    {
        internal static readonly Fix FreezeTime = (Fix)2L;
        private static readonly Dictionary<GameObject, int> frozenUntil = new Dictionary<GameObject, int>();

        internal static void Freeze(GameObject go) { frozenUntil[go] = Updater.SimulationTicks + (int)(FreezeTime / GameTime.FixedTimeStep); }

        public static bool IsFrozen(GameObject go) => go != null && frozenUntil.TryGetValue(go, out int until) && Updater.SimulationTicks < until;

        public static bool IsPlayerFrozen(int playerId)
        {
            var player = PlayerHandler.Get().GetPlayer(playerId);
            return player != null && player.slimeController != null && IsFrozen(player.slimeController.gameObject);
        }
    }

    /// <summary>
    /// Shoots the freeze ray from origin along dir: the first thing on the ray is frozen, and a platform it hits is
    /// handed to the ice-platform combo.
    /// </summary>
    public static class FreezeRayGun
    {
        internal static readonly Fix Range = (Fix)50L;

        public static void Shoot(Vec2 origin, Vec2 dir)
        {
            RaycastInformation hit = DetPhysics.Get().RaycastToClosest(origin, dir, Range, -1);
            FixTransform ft = hit ? hit.pp.fixTrans : null;
            if (ft == null) return;
            var platform = ft.GetComponent<StickyRoundedRectangle>();
            if (platform != null) Combos.IcePlatforms.OnPlatformHit(platform);
            else FreezeManager.Freeze(ft.gameObject);
        }
    }
}

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>A platform hit by the freeze ray is iced over for IceTime of game time.</summary>
    public static class IcePlatforms
    {
        internal static readonly Fix IceTime = (Fix)5L;
        private static readonly Dictionary<StickyRoundedRectangle, int> icedUntil = new Dictionary<StickyRoundedRectangle, int>();

        public static void OnPlatformHit(StickyRoundedRectangle platform)
        {
            icedUntil[platform] = Updater.SimulationTicks + (int)(IceTime / GameTime.FixedTimeStep);
        }

        public static bool IsTemporarilyIced(StickyRoundedRectangle platform)
            => platform != null && icedUntil.TryGetValue(platform, out int until) && Updater.SimulationTicks < until;
    }
}

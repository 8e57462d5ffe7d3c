/*
 * Resolves Freeze Ray query methods by reflection on first use and keeps them as delegates. Each
 * public query calls Init first, then returns false when its delegate is missing or its argument
 * is null. The readiness flag is set before the lookup, so a failure is logged once and never
 * retried, and any delegate bound before an exception stays usable.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // Freeze Ray tiplerine reflection ile baglanir. Tipler ya da metotlar bulunamazsa
    // tum sorgular false doner ve `Present` false olur.
    internal static class FreezeBridge
    {
        /// <summary>
        /// Prefix joined to short names, e.g. "Combos.IcePlatforms" becomes
        /// "MiraVia.Abilities.FreezeRay.Combos.IcePlatforms".
        /// </summary>
        private const string Ns = "MiraVia.Abilities.FreezeRay.";
        private static bool ready;
        private static Func<int, bool> isPlayerFrozen;
        private static Func<GameObject, bool> isFrozen;
        private static Func<StickyRoundedRectangle, bool> isTemporarilyIced;

        // FreezeManager.IsFrozen bulundu mu.
        public static bool Present { get { Init(); return isFrozen != null; } }
        /// <summary>
        /// A missing delegate short-circuits to false rather than throwing.
        /// </summary>
        public static bool IsPlayerFrozen(int playerId) { Init(); return isPlayerFrozen != null && isPlayerFrozen(playerId); }
        public static bool IsFrozen(GameObject go) { Init(); return go != null && isFrozen != null && isFrozen(go); }
        // Platform gecici olarak buzla kaplanmis mi (IcePlatforms).
        public static bool IsTemporarilyIced(StickyRoundedRectangle platform) { Init(); return platform != null && isTemporarilyIced != null && isTemporarilyIced(platform); }

        // FreezeRay ad alanindaki bir tipi kisa adiyla AccessTools.TypeByName ile cozer.
        public static Type FindType(string shortName) { return AccessTools.TypeByName(Ns + shortName); }

        private static void Init()
        {
            if (ready) return;
            // Set before the try so a throwing lookup is not repeated on every query.
            ready = true;

            try
            {
                Type freezeMgr = FindType("FreezeManager");
                if (freezeMgr != null)
                {
                    // The parameter type array picks the overload taking exactly one int.
                    MethodInfo isPl = AccessTools.Method(freezeMgr, "IsPlayerFrozen", new Type[] { typeof(int) });
                    if (isPl != null) isPlayerFrozen = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), isPl);

                    MethodInfo isF = AccessTools.Method(freezeMgr, "IsFrozen", new Type[] { typeof(GameObject) });
                    if (isF != null) isFrozen = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), isF);
                }
                // Looked up separately from FreezeManager, so ice checks can work even when
                // FreezeManager is absent.
                Type icePlatforms = FindType("Combos.IcePlatforms");
                MethodInfo tempIced = icePlatforms != null
                    ? AccessTools.Method(icePlatforms, "IsTemporarilyIced", new Type[] { typeof(StickyRoundedRectangle) })
                    : null;
                if (tempIced != null)
                    isTemporarilyIced = (Func<StickyRoundedRectangle, bool>)Delegate.CreateDelegate(typeof(Func<StickyRoundedRectangle, bool>), tempIced);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Freeze Ray baglantisi kurulamadi: " + ex.Message);
            }
        }
    }
}

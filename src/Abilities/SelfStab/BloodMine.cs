/*
 * Tags mines and grenades thrown by a berserk player with BloodItemMark and a blood look, which
 * the cluster detonation hooks look for later. New mines are found by comparing the scene's Mine
 * objects before and after ThrowItem.Fire. The prefix snapshots them into Harmony's __state, and
 * the postfix marks only mines that are new and owned by the thrower. Grenades are handled after
 * ThrowItem2.SpawnGrenade through its grenadeBody field, and a smoke grenade gets BloodSmokeBomb
 * instead of a mark.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // Mines that appear from a berserk player's throw are marked for cluster.
    [HarmonyPatch(typeof(ThrowItem), "Fire")]
    internal static class Patch_ThrowItem_BloodMine
    {
        /// <summary>
        /// Reads ThrowItem's non-public playerInfo field to learn whose throw this is.
        /// </summary>
        private static readonly AccessTools.FieldRef<ThrowItem, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<ThrowItem, PlayerInfo>("playerInfo");

        private static void Prefix(ThrowItem __instance, out HashSet<Mine> __state)
        {
            // Null tells the postfix that the thrower was not berserk, so it does nothing.
            __state = null;
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef(__instance).playerId)) return;
            // Snapshot of every mine present before the throw; a mine missing from it afterwards
            // was created during this Fire call.
            __state = new HashSet<Mine>(Object.FindObjectsOfType<Mine>());
        }

        private static void Postfix(ThrowItem __instance, HashSet<Mine> __state)
        {
            if (__state == null) return;
            int owner = infoRef(__instance).playerId;

            foreach (Mine mine in Object.FindObjectsOfType<Mine>())
            {
                if (mine == null) continue;
                Item item = mine.GetComponent<Item>();
                if (item == null || __state.Contains(mine)) continue;
                // A new mine owned by another player is left unmarked.
                if (item.OwnerId != owner) continue;
                // Keeps a mine from getting a second mark and a second look.
                if (mine.GetComponent<BloodItemMark>() != null) continue;

                mine.gameObject.AddComponent<BloodItemMark>();
                BloodMineLook.Attach(mine.gameObject, false, true);
            }
        }
    }

    [HarmonyPatch(typeof(ThrowItem2), "SpawnGrenade")]
    internal static class Patch_ThrowItem2_BloodGrenade
    {
        private static readonly AccessTools.FieldRef<ThrowItem2, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<ThrowItem2, PlayerInfo>("playerInfo");
        private static readonly AccessTools.FieldRef<ThrowItem2, BoplBody> bodyRef =
            AccessTools.FieldRefAccess<ThrowItem2, BoplBody>("grenadeBody");

        private static void Postfix(ThrowItem2 __instance)
        {
            if (!SelfStabManager.Any) return;
            if (!SelfStabManager.IsBerserk(infoRef(__instance).playerId)) return;

            // A smoke grenade has SmokeGrenadeExplode2 on it and must not
            // cluster.
            BoplBody body = bodyRef(__instance);
            if (body == null) return;
            // Bodies without GrenadeExplode are skipped, so only exploding grenades can be marked.
            if (body.GetComponent<GrenadeExplode>() == null) return;
            // A berserk player's smoke grenade becomes a blood smoke bomb instead.
            if (body.GetComponent<SmokeGrenadeExplode2>() != null && body.GetComponent<BloodSmokeBomb>() == null) body.gameObject.AddComponent<BloodSmokeBomb>();
            // Smoke grenades stop here, so they never carry a BloodItemMark and the cluster hooks
            // ignore them.
            if (body.GetComponent<SmokeGrenadeExplode2>() != null) return;
            if (body.GetComponent<BloodItemMark>() != null) return;

            body.gameObject.AddComponent<BloodItemMark>();
            BloodMineLook.Attach(body.gameObject, false, false);
        }
    }
}

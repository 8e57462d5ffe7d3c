using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    // Marks a mine or grenade thrown while berserk. Mini ones are the
    // cluster's own and do not cluster again.
    internal sealed class BloodItemMark : MonoBehaviour
    {
        /// <summary>
        /// Counts enabled marks so detonate hooks return early when none exist.
        /// </summary>
        internal static int Live;
        public bool Mini;

        private void OnEnable() { Live++; }
        private void OnDisable() { Live--; }
    }

    // Two hooks: a placed mine goes off through Mine.Detonate, a grenade
    // through GrenadeExplode.Detonate. Either schedules a cluster where it
    // went off.
    [HarmonyPatch(typeof(Mine), "Detonate")]
    internal static class Patch_Mine_Cluster
    {
        private static void Postfix(Mine __instance)
        {
            if (BloodItemMark.Live == 0) return;
            BloodItemMark mark = __instance.GetComponent<BloodItemMark>();
            if (mark == null || mark.Mini) return;
            Item item = __instance.GetComponent<Item>();
            IPhysicsCollider body = __instance.GetComponent<IPhysicsCollider>();
            // Cluster scale follows the item's collider scale, or 1 without one; a missing Item
            // gives owner -1.
            BerserkClusters.Schedule(true, __instance.GetComponent<FixTransform>().position, item != null ? item.OwnerId : -1, body != null ? body.Scale : Fix.One);
        }
    }

    [HarmonyPatch(typeof(GrenadeExplode), "Detonate")]
    internal static class Patch_Grenade_Cluster
    {
        private static void Postfix(GrenadeExplode __instance)
        {
            if (BloodItemMark.Live == 0) return;
            BloodItemMark mark = __instance.GetComponent<BloodItemMark>();
            if (mark == null || mark.Mini) return;
            Item item = __instance.GetComponent<Item>();
            IPhysicsCollider body = __instance.GetComponent<IPhysicsCollider>();
            // false marks a grenade cluster, true a mine one.
            BerserkClusters.Schedule(false, __instance.GetComponent<FixTransform>().position, item != null ? item.OwnerId : -1, body != null ? body.Scale : Fix.One);
        }
    }
}

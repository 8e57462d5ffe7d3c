using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Marks an arrow shot by a berserk player as poisoned. A poisoned arrow that strikes a player leaves a poison
    /// cloud there, owned by the arrow's owner, and is poisoned no more.
    /// </summary>
    internal sealed class PoisonArrow : MonoBehaviour
    {
    }

    [HarmonyPatch(typeof(PlayerCollision), "KillPlayerOnCollision")]
    internal static class Patch_PlayerCollision_PoisonArrow
    {
        private static void Postfix(CollisionInformation collision)
        {
            FixTransform ft = collision.colliderPP.fixTrans;
            PoisonArrow poison = ft != null && !ft.IsDestroyed ? ft.GetComponent<PoisonArrow>() : null;
            if (poison == null) return;
            Item item = ft.GetComponent<Item>();
            SelfStabManager.AddPoisonCloud(ft.position, item != null ? item.OwnerId : -1);
            Object.Destroy(poison);
        }
    }
}

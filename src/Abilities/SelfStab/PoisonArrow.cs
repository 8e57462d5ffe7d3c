using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Marks an arrow shot by a berserk player as poisoned.
    /// </summary>
    internal sealed class PoisonArrow : MonoBehaviour
    {
    }
}

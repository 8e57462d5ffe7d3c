using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Put on a berserk player's roll by Patch_Roll_Invulnerable. Valid while the roll's owner is berserk: the water
    /// handling (BerserkMode.cs) then ends the roll instead of letting it be destroyed.
    /// </summary>
    internal sealed class RollSafety : MonoBehaviour
    {
        public bool Valid;
    }
}

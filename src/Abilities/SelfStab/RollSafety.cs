using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class RollSafety : MonoBehaviour
    {
        public bool Valid;
    }
}

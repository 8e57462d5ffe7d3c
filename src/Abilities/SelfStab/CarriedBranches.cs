using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// The extra preview objects (thorns, gashes) added to a held spike.
    /// </summary>
    internal sealed class CarriedBranches
    {
        public readonly List<GameObject> Dummies = new List<GameObject>();
    }
}

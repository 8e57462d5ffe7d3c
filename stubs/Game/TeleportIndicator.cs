// Stand-in for the game's TeleportIndicator (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Marks where the next teleport goes; drawn teleportRadius * scale big.</summary>
public partial class TeleportIndicator : MonoBehaviour
{
    public Fix teleportRadius = Fix.One;
    public Fix scale = Fix.One;
    /// <summary>Set once the caster has gone there: the indicator goes at the end of the step.</summary>
    public bool used;

    public bool IsDestroyed => this == null;

    public void LateUpdateSim() { if (used) Updater.DestroyFix(gameObject); }

    public void SetScale(Fix scale)
    {
        this.scale = scale;
        var ft = GetComponent<FixTransform>();
        if (ft != null) ft.Scale = scale;
    }
}

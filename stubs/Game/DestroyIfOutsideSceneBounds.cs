// Stand-in for the game's DestroyIfOutsideSceneBounds (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>Destroys its object once it is out of the scene: outside the camera's bounds or below the water line.</summary>
public partial class DestroyIfOutsideSceneBounds : MonoBehaviour
{
    public FixTransform fixTrans;

    public void UpdateSim()
    {
        if (fixTrans == null) fixTrans = GetComponent<FixTransform>();
        if (fixTrans == null) return;
        Vec2 p = fixTrans.position;
        if (p.y < SceneBounds.WaterHeight || SceneBounds.IsOutside(p)) Updater.DestroyFix(gameObject);
    }
}

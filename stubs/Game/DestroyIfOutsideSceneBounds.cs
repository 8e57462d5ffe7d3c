// Stand-in for the game's DestroyIfOutsideSceneBounds (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>Destroys its object once it is out of the scene: outside the camera's bounds or below the water line.</summary>
public partial class DestroyIfOutsideSceneBounds : MonoBehaviour
{
    public FixTransform fixTrans;

    public void UpdateSim()
    {
        if (fixTrans == null) fixTrans = GetComponent<FixTransform>();
        if (fixTrans != null && (fixTrans.position.y < SceneBounds.WaterHeight || SceneBounds.IsOutside(fixTrans.position))) Updater.DestroyFix(gameObject);
    }
}

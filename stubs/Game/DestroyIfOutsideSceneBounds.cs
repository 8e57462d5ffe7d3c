// Stand-in for the game's DestroyIfOutsideSceneBounds (the game can't be had here): only what the plug-in calls.
using UnityEngine;

public partial class DestroyIfOutsideSceneBounds : MonoBehaviour
{
    public FixTransform fixTrans;

    public void UpdateSim()
    {
        if (fixTrans == null) fixTrans = GetComponent<FixTransform>();
        if (fixTrans != null && SceneBounds.IsOutside(fixTrans.position)) Updater.DestroyFix(gameObject);
    }
}

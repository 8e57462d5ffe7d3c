// Stand-in for the game's KillZone (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Water / deadly area: kills players that touch it and destroys other objects falling in.</summary>
public partial class KillZone : MonoBehaviour
{
    public GameObject splashPrefab;
    /// <summary>Where splashes were made (newest last).</summary>
    public List<Vector2> splashes = new List<Vector2>();

    public void OnCollide(CollisionInformation collision)
    {
        var ft = collision.colliderPP.fixTrans;
        if (ft == null || ft.IsDestroyed) return;
        SpawnWaterSplash((Vector2)ft.position);
        var pc = ft.GetComponent<PlayerCollision>();
        if (pc != null) { pc.killPlayer(-1, false, true, CauseOfDeath.Drowned); return; }
        if (ft.GetComponent<StickyRoundedRectangle>() == null) Updater.DestroyFix(ft.gameObject);
    }

    public void SpawnWaterSplash(Vector2 position)
    {
        splashes.Add(position);
        if (splashPrefab != null) Object.Instantiate(splashPrefab, new Vector3(position.x, position.y, 0f), Quaternion.identity);
    }
}

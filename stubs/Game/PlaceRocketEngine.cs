// Stand-in for the game's PlaceRocketEngine ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Places a running RocketEngine on the platform under the caster.</summary>
public partial class PlaceRocketEngine : AbilityMonoBehaviour
{
    public RocketEngine enginePrefab;
    public Fix reach = (Fix)2;

    public override void Cast(PlayerInfo info)
    {
        Place(info.playerId);
    }

    /// <summary>Returns the placed engine's GameObject (null when there is no platform under the player).</summary>
    public GameObject Place(int playerId)
    {
        var player = PlayerHandler.Get().GetPlayer(playerId);
        if (enginePrefab == null || player == null) return null;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(player.Position, Vec2.down, reach);
        var rr = hit ? hit.pp.monobehaviourCollider as DPhysicsRoundedRect : null;
        var srr = rr != null ? rr.GetComponent<StickyRoundedRectangle>() : null;
        if (srr == null) return null;
        var engine = FixTransform.InstantiateFixed(enginePrefab, hit.nearPos);
        engine.Attach(srr, hit.nearPos, playerId);
        return engine.gameObject;
    }
}

// Stand-in for the game's Spike ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>The spike: raises a SpikeAttack out of the platform under the caster and lets it sink after stayTime.</summary>
public partial class Spike : AbilityMonoBehaviour
{
    public SpikeAttack spikePrefab;
    public SpikeAttack currentSpike;
    public PlayerInfo playerInfo = new PlayerInfo();
    public PlayerBody body;
    public DPhysicsRoundedRect groundRect;
    /// <summary>The caster's hitbox (its Scale is the caster's size).</summary>
    public DPhysicsBox hitBox;
    /// <summary>How far from the surface the spike's base sits.</summary>
    public Fix surfaceOffset = Fix.Zero;
    public Fix reach = (Fix)2;
    public Fix stayTime = (Fix)0.5;
    public Fix timeSinceCast;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        body = info.slimeController != null ? info.slimeController.body : null;
        if (hitBox == null)
        {
            hitBox = GetComponent<DPhysicsBox>() ?? gameObject.AddComponent<DPhysicsBox>();
            hitBox.enabled = false;
        }
        var p = PlayerOf(info);
        hitBox.Scale = p != null ? p.Scale : Fix.One;
        CastSpike();
    }

    public void CastSpike()
    {
        if (body == null || spikePrefab == null) return;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(body.position, Vec2.down, reach);
        groundRect = hit ? hit.pp.monobehaviourCollider as DPhysicsRoundedRect : null;
        var ground = groundRect != null ? groundRect.GetComponent<StickyRoundedRectangle>() : null;
        if (ground == null) return;
        currentSpike = FixTransform.InstantiateFixed(spikePrefab, hit.nearPos);
        currentSpike.ownerId = playerInfo.playerId;
        currentSpike.Initialize(hit.nearPos, surfaceOffset, ground, hitBox.Scale, true, false);
        timeSinceCast = Fix.Zero;
    }

    public void UpdateSim(Fix simDeltaTime)
    {
        if (currentSpike == null || currentSpike.IsDestroyed) return;
        timeSinceCast += GameTime.FixedDeltaTime(playerInfo.playerId, simDeltaTime);
        if (timeSinceCast >= stayTime) currentSpike.sinking = true;
    }
}

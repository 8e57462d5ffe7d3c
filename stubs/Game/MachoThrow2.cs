// Stand-in for the game's MachoThrow2 ability, the boulder throw (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>
/// The boulder throw: shrinks the platform under the caster (shrinkPlatform), lifts a boulder from it
/// (SpawnBoulder) and carries it over its head (the slime uses MachoMove meanwhile); letting go of the button
/// throws it along the aim (Fire; a quick throw if let go within quickThrowTime). Thrown boulders are kept in ringBuffer.
/// </summary>
public partial class MachoThrow2 : AbilityMonoBehaviour
{
    public Boulder boulderPrefab;
    public Fix scaleReductionOnGroundPlatform = (Fix)0.1;
    public Fix throwSpeed = (Fix)25;
    public Fix quickThrowTime = (Fix)0.2;
    public PlayerInfo playerInfo = new PlayerInfo();
    public Boulder heldBoulder;
    public RingBufferSimple<Boulder> ringBuffer = new RingBufferSimple<Boulder>(4);
    public Fix holdTime;
    public bool holding;
    public int boulderCount;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        shrinkPlatform();
        SpawnBoulder();
        holdTime = Fix.Zero;
        holding = heldBoulder != null;
        var phys = info.slimeController != null ? info.slimeController.playerPhysics : null;
        if (phys != null && holding) phys.isMacho = true;
    }

    private Vec2 HeldAt() => CasterPosition(playerInfo) + Vec2.up * (Fix)1.5;

    public void SpawnBoulder()
    {
        if (boulderPrefab == null) return;
        heldBoulder = FixTransform.InstantiateFixed(boulderPrefab, HeldAt());
        heldBoulder.HierarchyNumber = ++boulderCount;
        if (heldBoulder.hitbox == null) heldBoulder.hitbox = heldBoulder.GetComponent<DPhysicsBox>();
    }

    public void UpdateSim()
    {
        if (!holding) return;
        if (heldBoulder == null || heldBoulder.IsDestroyed) { holding = false; EndMacho(); return; }
        holdTime += GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        var body = heldBoulder.GetComponent<BoplBody>();
        if (body != null) { body.position = HeldAt(); body.velocity = Vec2.zero; }
        if (!ButtonHeld(playerInfo)) Fire(holdTime < quickThrowTime);
    }

    public void Fire(bool quickThrow)
    {
        if (heldBoulder == null || heldBoulder.IsDestroyed) return;
        Vec2 v = Aim(playerInfo) * throwSpeed;
        if (heldBoulder.hitbox != null) heldBoulder.hitbox.velocity = v;
        else { var b = heldBoulder.GetComponent<BoplBody>(); if (b != null) b.velocity = v; }
        ringBuffer.Add(heldBoulder);
        heldBoulder = null;
        holding = false;
        EndMacho();
    }

    private void EndMacho()
    {
        var phys = playerInfo.slimeController != null ? playerInfo.slimeController.playerPhysics : null;
        if (phys != null) phys.isMacho = false;
    }

    /// <summary>The platform the caster stands on loses scaleReductionOnGroundPlatform of its scale (not below 0.2).</summary>
    public void shrinkPlatform()
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(CasterPosition(playerInfo), Vec2.down, (Fix)2);
        var rr = hit ? hit.pp.monobehaviourCollider as DPhysicsRoundedRect : null;
        if (rr == null || rr.GetComponent<StickyRoundedRectangle>() == null) return;
        rr.Scale = Fix.Max((Fix)0.2, rr.Scale - scaleReductionOnGroundPlatform);
    }
}

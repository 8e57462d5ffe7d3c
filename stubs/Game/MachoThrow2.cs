// Stand-in for the game's MachoThrow2 ability, the boulder throw (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>
/// The boulder throw: shrinks the platform under the caster (shrinkPlatform); held past quickThrowTime, it lifts a
/// boulder from it (SpawnBoulder) and carries it over its head (the slime uses MachoMove meanwhile) until the button
/// is let go; then Fire throws it along the aim. Let go sooner, Fire throws a boulder straight off the platform (a
/// quick throw). Thrown boulders are kept in ringBuffer.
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
    public bool casting;
    public int boulderCount;

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        shrinkPlatform();
        heldBoulder = null;
        holdTime = Fix.Zero;
        casting = true;
    }

    private Vec2 HeldAt() => CasterPosition(playerInfo) + Vec2.up * (Fix)1.5;

    public void SpawnBoulder()
    {
        if (boulderPrefab == null) return;
        heldBoulder = NewBoulder();
        var phys = playerInfo.slimeController != null ? playerInfo.slimeController.playerPhysics : null;
        if (phys != null) phys.isMacho = true;
    }

    private Boulder NewBoulder()
    {
        var boulder = FixTransform.InstantiateFixed(boulderPrefab, HeldAt());
        boulder.HierarchyNumber = ++boulderCount;
        if (boulder.hitbox == null) boulder.hitbox = boulder.GetComponent<DPhysicsBox>();
        return boulder;
    }

    public void UpdateSim()
    {
        if (!casting) return;
        holdTime += GameTime.FixedDeltaTime(playerInfo.playerId, Updater.simDeltaTime);
        if (heldBoulder == null)
        {
            if (!ButtonHeld(playerInfo)) Fire(true);
            else if (holdTime >= quickThrowTime) SpawnBoulder();
            return;
        }
        if (heldBoulder.IsDestroyed) { casting = false; EndMacho(); return; }
        var body = heldBoulder.GetComponent<BoplBody>();
        if (body != null) { body.position = HeldAt(); body.velocity = Vec2.zero; }
        if (!ButtonHeld(playerInfo)) Fire(false);
    }

    public void Fire(bool quickThrow)
    {
        casting = false;
        EndMacho();
        Boulder boulder = quickThrow && boulderPrefab != null ? NewBoulder() : heldBoulder;
        heldBoulder = null;
        if (boulder == null || boulder.IsDestroyed) return;
        Vec2 v = Aim(playerInfo) * throwSpeed;
        if (boulder.hitbox != null) boulder.hitbox.velocity = v;
        else { var b = boulder.GetComponent<BoplBody>(); if (b != null) b.velocity = v; }
        ringBuffer.Add(boulder);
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

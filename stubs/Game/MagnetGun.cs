// Stand-in for the game's MagnetGun ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The magnet gun, held by the slime while its button is held: UpdateSim pulls things along the aim, locks the
/// first one that comes within pickupRadius of the fire point (a body, a player or a black hole) and carries it;
/// letting go of the button shoots what is held (Shoot) and ends the ability.
/// </summary>
public partial class MagnetGun : AbilityMonoBehaviour, IAbilityComponent
{
    public enum MagnetState { Idle, Pulling, Debris }
    public enum HeldItemType { None, Item, Player, BlackHole }

    public Fix angVelOnLockedItem = (Fix)2;
    public Fix closePullStrMul = (Fix)2;
    public Fix FastPullSqrRadius = (Fix)4;
    public Fix FireBlackHoleForce = (Fix)15;
    public Fix FireBoulderForce = (Fix)30;
    public Fix FireForce = (Fix)25;
    public Fix FireForceMines = (Fix)25;
    public Fix FireMissileForce = (Fix)30;
    public Fix fireRagdollDuration = Fix.One;
    public Fix FireRagdollForce = (Fix)30;
    public Fix FireRockForce = (Fix)30;
    public Fix heldPosLerpFactor01 = Fix.Half;
    public Behaviour hurtbox;
    public Fix maxLockDist = (Fix)3;
    public LayerMask onlyPickup = -1;
    public LayerMask onlyPull = -1;
    public Fix pickupRadius = Fix.One;
    public Fix playerPullStr = (Fix)10;
    public Fix projectilePullStr = (Fix)20;
    public Fix pullStr = (Fix)15;
    public AnimationCurveFixed pullStrMultiplierCurve = new AnimationCurveFixed();
    public Fix pullWidth = Fix.One;
    public Fix smallRagdollDuration = Fix.Half;

    public PlayerInfo playerInfo = new PlayerInfo();
    public MagnetState state = MagnetState.Idle;
    public HeldItemType heldItemState = HeldItemType.None;
    public BoplBody heldItem;
    public SlimeController heldItemSlimeController;
    public BlackHole heldBlackHole;
    public Vec2 heldPosition;
    public Vec2 inputVector = Vec2.right;
    public PlayerBody body;
    public bool active;
    private PhysicsParent[] buffer = new PhysicsParent[16];

    public override void Cast(PlayerInfo info)
    {
        playerInfo = info;
        body = info.slimeController != null ? info.slimeController.body : null;
        OnEnterAbility();
    }

    public void OnEnterAbility()
    {
        active = true;
        state = MagnetState.Pulling;
        heldItemState = HeldItemType.None;
        heldItem = null; heldItemSlimeController = null; heldBlackHole = null;
    }

    public Vec2 CurrentFirePoint()
        => (body != null ? body.position : Ft.position) + Vec2.NormalizedSafe(inputVector) * Fix.One;

    public void UpdateSim(Fix simDeltaTime)
    {
        if (!active) return;
        Vec2 aim = Aim(playerInfo);
        inputVector = aim;
        Vec2 fire = CurrentFirePoint();
        heldPosition = fire + aim * Fix.Half;
        if (!ButtonHeld(playerInfo))
        {
            if (heldItemState != HeldItemType.None) Shoot(aim);
            ExitAbility(default);
            return;
        }
        if (heldItemState == HeldItemType.None) Pull(fire, aim, simDeltaTime);
        if (heldItem != null && !heldItem.IsDestroyed)
        {
            heldItem.Hold(2L, this, true);
            heldItem.position = Vec2.Lerp(heldItem.position, heldPosition, heldPosLerpFactor01);
            heldItem.angularVelocity = angVelOnLockedItem;
        }
        if (heldItemSlimeController != null && !heldItemSlimeController.IsDestroyed && heldItemSlimeController.body != null)
            heldItemSlimeController.body.position = Vec2.Lerp(heldItemSlimeController.body.position, heldPosition, heldPosLerpFactor01);
    }

    private void Pull(Vec2 fire, Vec2 aim, Fix dt)
    {
        var det = DetPhysics.Get();
        Fix mul = pullStrMultiplierCurve.Evaluate(Fix.Half);
        foreach (var b in Object.FindObjectsOfType<BoplBody>())
        {
            if (b.gameObject == gameObject || b.GetComponent<StickyRoundedRectangle>() != null) continue;
            Vec2 d = fire - b.position;
            if (Vec2.Dot(-d, aim) < Fix.Zero || Vec2.SqrMagnitude(d) > (Fix)400) continue;
            Fix str = Vec2.SqrMagnitude(d) < FastPullSqrRadius ? pullStr * closePullStrMul : pullStr;
            b.velocity = b.velocity + Vec2.NormalizedSafe(d) * (str * mul * dt);
        }
        int n = det.CircleCastAll(fire, pickupRadius, onlyPickup, ref buffer);
        for (int i = 0; i < n; i++)
        {
            var ft = buffer[i].fixTrans;
            if (ft == null || ft.IsDestroyed || ft.gameObject == gameObject) continue;
            var slime = ft.GetComponent<SlimeController>();
            if (slime != null && slime.GetPlayerId() == playerInfo.playerId) continue;
            if (ft.GetComponent<StickyRoundedRectangle>() != null) continue;
            if (slime != null) { heldItemSlimeController = slime; heldItemState = HeldItemType.Player; slime.MagnetSteal(this); }
            else if (ft.GetComponent<BlackHole>() != null) { heldBlackHole = ft.GetComponent<BlackHole>(); heldItemState = HeldItemType.BlackHole; }
            else if (ft.GetComponent<BoplBody>() != null) { heldItem = ft.GetComponent<BoplBody>(); heldItemState = HeldItemType.Item; heldItem.Hold(2L, this, true); }
            else continue;
            state = MagnetState.Idle;
            return;
        }
    }

    /// <summary>Throws what is held along dir, with the force for its kind.</summary>
    public void Shoot(Vec2 dir)
    {
        dir = Vec2.NormalizedSafe(dir);
        if (heldItem != null && !heldItem.IsDestroyed)
        {
            Fix force = heldItem.GetComponent<Missile>() != null ? FireMissileForce
                : heldItem.GetComponent<Mine>() != null ? FireForceMines
                : heldItem.GetComponent<Boulder>() != null ? FireBoulderForce : FireForce;
            heldItem.holdFrames = 0;
            heldItem.magnetGunHolder = null;
            heldItem.velocity = dir * force;
        }
        if (heldBlackHole != null)
        {
            var b = heldBlackHole.GetComponent<BoplBody>();
            if (b != null) b.velocity = dir * FireBlackHoleForce;
        }
        if (heldItemSlimeController != null && !heldItemSlimeController.IsDestroyed)
            heldItemSlimeController.ApplyRagDoll(fireRagdollDuration, dir * FireRagdollForce, true, true);
        heldItem = null; heldItemSlimeController = null; heldBlackHole = null;
        heldItemState = HeldItemType.None;
        state = MagnetState.Idle;
    }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        active = false;
        state = MagnetState.Idle;
        heldItemState = HeldItemType.None;
        heldItem = null; heldItemSlimeController = null; heldBlackHole = null;
    }
}

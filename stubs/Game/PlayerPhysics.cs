// Stand-in for the game's PlayerPhysics (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// Player movement. SlimeController.OldUpdate calls UpdatePhysics each step with the player's input: on the ground
/// Move (or MachoMove) and Jump, in the air AirealMovement; then the body moves and lands on platforms.
/// Speed/accel/airAccel/jumpStrength are read inside those four methods.
/// </summary>
public partial class PlayerPhysics : MonoBehaviour
{
    public Fix Speed = (Fix)12;
    public Fix accel = (Fix)80;
    public Fix airAccel = (Fix)40;
    public Fix jumpStrength = (Fix)20;
    public Fix gravity_modifier = Fix.One;
    public Fix radius = Fix.Half;
    public bool skipNextUpdate;
    public bool isMacho;
    public PlayerBody body;
    public IPlayerIdHolder playerIdHolder;

    public bool grounded;
    /// <summary>This step's horizontal input (-1..1), jump input and time.</summary>
    public Fix moveInput;
    public bool jumpInput;
    public Fix stepTime;

    public bool IsGrounded() => grounded;

    public void UnGround(bool a, bool b) { grounded = false; }

    public void UpdatePhysics(Player.InputProfile input, Fix dt)
    {
        if (body == null) body = GetComponent<PlayerBody>();
        if (skipNextUpdate) { skipNextUpdate = false; return; }
        stepTime = dt;
        moveInput = input != null ? Fix.Clamp(input.joystick.x, -Fix.One, Fix.One) : Fix.Zero;
        jumpInput = input != null && (input.jumpButton_IS_DOWN || input.jumpButton_DOWN_THIS_FRAME);
        if (grounded)
        {
            if (isMacho) MachoMove(); else Move();
            if (jumpInput) Jump();
        }
        else AirealMovement();

        body.position = body.position + (body.selfImposedVelocity + body.externalVelocity) * dt;
        body.externalVelocity = body.externalVelocity * Fix.Max(Fix.Zero, Fix.One - (Fix)3 * dt);
        VelocityBasedRaycasts(true, (Fix)0.0001);
    }

    private static Fix Toward(Fix v, Fix target, Fix step)
        => v < target ? Fix.Min(v + step, target) : Fix.Max(v - step, target);

    public void Move()
    {
        Vec2 v = body.selfImposedVelocity;
        body.selfImposedVelocity = new Vec2(Toward(v.x, moveInput * Speed, accel * stepTime), Fix.Zero);
    }

    /// <summary>Movement while holding a boulder: half the speed.</summary>
    public void MachoMove()
    {
        Vec2 v = body.selfImposedVelocity;
        body.selfImposedVelocity = new Vec2(Toward(v.x, moveInput * Speed * Fix.Half, accel * stepTime), Fix.Zero);
    }

    public void AirealMovement()
    {
        Vec2 v = body.selfImposedVelocity;
        body.selfImposedVelocity = new Vec2(Toward(v.x, moveInput * Speed, airAccel * stepTime),
            v.y - Constants.Gravity * gravity_modifier * stepTime);
    }

    public void Jump()
    {
        body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, jumpStrength);
        UnGround(true, true);
    }

    /// <summary>Ground check below the body: lands it on a platform it is falling onto (or standing on).</summary>
    public void VelocityBasedRaycasts(bool a, Fix b)
    {
        Fix vy = body.selfImposedVelocity.y + body.externalVelocity.y;
        if (vy > Fix.Zero) { grounded = false; return; }
        Fix reach = radius + b + Fix.Max(Fix.Zero, -vy * stepTime) + (Fix)0.05;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(body.position, Vec2.down, reach);
        grounded = hit;
        if (!grounded) return;
        body.position = new Vec2(body.position.x, hit.nearPos.y + radius);
        body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, Fix.Zero);
        if (body.externalVelocity.y < Fix.Zero) body.externalVelocity = new Vec2(body.externalVelocity.x, Fix.Zero);
    }
}

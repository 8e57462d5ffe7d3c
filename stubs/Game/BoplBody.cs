// Stand-in for the game's physics body (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>A simple rigid body on a FixTransform: velocity, gravity, spin; can be held by a magnet gun.</summary>
public partial class BoplBody : MonoBehaviour
{
    public Vec2 velocity;
    public Fix angularVelocity;
    public Vec2 StartVelocity;
    public Fix mass = Fix.One;
    public Fix gravityScale = Fix.One;
    public bool started;
    public long holdFrames;
    public MagnetGun magnetGunHolder;

    public bool IsDestroyed => this == null;

    private FixTransform Ft => GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();

    public Vec2 position { get { return Ft.position; } set { Ft.position = value; } }
    public Fix rotation { get { return Ft.rotation; } set { Ft.rotation = value; } }
    public Vec2 up { get { return Ft.up; } set { Ft.up = value; } }

    /// <summary>Scale of the body: the transform and every collider on it.</summary>
    public Fix Scale
    {
        get { return Ft.Scale; }
        set
        {
            Ft.Scale = value;
            foreach (var c in GetComponents<PhysicsColliderBase>()) c.Scale = value;
        }
    }

    /// <summary>With no mode, an instant change of speed (an impulse); a steady push names ForceMode2D.Force.</summary>
    public void AddForce(Vec2 force, ForceMode2D mode = ForceMode2D.Impulse)
    {
        Vec2 dv = force / mass;
        velocity = velocity + (mode == ForceMode2D.Impulse ? dv : dv * GameTime.FixedTimeStep);
    }

    public void AddForceAtPosition(Vec2 force, Vec2 position, ForceMode2D mode)
    {
        AddForce(force, mode);
        Vec2 arm = position - this.position;
        Fix torque = arm.x * force.y - arm.y * force.x;
        angularVelocity = angularVelocity + (mode == ForceMode2D.Impulse ? torque / mass : torque / mass * GameTime.FixedTimeStep);
    }

    public void Hold(long framesToHold, MagnetGun holder, bool b)
    {
        holdFrames = framesToHold;
        magnetGunHolder = holder;
    }

    public bool IsBeingHeld() => holdFrames > 0;

    /// <summary>One simulation step: start velocity on the first step, then gravity and motion (held bodies stay put).</summary>
    public void UpdateSim(Fix simDeltaTime)
    {
        if (!started) { started = true; if (StartVelocity != Vec2.zero) velocity = StartVelocity; }
        if (holdFrames > 0)
        {
            if (--holdFrames == 0) magnetGunHolder = null;
            return;
        }
        velocity = velocity + Vec2.down * (Constants.Gravity * gravityScale * simDeltaTime);
        position = position + velocity * simDeltaTime;
        if (angularVelocity != Fix.Zero) rotation = rotation + angularVelocity * simDeltaTime;
    }
}

// Stand-in for the game's Updater (the game can't be had here): only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using BoplFixedMath;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Runs the deterministic simulation. One TickSimulation step: SimulationTicks++, then
/// 1. OldUpdate(dt) on every live SlimeController (cooldowns, input, movement, casting),
/// 2. UpdateSim / UpdateSim(dt) on every other live game component that has it (abilities, projectiles, bodies...),
/// 3. the collision pass (DetPhysics.CollideAll: OnCollide(CollisionInformation) on touching objects),
/// 4. LateUpdateSim / LateUpdateSim(dt) on every live game component that has it.
/// </summary>
public partial class Updater : MonoBehaviour
{
    public static int SimulationTicks;
    /// <summary>The step being simulated (for UpdateSim methods without a time parameter).</summary>
    public static Fix simDeltaTime = GameTime.FixedTimeStep;

    private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

    public static void TickSimulation(Fix deltaTime)
    {
        SimulationTicks++;
        simDeltaTime = deltaTime;
        var live = new List<MonoBehaviour>();
        foreach (var m in Object.FindObjectsOfType<MonoBehaviour>())
            if (m != null && m.enabled && m.GetType().Assembly == typeof(Updater).Assembly) live.Add(m);

        foreach (var m in live)
            if (m is SlimeController s && s != null && s.gameObject.activeInHierarchy) s.OldUpdate(deltaTime);
        foreach (var m in live) Run(m, "UpdateSim", deltaTime);
        DetPhysics.Get().CollideAll();
        foreach (var m in live) Run(m, "LateUpdateSim", deltaTime);
    }

    /// <summary>Clears per-level simulation state before a level loads.</summary>
    public static void PreLevelLoad()
    {
        SimulationTicks = 0;
        GameTime.timeStopped = false;
    }

    public static void DestroyFix(GameObject go)
    {
        if (go != null) Object.Destroy(go);
    }

    private static void Run(MonoBehaviour m, string name, Fix dt)
    {
        if (m == null || !m.enabled || !m.gameObject.activeInHierarchy) return;
        Type t = m.GetType();
        if (!methods.TryGetValue((t, name), out MethodInfo mi))
        {
            mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            methods[(t, name)] = mi;
        }
        if (mi == null) return;
        Invoke(mi, m, mi.GetParameters().Length == 1 ? new object[] { dt } : null);
    }

    /// <summary>Reflection call that throws the method's own exception, not the reflection wrapper.</summary>
    public static object Invoke(MethodInfo mi, object target, object[] args)
    {
        try { return mi.Invoke(target, args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }
}

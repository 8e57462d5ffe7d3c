// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and ScriptableObject (the engine can't be had here): only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                if (!go.destroying) Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb) mb.Teardown();
            go.components.Remove(this);
            base.DestroyNow();
        }

        internal void MarkDestroyed() => base.DestroyNow();
    }

    public partial class Behaviour : Component
    {
        private bool enabledRaw = true;

        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value) return;
                enabledRaw = value;
                if (this is MonoBehaviour mb) mb.Refresh();
            }
        }

        public bool isActiveAndEnabled => enabledRaw && go != null && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, running;

        // Runs Awake once the object is active in the hierarchy, then OnEnable/OnDisable as the state changes.
        internal void Refresh()
        {
            if (destroyed || ReferenceEquals(go, null)) return;
            if (!awoken && go.activeInHierarchy)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed) return;
            }
            bool should = awoken && enabled && go.activeInHierarchy && !go.destroying;
            if (should && !running)
            {
                running = true;
                Messages.Send(this, "OnEnable");
            }
            else if (!should && running)
            {
                running = false;
                Messages.Send(this, "OnDisable");
            }
        }

        internal void Teardown()
        {
            if (running)
            {
                running = false;
                Messages.Send(this, "OnDisable");
            }
            if (awoken) Messages.Send(this, "OnDestroy");
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    // Finds Unity's magic methods (private or public, anywhere in the class chain) by name and calls them;
    // an exception is logged and the loop goes on, as in Unity.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo mi)) return mi;
            for (Type t = type; mi == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Cache[(type, name)] = mi;
            return mi;
        }

        internal static void Send(Object target, string name)
        {
            MethodInfo mi = Find(target.GetType(), name);
            if (mi == null) return;
            // If Start is declared to return IEnumerator, this call only creates the enumerator
            // and drops it, so none of that method's body runs here, unlike Unity, which runs such
            // a Start as a coroutine.
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException e) { EngineLoop.Report(e.InnerException ?? e); }
        }
    }
}

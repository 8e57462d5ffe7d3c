// Stand-in for Unity's player loop (the engine can't be had here): a frame step the host drives. Not a Unity API.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private static readonly List<Object> pending = new List<Object>();

        /// <summary>Exceptions thrown by Awake/Start/Update/... (Unity logs them and goes on; so does this).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void DeferDestroy(Object obj)
        {
            if (!pending.Contains(obj)) pending.Add(obj);
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogError(e);
        }

        /// <summary>One frame: advances Time, runs Start (once), Update, LateUpdate on active+enabled behaviours,
        /// then the destroys asked for during the frame. The mouse scroll delta is cleared after the frame.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var snapshot = Object.AllLive<MonoBehaviour>();
            foreach (MonoBehaviour b in snapshot)
                if (b.running && !b.started && !b.destroyed)
                {
                    b.started = true;
                    Messages.Send(b, "Start");
                }
            foreach (MonoBehaviour b in snapshot)
                if (b.running && !b.destroyed) Messages.Send(b, "Update");
            foreach (MonoBehaviour b in snapshot)
                if (b.running && !b.destroyed) Messages.Send(b, "LateUpdate");
            FlushDestroys();
            if (InputSystem.Mouse.current != null) InputSystem.Mouse.current.scroll.Value = Vector2.zero;
        }

        private static void FlushDestroys()
        {
            Object[] list = pending.ToArray();
            pending.Clear();
            foreach (Object o in list) Object.DestroyImmediate(o);
        }

        /// <summary>Loads a scene: destroys every game object not kept by DontDestroyOnLoad, then raises
        /// SceneManager.sceneLoaded(scene, LoadSceneMode.Single).</summary>
        public static void LoadScene(string name)
        {
            FlushDestroys();
            foreach (GameObject go in Object.AllLive<GameObject>())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) go.DestroyNow();
            SceneManager.RaiseSceneLoaded(new Scene(name), LoadSceneMode.Single);
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public static partial class Debug
    {
        public static void LogError(object message) => Console.Out.WriteLine("Error: " + message);
    }

    // Named by `using Random = UnityEngine.Random;`; none of its members is used.
    public static partial class Random
    {
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>().ToArray();
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first live, enabled camera on an active object (the host creates one).</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.AllLive<Camera>())
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }
}

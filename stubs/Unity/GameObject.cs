// Stand-in for UnityEngine's GameObject (the engine can't be had here): only what the plug-in calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfRaw = true;
        [NonSerialized] internal bool dontDestroyOnLoad;
        [NonSerialized] internal bool destroying;
        [NonSerialized] private Transform tr;

        public GameObject(string name) : this(name, typeof(Transform), false) { }

        public GameObject(string name, params Type[] components) : this(name, TransformType(components), false)
        {
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool unused)
        {
            this.name = name;
            tr = (Transform)AttachRaw(transformType);
        }

        private static Type TransformType(Type[] components)
        {
            foreach (Type t in components) if (typeof(Transform).IsAssignableFrom(t)) return t;
            return typeof(Transform);
        }

        public Transform transform => tr;
        /// <summary>
        /// Any integer is stored as the layer in this stub, while Unity logs an error when the
        /// layer is set to a value outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, unlike Unity, whose tag setter throws when
        /// the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfRaw;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfRaw) return false;
                Transform p = tr.parent;
                return ReferenceEquals(p, null) || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // A call on a destroyed object simply does nothing here, whereas Unity throws a
            // MissingReferenceException when a destroyed GameObject is used.
            if (activeSelfRaw == value || destroyed) return;
            activeSelfRaw = value;
            RefreshTree();
        }

        // Brings Awake/OnEnable/OnDisable of this object and its children up to date with the active flags.
        internal void RefreshTree()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) mb.Refresh();
            for (int i = 0; i < tr.childCount; i++) tr.GetChild(i).gameObject.RefreshTree();
        }

        // Creates a component on this object without running any of its messages.
        internal Component AttachRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(tr)) return tr;
                var nt = (Transform)AttachRaw(componentType);
                tr.MoveTo(nt);
                components.Remove(tr);
                tr.destroyed = true;
                Live.Remove(tr.id);
                tr = nt;
                return nt;
            }
            Component c = AttachRaw(componentType);
            if (c is MonoBehaviour mb) mb.Refresh();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }

        // Depth-first: this object, then each child in order.
        private bool Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (Component c in components)
                if (!c.destroyed && c is T t)
                {
                    list.Add(t);
                    if (firstOnly) return true;
                }
            for (int i = 0; i < tr.childCount; i++)
                if (tr.GetChild(i).gameObject.Collect(list, includeInactive, firstOnly)) return true;
            return false;
        }

        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            destroying = true;
            for (int i = tr.childCount - 1; i >= 0; i--) tr.GetChild(Math.Min(i, tr.childCount - 1)).gameObject.DestroyNow();
            Component[] all = components.ToArray();
            for (int i = all.Length - 1; i >= 0; i--)
                if (!(all[i] is Transform)) all[i].DestroyNow();
            tr.SetParentRaw(null);
            tr.MarkDestroyed();
            base.DestroyNow();
        }
    }
}

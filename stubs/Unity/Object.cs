// Stand-in for UnityEngine's Object (the engine can't be had here): only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object
    {
        // Every live object, in creation order (ids rise).
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        private static int nextId;

        [NonSerialized] internal int id;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string ownName = "";

        public Object() { Register(); }

        private void Register()
        {
            id = ++nextId;
            destroyed = false;
            Live.Add(id, this);
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : ownName;
            set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value; else ownName = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's rule: a destroyed object compares equal to null.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // By identity (so collections keep two destroyed objects apart); a destroyed object also equals null.
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;

        public override int GetHashCode() => id;

        // ---- destruction ----
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // As in Unity, always after the current frame (the host's simulation step is part of its frame).
            EngineLoop.DeferDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        // Marks the object dead and drops it from the live set; GameObject/Component extend this.
        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            Live.Remove(id);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---- finding ----
        internal static List<T> AllLive<T>()
        {
            var list = new List<T>();
            foreach (Object o in Live.Values) if (o is T t) list.Add(t);
            return list;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Live.Values)
            {
                if (!(o is T t)) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                list.Add(t);
            }
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object
            => (T)CloneObject(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)CloneObject(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, position, rotation);

        private static Object CloneObject(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                // An asset (material, texture, scriptable object...): a field-by-field copy.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                CopyFields(original, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), original.GetType());
                copy.ownName = original.ownName + "(Clone)";
                copy.OnCloned();
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(root, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component oc) CopyFields(oc, pair.Value, map, oc.GetType());
            clone.name = root.name + "(Clone)";

            Transform ct = clone.transform, ot = root.transform;
            if (pos.HasValue)
            {
                ct.SetParentRaw(parent);
                ct.position = pos.Value;
                ct.rotation = rot.Value;
            }
            else if (parent == null)
            {
                ct.position = ot.position;
                ct.rotation = ot.rotation;
            }
            else ct.SetParentRaw(parent);

            clone.RefreshTree();
            return original is Component c ? map[c] : clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType(), false);
            map[source] = go;
            go.activeSelfRaw = source.activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source.transform] = go.transform;
            source.transform.CopyLocalTo(go.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                map[c] = go.AttachRaw(c.GetType());
            }
            for (int i = 0; i < source.transform.childCount; i++)
                CloneTree(source.transform.GetChild(i).gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        // Copies every instance field except engine bookkeeping ([NonSerialized]); references to objects
        // inside the copied hierarchy are remapped to their clones, arrays and lists are copied.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are copied too unless they are marked NonSerialized, unlike
                    // Unity, whose Instantiate carries over only serialized fields (public or
                    // SerializeField) and leaves every other field as a newly created instance has
                    // it.
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue; // engine bookkeeping
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case UnityEngine.Events.UnityEvent e: return e.CloneRemapped(o => Remap(o, map));
                case Array a:
                {
                    var copy = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType && a.Rank == 1)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                }
                // Any other reference, such as an instance of a plain Serializable class or a
                // dictionary, ends up shared between original and clone in this stub; Unity gives
                // the clone its own copy of a Serializable class field and does not carry a
                // dictionary's contents over.
                default: return value;
            }
        }

        internal virtual void OnCloned() { }
    }
}

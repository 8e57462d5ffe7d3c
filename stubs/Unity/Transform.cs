// Stand-in for UnityEngine's Transform and RectTransform (the engine can't be had here): only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform parentRaw;
        [NonSerialized] private readonly List<Transform> children = new List<Transform>();
        [NonSerialized] private Vector3 localPos;
        [NonSerialized] private Quaternion localRot = Quaternion.identity;
        [NonSerialized] private Vector3 localScl = Vector3.one;

        // RectTransform derives its local position from anchors; a plain Transform stores it.
        internal virtual Vector3 GetLocalPosition() => localPos;
        internal virtual void SetLocalPosition(Vector3 v) => localPos = v;

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Transform parent { get => parentRaw; set => SetParent(value); }
        public Transform root => parentRaw == null ? this : parentRaw.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Iterates over a copy of the child list, so reparenting children inside a foreach skips
        /// none; Unity's enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>
        /// A transform with no parent always reports 0 here, and SetSiblingIndex ignores it; Unity
        /// orders root objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentRaw == null ? 0 : parentRaw.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentRaw == null) return;
            List<Transform> list = parentRaw.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        // ---- space conversion: local point -> parent space is localPosition + localRotation * (localScale * p) ----
        private Vector3 ToParent(Vector3 p) => localPosition + localRot * Vector3.Scale(localScl, p);

        private Vector3 FromParent(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRot) * (p - localPosition);
            return new Vector3(Div(q.x, localScl.x), Div(q.y, localScl.y), Div(q.z, localScl.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = ToParent(position);
            return parentRaw == null ? p : parentRaw.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
            => FromParent(parentRaw == null ? position : parentRaw.InverseTransformPoint(position));

        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 position
        {
            get => parentRaw == null ? localPosition : parentRaw.TransformPoint(localPosition);
            set => localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRaw == null ? localRot : parentRaw.rotation * localRot;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }

        public Vector3 lossyScale => parentRaw == null ? localScl : Vector3.Scale(parentRaw.lossyScale, localScl);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRot * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentRaw)) return;
            for (Transform t = parent; t != null; t = t.parentRaw)
                if (ReferenceEquals(t, this)) return; // would make a loop
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                position = pos;
                rotation = rot;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            gameObject.RefreshTree();
        }

        internal void SetParentRaw(Transform parent)
        {
            parentRaw?.children.Remove(this);
            parentRaw = parent;
            parent?.children.Add(this);
        }

        internal virtual void CopyLocalTo(Transform t)
        {
            t.localPos = localPos;
            t.localRot = localRot;
            t.localScl = localScl;
        }

        // Hands place, parent and children over to a replacement transform (AddComponent<RectTransform>).
        internal void MoveTo(Transform t)
        {
            Vector3 local = localPosition;
            t.localRot = localRot;
            t.localScl = localScl;
            Transform p = parentRaw;
            int index = GetSiblingIndex();
            SetParentRaw(null);
            t.SetParentRaw(p);
            t.SetSiblingIndex(index);
            t.localPosition = local;
            foreach (Transform c in children.ToArray()) { c.SetParentRaw(t); }
        }
    }

    public partial class RectTransform : Transform
    {
        private Vector2 anchoredPos;
        private Vector2 anchorMinRaw = new Vector2(0.5f, 0.5f), anchorMaxRaw = new Vector2(0.5f, 0.5f);
        private Vector2 pivotRaw = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaRaw = new Vector2(100f, 100f);
        private float z;

        public Vector2 anchoredPosition { get => anchoredPos; set => anchoredPos = value; }
        public Vector2 anchorMin { get => anchorMinRaw; set => anchorMinRaw = value; }
        public Vector2 anchorMax { get => anchorMaxRaw; set => anchorMaxRaw = value; }
        public Vector2 pivot { get => pivotRaw; set => pivotRaw = value; }
        public Vector2 sizeDelta { get => sizeDeltaRaw; set => sizeDeltaRaw = value; }

        // The parent's rect in the parent's local space (a plain parent has none).
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorMinPos { get { Rect r = ParentRect; return r.min + Vector2.Scale(r.size, anchorMinRaw); } }
        private Vector2 AnchorMaxPos { get { Rect r = ParentRect; return r.min + Vector2.Scale(r.size, anchorMaxRaw); } }

        // The pivot's reference point: between the anchors, weighted by the pivot.
        private Vector2 AnchorReference
        {
            get
            {
                Vector2 a = AnchorMinPos, b = AnchorMaxPos;
                return a + Vector2.Scale(b - a, pivotRaw);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = AnchorMaxPos - AnchorMinPos + sizeDeltaRaw;
                return new Rect(-pivotRaw.x * size.x, -pivotRaw.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPos - Vector2.Scale(sizeDeltaRaw, pivotRaw);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDeltaRaw -= offset;
                anchoredPos += Vector2.Scale(offset, Vector2.one - pivotRaw);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPos + Vector2.Scale(sizeDeltaRaw, Vector2.one - pivotRaw);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDeltaRaw += offset;
                anchoredPos += Vector2.Scale(offset, pivotRaw);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 p = AnchorReference + anchoredPos;
            return new Vector3(p.x, p.y, z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            anchoredPos = (Vector2)v - AnchorReference;
            z = v.z;
        }
    }
}

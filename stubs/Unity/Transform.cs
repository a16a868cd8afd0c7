// Stand-in for UnityEngine.Transform and RectTransform: hierarchy, sibling order and world math.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [System.NonSerialized] internal Transform parentT;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT ? parentT.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var was = gameObject.activeInHierarchy;
            Attach(p, worldPositionStays);
            Engine.Changed(gameObject, was);
        }

        internal void Attach(Transform p, bool stays)
        {
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!stays) return;
            position = pos;
            rotation = rot;
            var ps = p ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        /// <summary>
        /// A root object gets 0 here, and SetSiblingIndex leaves a root where it is. Unity orders
        /// root objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentT ? parentT.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int i)
        {
            if (!parentT) return;
            parentT.children.Remove(this);
            parentT.children.Insert(System.Math.Clamp(i, 0, parentT.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 position
        {
            get => parentT ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT ? parentT.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentT ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
        }

        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        /// <summary>
        /// Built from world position, rotation and lossy scale. Unity multiplies the parent
        /// matrices, which differs when non-uniform scale meets rotation.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            p = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT ? parentT.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT) p = parentT.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }
}

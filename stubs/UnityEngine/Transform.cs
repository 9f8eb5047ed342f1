// Stand-in for UnityEngine's Transform, written for this project: a parent/child hierarchy
// with local position, z rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        Vector3 ParentScale => parent == null ? Vector3.one : parent.lossyScale;
        public Vector3 lossyScale => Vector3.Scale(ParentScale, localScale);

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Euler(0, 0, value.z - parent.rotation.z);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                var v = Quaternion.Euler(0, 0, -parent.rotation.z) * (value - parent.position);
                var s = parent.lossyScale;
                localPosition = new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// In this stub anchoredPosition is simply localPosition and rect takes its size from
        /// sizeDelta alone, with no anchors; in Unity both depend on the anchors and on the
        /// parent's rect.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = value; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>The rect around a centred pivot.</summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }
}

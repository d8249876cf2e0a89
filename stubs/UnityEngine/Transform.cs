// Stand-in for Unity's Transform: place, turn and scale of a game object, and the children kept in order.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        Vector3 _position;
        Quaternion _rotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        /// <summary>
        /// worldPositionStays is ignored: positions are kept in world space, so the world position
        /// always stays, which Unity does only for true.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            _parent?.Children.Remove(this);
            _parent = value;
            value?.Children.Add(this);
        }

        public Transform root => _parent == null ? this : _parent.root;

        /// <summary>True for the parent itself too, as in Unity.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public bool hasChanged { get; set; }

        public Vector3 position
        {
            get => _position;
            // Children keep their own world positions when this moves, unlike Unity.
            set { _position = value; hasChanged = true; }
        }

        public Quaternion rotation
        {
            get => _rotation;
            set { _rotation = value; hasChanged = true; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 localPosition
        {
            // Only the parent's position counts here; its rotation and scale are not applied as in
            // Unity.
            get => _parent == null ? _position : _position - _parent.position;
            set => position = _parent == null ? value : _parent.position + value;
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 forward => _rotation * Vector3.forward;
        public Vector3 up => _rotation * Vector3.up;
        public Vector3 right => _rotation * Vector3.right;
    }

    public class RectTransform : Transform
    {
    }
}

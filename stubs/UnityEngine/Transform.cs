// Stand-in for Unity's engine: Transform and RectTransform (hierarchy, local/world position without rotation, UI rect data).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Vector3 _localScale = Vector3.one;
        Vector3 _localEuler;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount { get { return _children.Count; } }

        public Transform GetChild(int index)
        {
            // Unity throws a UnityException with this message; this stub throws
            // ArgumentOutOfRangeException, so a catch written for one type misses the other.
            if (index < 0 || index >= _children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return _children[index];
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot make a GameObject a child of itself or of one of its children.");
                return;
            }
            Vector3 world = position;
            if (_parent != null) _parent._children.Remove(this);
            bool wasActive = _go.activeInHierarchy;
            _parent = p;
            if (p != null) p._children.Add(this);
            if (worldPositionStays) position = world;
            if (wasActive != _go.activeInHierarchy) EngineLoop.RefreshTree(_go);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        // Path "a/b/c" below this transform; direct children only per segment, inactive ones included.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t._children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        /// <summary>
        /// The angles are only stored: they move no child and change no world position, while Unity
        /// turns children with their parent's rotation.
        /// </summary>
        public Vector3 localEulerAngles { get { return _localEuler; } set { _localEuler = value; } }

        public Vector3 lossyScale
        {
            get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); }
        }

        // World = parent world + parent scale * local (no rotation).
        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 local) { return position + Vector3.Scale(lossyScale, local); }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale, d = world - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }

        public IEnumerator GetEnumerator() { return new ChildEnumerator(this); }

        // Unity walks children by index, so reparenting during the walk skips rather than throws.
        sealed class ChildEnumerator : IEnumerator
        {
            readonly Transform _outer;
            int _index = -1;
            public ChildEnumerator(Transform outer) { _outer = outer; }
            public object Current { get { return _outer.GetChild(_index); } }
            public bool MoveNext() { return ++_index < _outer.childCount; }
            public void Reset() { _index = -1; }
        }

        // Turns this object's Transform into another kind (RectTransform), keeping place and children.
        internal void ReplaceWith(Transform t)
        {
            t._go = _go;
            t._parent = _parent;
            t._children = _children;
            t._localPosition = _localPosition;
            t._localScale = _localScale;
            t._localEuler = _localEuler;
            foreach (Transform c in _children) c._parent = t;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = t;
            _go._components[_go._components.IndexOf(this)] = t;
            _go._transform = t;
            _destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // A canvas covers the 1920x1080 screen.
        static readonly Vector2 Screen = new Vector2(1920f, 1080f);

        // Size = sizeDelta + the parent's size times the anchor spread.
        public Rect rect
        {
            get
            {
                Vector2 ps = _parent is RectTransform pr ? pr.rect.size : Screen;
                float w = sizeDelta.x + ps.x * (anchorMax.x - anchorMin.x);
                float h = sizeDelta.y + ps.y * (anchorMax.y - anchorMin.y);
                if (_go != null && _go.GetComponent<Canvas>() != null) { w = Screen.x; h = Screen.y; }
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }
}

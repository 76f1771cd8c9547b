// Stand-in for UnityEngine.Transform: position, rotation and scale of a GameObject in its parent/child hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        /// <summary>
        /// A bad index throws ArgumentOutOfRangeException here; Unity throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        public Vector3 position
        {
            get { return m_Parent != null ? m_Parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_Parent != null ? m_Parent.rotation * localRotation : localRotation; }
            set { localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value; }
        }

        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, localScale) : localScale;

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScale;
                Matrix4x4 inv = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one) * Matrix4x4.Translate(-localPosition);
                Matrix4x4 scale = Matrix4x4.identity;
                scale.m00 = s.x != 0f ? 1f / s.x : 0f;
                scale.m11 = s.y != 0f ? 1f / s.y : 0f;
                scale.m22 = s.z != 0f ? 1f / s.z : 0f;
                inv = scale * inv;
                return m_Parent != null ? inv * m_Parent.worldToLocalMatrix : inv;
            }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return m_Parent != null ? m_Parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent != null ? m_Parent.InverseTransformPoint(position) : position;
            return Divide(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, vector);
            return m_Parent != null ? m_Parent.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent != null ? m_Parent.InverseTransformVector(vector) : vector;
            return Divide(Quaternion.Inverse(localRotation) * v, localScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        private static Vector3 Divide(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d);
        }

        public void LookAt(Transform target) => LookAt(target.position);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void Translate(Vector3 translation) => position += TransformDirection(translation);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            for (Transform t = parent; t != null; t = t.m_Parent)
            {
                if (t == this)
                {
                    Debug.LogWarning("Cannot make " + name + " a child of itself.");
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            bool wasActive = EngineLoop.Live(m_GameObject);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = m_Parent != null ? Divide(scale, m_Parent.lossyScale) : scale;
            }
            EngineLoop.HierarchyChanged(m_GameObject, wasActive);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        /// <summary>
        /// A root object gives 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // Roots are not reordered here, unlike Unity, which reorders them in the scene.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => new List<Transform>(m_Children).GetEnumerator();
    }
}

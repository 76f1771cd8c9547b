// Stand-in for UnityEngine.GameObject: a named object holding components, with active flags, tag and layer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        private Transform m_Transform;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = typeof(Transform);
            foreach (Type t in components) if (typeof(Transform).IsAssignableFrom(t)) tt = t;
            m_Transform = (Transform)Activator.CreateInstance(tt);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            EngineLoop.Register(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by EngineLoop.Clone: takes the already cloned transform.
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            m_Transform = transform;
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            EngineLoop.Register(this);
        }

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        public int layer { get; set; }

        public string tag
        {
            get { return m_Tag; }
            set { m_Tag = value ?? "Untagged"; }
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            EngineLoop.SetActive(this, value);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.Objects())
            {
                // Only the whole name is matched. Unity's GameObject.Find also takes a path with
                // '/' separators to search down a hierarchy.
                if (EngineLoop.Live(go) && go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The mesh is new and empty apart from its name, and no material is assigned. Unity's
            // primitive has its built-in mesh and the default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // Cylinder falls to this case and gets a BoxCollider. Unity gives its cylinder
                // primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                Debug.LogWarning("Cannot add a second Transform to " + name);
                return null;
            }
            // Components the type requires come first, as in Unity.
            foreach (RequireComponent r in (RequireComponent[])componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (need != null && GetComponent(need) == null) AddComponent(need);
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineLoop.Activate(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components) if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(this, typeof(T), includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            Collect(this, type, includeInactive, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(this, typeof(T), includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, typeof(T), includeInactive, results, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            Collect(this, type, includeInactive, list, false);
            return list.ToArray();
        }

        // Depth-first, this object first, as Unity orders the results.
        private static bool Collect<T>(GameObject go, Type type, bool includeInactive, List<T> list, bool firstOnly)
        {
            if (type == null || (!includeInactive && !go.activeInHierarchy)) return false;
            foreach (Component c in go.m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    list.Add((T)(object)c);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in go.transform.m_Children)
            {
                if (Collect(child.m_GameObject, type, includeInactive, list, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                Component c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }
}

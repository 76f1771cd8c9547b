// Stand-in for UnityEngine.Object: the base of every engine object, with Unity's null semantics for destroyed objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        private static int s_nextId;

        // Stand-in only: every live object, for Resources.FindObjectsOfTypeAll and EngineLoop.Reset.
        internal static readonly HashSet<Object> s_live = new HashSet<Object>(ReferenceEqualityComparer.Instance);

        private int m_InstanceID;
        internal bool m_Destroyed;
        private string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_nextId;
            s_live.Add(this);
        }

        public virtual string name { get { return m_Name; } set { m_Name = value ?? ""; } }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Unity's Equals returns false for any non-null argument that is not a UnityEngine.Object.
        /// Here such an argument becomes null, so a destroyed object counts as equal to it; a
        /// destroyed object Equals a string, for example.
        /// </summary>
        public override bool Equals(object other) => CompareBaseObjects(this, other as Object);

        public override int GetHashCode() => m_InstanceID;

        private static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        // Destroy takes effect at the end of the current frame (or after t seconds), as in Unity.
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + t);
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only here: nothing is unloaded.
        }

        // Stand-in bookkeeping for Instantiate: a member-wise copy registered as a new live object.
        internal Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_nextId;
            copy.m_Destroyed = false;
            s_live.Add(copy);
            return copy;
        }

        // Called by EngineLoop when the object is destroyed; GameObject and Component tear down their parts.
        internal virtual void OnDestroyedByEngine()
        {
            m_Destroyed = true;
            s_live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)EngineLoop.Clone(original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            Object clone = EngineLoop.Clone(original, parent, false, position, rotation);
            return (T)clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = EngineLoop.FindInScene<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            List<T> found = EngineLoop.FindInScene<T>();
            return found.Count > 0 ? found[0] : null;
        }
    }
}

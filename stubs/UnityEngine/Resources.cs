// Stand-in for UnityEngine.Resources: finds loaded objects of a type.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> list = new List<Object>();
            foreach (Object o in Object.s_live) if (type != null && type.IsInstanceOfType(o) && !o.m_Destroyed) list.Add(o);
            // Sorted by instance ID here; Unity documents no order for the objects this call
            // returns.
            list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object[] all = FindObjectsOfTypeAll(typeof(T));
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++) result[i] = (T)all[i];
            return result;
        }

        // Nothing is cached here, so there is nothing to unload.
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true, progress = 1f };
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }
}

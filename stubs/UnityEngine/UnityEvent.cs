// Stand-in for UnityEngine.Events.UnityEventBase, UnityEvent and UnityAction: a list of listeners called by Invoke.
// Persistent listeners are the ones wired in saved UI data; here they are added through AddPersistentListener.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal readonly List<UnityAction> m_Persistent = new List<UnityAction>();

        public int GetPersistentEventCount() => m_Persistent.Count;

        public string GetPersistentMethodName(int index) => m_Persistent[index].Method.Name;
    }

    public class UnityEvent : UnityEventBase
    {
        // Not saved with the UI data: a copied event starts without the run-time listeners.
        [System.NonSerialized]
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        // Stand-in only: a listener as saved UI data would wire it (it counts as persistent).
        public void AddPersistentListener(UnityAction call) => m_Persistent.Add(call);

        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        // Persistent listeners first, then the run-time ones, as in Unity.
        public void Invoke()
        {
            foreach (UnityAction a in m_Persistent.ToArray()) a();
            foreach (UnityAction a in m_Listeners.ToArray()) a();
        }
    }
}

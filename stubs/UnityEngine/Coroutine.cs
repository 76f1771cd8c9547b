// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction, WaitForSeconds, WaitForSecondsRealtime.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        // Stand-in bookkeeping: the running iterators (nested ones on top), the owner, and the time to resume at.
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_Owner;
        internal float m_WaitUntil;
        internal bool m_WaitRealtime;
        internal Coroutine m_WaitFor;
        internal bool m_Done;
    }
}

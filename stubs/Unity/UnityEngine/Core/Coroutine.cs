// Stand-in for Unity: UnityEngine.Coroutine, an IEnumerator run a step at a time. A yielded null (or an
// unknown value) waits a frame, an IEnumerator runs to its end first, a Coroutine waits for that one
// to end, WaitForSeconds for the time, an AsyncOperation until it is done.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_waitFor;
        float m_waitUntil;
        int m_steppedFrame = -1;

        internal Coroutine(IEnumerator p_routine)
        {
            m_stack.Push(p_routine);
        }

        internal bool IsDone => m_stack.Count == 0;

        internal void Stop()
        {
            m_stack.Clear();
        }

        // The frame's step, unless the coroutine already stepped this frame or still waits.
        internal void Resume()
        {
            if (IsDone || m_steppedFrame == Time.frameCount) return;
            if (m_waitFor is Coroutine other && !other.IsDone) return;
            if (m_waitFor is AsyncOperation operation && !operation.isDone) return;
            if (m_waitFor is WaitForSeconds && Time.time < m_waitUntil) return;
            Step();
        }

        internal void Step()
        {
            m_steppedFrame = Time.frameCount;
            m_waitFor = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_stack.Clear();
                    return;
                }
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_waitFor = current;
                if (current is WaitForSeconds wait) m_waitUntil = Time.time + wait.m_Seconds;
                return;
            }
        }
    }
}

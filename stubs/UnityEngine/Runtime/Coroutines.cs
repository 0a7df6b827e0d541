// Stand-in for the Unity engine: coroutines (UnityEngine.Coroutine, YieldInstruction, WaitForSeconds, WaitForFixedUpdate,
// WaitForEndOfFrame, AsyncOperation) and their scheduler.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>An operation that finishes later; a coroutine yielding it resumes once isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unlike Unity's AsyncOperation, this class has no public completed event, progress or
        /// allowSceneActivation. Nothing shown ever sets m_Completed, so Complete only flips
        /// isDone. A coroutine waiting on the operation sees that on its next NextFrame resume.
        /// </summary>
        bool m_Done;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_Done;

        /// <summary>Marks the operation done.</summary>
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            var c = m_Completed;
            m_Completed = null;
            c?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Coroutines.Wait m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal object m_WaitOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            m_Owner = owner;
            m_Stack.Push(root);
        }
    }

    /// <summary>The coroutine scheduler (one list for the whole engine, stepped by <see cref="EngineLoop"/>).</summary>
    internal static class Coroutines
    {
        internal enum Wait { None, NextFrame, Seconds, FixedUpdate, EndOfFrame, Operation, Routine }

        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static void Reset() => s_Running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Running)
                if (ReferenceEquals(co.m_Owner, owner)) co.m_Done = true;
        }

        /// <summary>Runs the coroutine until its next yield and records what it waits for.</summary>
        static void Step(Coroutine co)
        {
            co.m_Wait = Wait.None;
            co.m_WaitOn = null;
            while (!co.m_Done)
            {
                if (co.m_Owner.m_Destroyed) { co.m_Done = true; return; }
                if (co.m_Stack.Count == 0) { co.m_Done = true; return; }
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    co.m_Done = true;
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        co.m_Wait = Wait.NextFrame;
                        co.m_WaitFrame = Time.frameCount;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        co.m_Wait = Wait.Seconds;
                        co.m_WaitUntil = Time.CurrentTime + w.m_Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        co.m_Wait = Wait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_Wait = Wait.EndOfFrame;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Wait = Wait.Operation;
                        co.m_WaitOn = op;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Wait = Wait.Routine;
                        co.m_WaitOn = other;
                        return;
                    default:
                        co.m_Wait = Wait.NextFrame;
                        co.m_WaitFrame = Time.frameCount;
                        return;
                }
            }
        }

        static bool Ready(Coroutine co, Wait phase)
        {
            switch (co.m_Wait)
            {
                case Wait.NextFrame: return phase == Wait.NextFrame && Time.frameCount > co.m_WaitFrame;
                case Wait.Seconds: return phase == Wait.NextFrame && Time.CurrentTime >= co.m_WaitUntil - 1e-6;
                case Wait.Operation: return phase == Wait.NextFrame && ((AsyncOperation)co.m_WaitOn).isDone;
                case Wait.Routine: return phase == Wait.NextFrame && ((Coroutine)co.m_WaitOn).m_Done;
                case Wait.FixedUpdate: return phase == Wait.FixedUpdate;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                default: return false;
            }
        }

        /// <summary>Resumes the coroutines whose wait ends in this phase (NextFrame = after Update, FixedUpdate, EndOfFrame).</summary>
        internal static void Resume(Wait phase)
        {
            var snapshot = s_Running.ToArray();
            foreach (var co in snapshot)
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { co.m_Done = true; continue; }
                if (Ready(co, phase)) Step(co);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }
    }
}

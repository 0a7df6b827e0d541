// Stand-in for the Unity engine: the MonoBehaviour message machinery (Awake/OnEnable/Start/OnDisable/OnDestroy,
// collision messages, DefaultExecutionOrder) behind UnityEngine.MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The message methods a MonoBehaviour type declares (found by name, private or public, inherited too).</summary>
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> s_Cache = new Dictionary<Type, MessageTable>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
        public int ExecutionOrder;
        readonly Type m_Type;
        readonly Dictionary<string, MethodInfo> m_Other = new Dictionary<string, MethodInfo>();

        MessageTable(Type type)
        {
            m_Type = type;
            Awake = Find(type, "Awake");
            OnEnable = Find(type, "OnEnable");
            Start = Find(type, "Start");
            FixedUpdate = Find(type, "FixedUpdate");
            Update = Find(type, "Update");
            LateUpdate = Find(type, "LateUpdate");
            OnDisable = Find(type, "OnDisable");
            OnDestroy = Find(type, "OnDestroy");
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            ExecutionOrder = order != null ? order.order : 0;
        }

        public static MessageTable For(Type type)
        {
            if (!s_Cache.TryGetValue(type, out var table))
                s_Cache[type] = table = new MessageTable(type);
            return table;
        }

        /// <summary>A message with no parameter, or with one parameter (looked up by name, cached).</summary>
        public MethodInfo Get(string name)
        {
            if (!m_Other.TryGetValue(name, out var m))
            {
                m = null;
                for (Type t = m_Type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var candidate in t.GetMethods(Flags))
                        if (candidate.Name == name && candidate.GetParameters().Length <= 1 && !candidate.IsGenericMethodDefinition) { m = candidate; break; }
                    if (m != null) break;
                }
                m_Other[name] = m;
            }
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (m != null) return m.IsAbstract ? null : m;
            }
            return null;
        }
    }

    /// <summary>Sends the lifecycle messages as Unity does and keeps the list of awake behaviours for the loop.</summary>
    internal static class Activation
    {
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static bool s_SortDirty;
        internal static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();

        internal static void Reset()
        {
            s_Behaviours.Clear();
            s_PendingStart.Clear();
            s_SortDirty = false;
        }

        static MessageTable Table(MonoBehaviour mb) => mb.m_Messages ?? (mb.m_Messages = MessageTable.For(mb.GetType()));

        /// <summary>The awake behaviours in DefaultExecutionOrder order (then creation order); a fresh array each call.</summary>
        internal static MonoBehaviour[] Ordered()
        {
            if (s_SortDirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                var keyed = new List<MonoBehaviour>(s_Behaviours);
                // Behaviours with the same execution order run here in creation (instance id)
                // order. Unity does not promise any order among behaviours that share an execution
                // order.
                keyed.Sort((a, b) =>
                {
                    int c = Table(a).ExecutionOrder.CompareTo(Table(b).ExecutionOrder);
                    return c != 0 ? c : a.m_InstanceID.CompareTo(b.m_InstanceID);
                });
                s_Behaviours.Clear();
                s_Behaviours.AddRange(keyed);
                s_SortDirty = false;
            }
            return s_Behaviours.ToArray();
        }

        internal static void Invoke(MonoBehaviour mb, MethodInfo m, object arg = null)
        {
            if (m == null) return;
            try
            {
                object result = m.GetParameters().Length == 0 ? m.Invoke(mb, null) : m.Invoke(mb, new[] { arg });
                if (result is IEnumerator routine && mb && mb.m_GameObject.activeInHierarchy) Coroutines.Start(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        internal static void CallCached(MonoBehaviour mb, ref Action cached, MethodInfo m)
        {
            if (m == null) return;
            if (cached == null)
            {
                if (m.ReturnType == typeof(void)) cached = (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
                else { Invoke(mb, m); return; }
            }
            try { cached(); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        internal static void ActivateComponent(Component c)
        {
            if (c is Behaviour engine && !(c is MonoBehaviour))
            {
                if (engine.m_Enabled && !engine.m_Destroyed) engine.OnLiveChanged(true);
                return;
            }
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed) return;
            var table = Table(mb);
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                if (!mb.m_Registered)
                {
                    mb.m_Registered = true;
                    s_Behaviours.Add(mb);
                    s_SortDirty = true;
                }
                Invoke(mb, table.Awake);
                if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled && !mb.m_Live)
            {
                mb.m_Live = true;
                Invoke(mb, table.OnEnable);
                if (!mb.m_Started && !Object.ContainsRef(s_PendingStart, mb)) s_PendingStart.Add(mb);
            }
        }

        static void DeactivateComponent(Component c)
        {
            if (c is Behaviour engine && !(c is MonoBehaviour))
            {
                if (engine.m_Enabled) engine.OnLiveChanged(false);
                return;
            }
            if (!(c is MonoBehaviour mb)) return;
            Coroutines.StopAll(mb);
            if (mb.m_Live)
            {
                mb.m_Live = false;
                Invoke(mb, Table(mb).OnDisable);
            }
        }

        /// <summary>The subtree under root became active (or inactive) in the hierarchy.</summary>
        internal static void HierarchyChanged(Transform root, bool nowActive) => Walk(root, nowActive, true);

        static void Walk(Transform node, bool nowActive, bool isRoot)
        {
            var go = node.m_GameObject;
            if (go.m_Destroyed || (!isRoot && !go.m_ActiveSelf)) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (nowActive != go.activeInHierarchy) return;
                if (nowActive) ActivateComponent(c); else DeactivateComponent(c);
            }
            foreach (var child in node.m_Children.ToArray())
                if (child.m_Parent == node) Walk(child, nowActive, false);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.m_Awoken || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled && !mb.m_Live)
            {
                mb.m_Live = true;
                Invoke(mb, Table(mb).OnEnable);
                if (!mb.m_Started && !Object.ContainsRef(s_PendingStart, mb)) s_PendingStart.Add(mb);
            }
            else if (!mb.m_Enabled && mb.m_Live)
            {
                mb.m_Live = false;
                Invoke(mb, Table(mb).OnDisable);
            }
        }

        internal static void SendDestroy(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            s_SortDirty = true;
            if (mb.m_Live)
            {
                mb.m_Live = false;
                Invoke(mb, Table(mb).OnDisable);
            }
            if (mb.m_Awoken)
            {
                mb.m_Awoken = false;
                Invoke(mb, Table(mb).OnDestroy);
            }
        }

        /// <summary>Calls Start on every behaviour that is live and not started yet (before FixedUpdate and before Update).</summary>
        internal static void RunPendingStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                var batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                Array.Sort(batch, (a, b) =>
                {
                    int c = Table(a).ExecutionOrder.CompareTo(Table(b).ExecutionOrder);
                    return c != 0 ? c : a.m_InstanceID.CompareTo(b.m_InstanceID);
                });
                foreach (var mb in batch)
                {
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.m_Live) continue; // started later, when enabled again
                    mb.m_Started = true;
                    Invoke(mb, Table(mb).Start);
                }
            }
        }

        /// <summary>Sends a message (e.g. OnCollisionEnter with its Collision) to every MonoBehaviour of the GameObject
        /// that declares it. As in Unity, disabled behaviours receive collision messages too; inactive objects receive none.</summary>
        internal static void SendMessageToBehaviours(GameObject go, string message, object arg)
        {
            if (go == null || go.m_Destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !mb.m_Awoken) continue;
                var m = Table(mb).Get(message);
                if (m != null) Invoke(mb, m, arg);
            }
        }

        internal static MessageTable TableOf(MonoBehaviour mb) => Table(mb);
    }
}

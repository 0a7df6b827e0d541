// Stand-in for the Unity engine: UnityEngine.Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] static GameObject s_Constructing;

        [NonSerialized] internal GameObject m_GameObject;

        /// <summary>
        /// Here a component's constructor can already read its GameObject. Unity does not allow
        /// gameObject to be read from a MonoBehaviour constructor.
        /// </summary>
        public Component() { m_GameObject = s_Constructing; }

        /// <summary>Makes a component of the given type whose constructor already sees its GameObject.</summary>
        internal static Component Create(Type type, GameObject owner)
        {
            var previous = s_Constructing;
            s_Constructing = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = owner;
                return c;
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally { s_Constructing = previous; }
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;


        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

        /// <summary>Engine hook: the component was just added to its GameObject (also for clones).</summary>
        internal virtual void OnAddedToGameObject() { }

        /// <summary>Engine hook: this component is a fresh copy of source (fields already copied and remapped through map).</summary>
        internal virtual void OnCloned(Component source, Dictionary<Object, Object> map) { }

        /// <summary>Engine hook: the component (or its GameObject) is being destroyed.</summary>
        internal virtual void OnRemovedFromGameObject() { }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                Activation.SendDestroy(mb);
                Coroutines.StopAll(mb);
            }
            OnRemovedFromGameObject();
            m_Destroyed = true;
            if (m_GameObject != null) RemoveRef(m_GameObject.m_Components, this);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                OnEnabledChanged();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy &&
                                          (!(this is MonoBehaviour mb) || mb.m_Live);

        /// <summary>Engine behaviours (not scripts): the flag changed; tells the component whether it now runs.</summary>
        internal virtual void OnEnabledChanged()
        {
            if (m_GameObject != null && m_GameObject.activeInHierarchy) OnLiveChanged(m_Enabled);
        }

        /// <summary>Engine hook: an engine behaviour started (true) or stopped (false) running (enabled and active in hierarchy).</summary>
        internal virtual void OnLiveChanged(bool live) { }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Live;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_Registered;
        [NonSerialized] internal MessageTable m_Messages;
        [NonSerialized] internal Action m_FixedUpdate, m_Update, m_LateUpdate;

        internal override void OnEnabledChanged() => Activation.EnabledChanged(this);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }
}

// Stand-in for the Unity engine: UnityEngine.GameObject (components, activation, layers, scenes).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        static bool s_Dirty;

        /// <summary>Drops destroyed objects from the registry (end of frame).</summary>
        internal static void Compact()
        {
            if (!s_Dirty) return;
            s_All.RemoveAll(g => g.m_Destroyed);
            s_Dirty = false;
        }

        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] internal bool m_Destroying;
        int m_Layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool register)
        {
            m_Name = name ?? "";
            m_Transform = (Transform)Component.Create(typeof(Transform), this);
            m_Components.Add(m_Transform);
            if (register) s_All.Add(this);
        }

        public Transform transform => m_Transform;

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_Layer = value;
            }
        }

        /// <summary>
        /// Any string is accepted as a tag in this stub. In Unity, assigning a tag that is not
        /// defined in the project gives an error and the tag is not set.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_Destroying) return false;
                return !m_Destroyed;
            }
        }

        /// <summary>
        /// Every object that is not under DontDestroyOnLoad reports the active scene here. In
        /// Unity, an object reports the scene it was created or loaded into, even when that scene
        /// is not the active one.
        /// </summary>
        public Scene scene => m_Transform.root.gameObject.m_DontDestroyOnLoad ? Scene.DontDestroyOnLoadScene : SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) Activation.HierarchyChanged(m_Transform, nowActive);
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent requires a non-abstract Component type, got " + componentType);
            if (componentType == typeof(Transform)) return null;
            if (m_Destroyed) return null;
            if (DisallowsMultiple(componentType))
            {
                foreach (var c in m_Components)
                    if (!c.m_Destroyed && SameDisallowFamily(c.GetType(), componentType))
                    {
                        Debug.LogWarning("The component " + componentType.Name + " can't be added to '" + m_Name + "' because it already has one.");
                        return null;
                    }
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            }
            var comp = Component.Create(componentType, this);
            m_Components.Add(comp);
            comp.OnAddedToGameObject();
            if (activeInHierarchy) Activation.ActivateComponent(comp);
            return comp;
        }

        static bool DisallowsMultiple(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false)) return true;
            return false;
        }

        static bool SameDisallowFamily(Type existing, Type added)
        {
            for (Type t = added; t != null && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && t.IsAssignableFrom(existing)) return true;
            return false;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components)
                if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(m_Transform, includeInactive, results, false);
        }

        static bool Collect<T>(Transform t, bool includeInactive, List<T> list, bool firstOnly)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.m_Components)
                if (c is T x && !c.m_Destroyed)
                {
                    list.Add(x);
                    if (firstOnly) return true;
                }
            foreach (var child in t.m_Children.ToArray())
                if (Collect(child, includeInactive, list, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                    if (c is T x && !c.m_Destroyed) return x;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in s_All)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (name.IndexOf('/') >= 0)
                {
                    string path = name.TrimStart('/');
                    if (go.m_Transform.m_Parent != null) continue;
                    int slash = path.IndexOf('/');
                    string head = slash < 0 ? path : path.Substring(0, slash);
                    if (go.m_Name != head) continue;
                    if (slash < 0) return go;
                    var found = go.m_Transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                else if (go.m_Name == name) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            // Deactivate first (OnDisable everywhere), then OnDestroy everywhere, then detach and forget.
            bool wasActive = activeInHierarchy;
            m_Destroying = true;
            if (wasActive) Activation.HierarchyChanged(m_Transform, false);
            var all = new List<GameObject>();
            CollectHierarchy(m_Transform, all);
            foreach (var go in all) go.m_Destroying = true;
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb) Activation.SendDestroy(mb);
            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    c.OnRemovedFromGameObject();
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
                go.m_Destroyed = true;
            }
            s_Dirty = true;
            m_Transform.DetachFromParent();
        }

        static void CollectHierarchy(Transform t, List<GameObject> list)
        {
            list.Add(t.m_GameObject);
            foreach (var c in t.m_Children) CollectHierarchy(c, list);
        }
    }
}

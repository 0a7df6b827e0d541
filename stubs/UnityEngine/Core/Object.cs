// Stand-in for the Unity engine: UnityEngine.Object (identity, Unity-null, Instantiate, Destroy, FindObjectsOfType).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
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

    public class Object
    {
        static int s_NextInstanceID;

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";

        public Object() { m_InstanceID = ++s_NextInstanceID; }

        public string name
        {
            get => this is Component c ? (c.m_GameObject != null ? c.m_GameObject.m_Name : "") : m_Name;
            set
            {
                if (this is Component c) { if (c.m_GameObject != null) c.m_GameObject.m_Name = value ?? ""; }
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        /// <summary>Removes exactly this instance (List.Remove would use Unity-null equality, where all destroyed objects are equal).</summary>
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }

        internal static bool ContainsRef<T>(List<T> list, T item) where T : class => list.Exists(x => ReferenceEquals(x, item));

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.m_Destroyed;
            bool yNull = ReferenceEquals(y, null) || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.m_Destroyed;

        // ---- Instantiate ----

        public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false, false, default, default);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            ObjectCloner.Clone(original, parent, instantiateInWorldSpace, false, default, default);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            ObjectCloner.Clone(original, null, true, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        /// <summary>Copy of an asset (not a scene object). Script assets (ScriptableObjects of other assemblies) get a fresh
        /// instance with their serialized fields copied, as Unity's serializer does; engine assets copy every field and get
        /// fresh arrays/lists.</summary>
        internal virtual Object CloneAsset()
        {
            if (!ObjectCloner.IsEngineType(GetType()))
            {
                var fresh = (Object)Activator.CreateInstance(GetType(), true);
                ObjectCloner.CopyFields(this, fresh, null);
                return fresh;
            }
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextInstanceID;
            copy.m_Destroyed = false;
            ObjectCloner.FreshContainers(copy);
            return copy;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            // In this stub allowDestroyingAssets is ignored, so an asset is destroyed whether or
            // not it is true. Unity refuses to destroy an asset unless it is true.
            obj.DestroyNow();
        }

        /// <summary>Runs the destruction of this object (messages, detaching) and marks it destroyed.</summary>
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- Find ----

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in FindLive(typeof(T), false)) list.Add((T)o);
            return list.ToArray();
        }

        static List<Object> FindLive(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var go in GameObject.s_All)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
            }
            return result;
        }
    }
}

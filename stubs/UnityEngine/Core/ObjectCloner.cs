// Stand-in for the Unity engine: the copy behind UnityEngine.Object.Instantiate. Scene objects are deep-copied with
// their hierarchy; references into the copied hierarchy are remapped to the copies, references outside are kept.
// As in Unity's serializer, a script keeps only its serialized fields (public or [SerializeField], not [NonSerialized],
// not readonly); engine components copy all their fields except [NonSerialized] ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var asset = original.CloneAsset();
                asset.m_Name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject rootCopy = CopyHierarchy(sourceGo.transform, map, pairs);
            foreach (var pair in pairs)
                if (!(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            foreach (var pair in pairs)
                if (pair.Value is Behaviour b) b.m_Enabled = ((Behaviour)pair.Key).m_Enabled;
            foreach (var pair in pairs) pair.Value.OnCloned(pair.Key, map);
            rootCopy.m_Name = sourceGo.m_Name + "(Clone)";

            var rootT = rootCopy.m_Transform;
            if (setPose)
            {
                rootT.AttachClone(parent);
                rootT.SetPositionAndRotation(position, rotation);
            }
            else if (parent != null && worldSpace)
            {
                Vector3 p = sourceGo.transform.position, s = sourceGo.transform.lossyScale;
                Quaternion r = sourceGo.transform.rotation;
                rootT.AttachClone(null);
                rootT.localPosition = p; rootT.localRotation = r; rootT.localScale = s;
                rootT.SetParent(parent, true);
            }
            else if (parent == null)
            {
                rootT.AttachClone(null);
                rootT.SetPositionAndRotation(sourceGo.transform.position, sourceGo.transform.rotation);
            }
            else rootT.AttachClone(parent);

            var all = new List<GameObject>();
            foreach (var pair in pairs)
                if (pair.Value is Transform t) all.Add(t.m_GameObject);
            GameObject.s_All.AddRange(all);
            foreach (var pair in pairs) pair.Value.OnAddedToGameObject();
            if (rootCopy.activeInHierarchy) Activation.HierarchyChanged(rootT, true);

            if (original is Component oc) return map[oc];
            return rootCopy;
        }

        static GameObject CopyHierarchy(Transform source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var srcGo = source.m_GameObject;
            var go = new GameObject(srcGo.m_Name, false);
            go.m_ActiveSelf = srcGo.m_ActiveSelf;
            go.layer = srcGo.layer;
            go.tag = srcGo.tag;
            go.hideFlags = srcGo.hideFlags;
            go.m_Transform.CopyLocalFrom(source);
            map[srcGo] = go;
            map[source] = go.m_Transform;
            pairs.Add(new KeyValuePair<Component, Component>(source, go.m_Transform));
            foreach (var c in srcGo.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = Component.Create(c.GetType(), go);
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in source.m_Children)
            {
                var childCopy = CopyHierarchy(child, map, pairs);
                childCopy.m_Transform.AttachClone(go.m_Transform);
            }
            return go;
        }

        internal static bool IsEngineType(Type t) => t.Assembly == s_Engine;

        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_FieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    if (IsEngineType(t))
                    {
                        if (f.IsInitOnly) continue;
                        list.Add(f);
                    }
                    else if (IsSerializedScriptField(f)) list.Add(f);
                }
            }
            s_FieldCache[type] = fields = list.ToArray();
            return fields;
        }

        static bool IsSerializedScriptField(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsStatic) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType);
        }

        static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Array and List element types go through this same test, so nested containers pass
            // it. A field such as int[][] or List<List<int>> therefore counts as serialized and is
            // copied in this stub. Unity's serializer skips such multilevel types.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (IsEngineType(t)) return !typeof(Delegate).IsAssignableFrom(t);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericType) return false;
            return t.IsSerializable;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, map, 0));
        }

        static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map != null && map.TryGetValue(o, out var copy) ? copy : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Array array)
            {
                var elem = t.GetElementType();
                var result = Array.CreateInstance(elem, array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), elem, map, depth), i);
                return result;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                var elem = t.GetGenericArguments()[0];
                foreach (var item in (IList)value) list.Add(CopyValue(item, elem, map, depth));
                return list;
            }
            if (depth >= 10 || typeof(Delegate).IsAssignableFrom(t)) return value;
            if (IsEngineType(t))
            {
                if (value is ICloneableEngineData data) return data.CloneData();
                return value;
            }
            // Fields inside a copied object are not checked against the serialized-type rules
            // above. A nested struct without [Serializable] is still copied, and a nested class
            // without it stays shared by reference. Unity's serializer would carry neither field
            // over.
            if (t.IsValueType || t.IsSerializable)
            {
                object fresh = t.IsValueType ? Activator.CreateInstance(t) : CreateOrNull(t);
                if (fresh == null) return value;
                for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(Flags))
                    {
                        if (f.IsNotSerialized || f.IsStatic || f.IsLiteral) continue;
                        // In this stub a struct has every instance field copied, including private
                        // ones without [SerializeField]. Unity's serializer keeps only public or
                        // [SerializeField] fields of a struct, just as it does for a class.
                        if (!t.IsValueType && !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                        f.SetValue(fresh, CopyValue(f.GetValue(value), f.FieldType, map, depth + 1));
                    }
                return fresh;
            }
            return value;
        }

        static object CreateOrNull(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch { return null; }
        }

        /// <summary>Gives an asset copy its own arrays and lists (elements shared) instead of the original's.</summary>
        internal static void FreshContainers(object copy)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsInitOnly && !(f.FieldType.IsGenericType)) continue;
                    var v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v != null && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(copy, Activator.CreateInstance(f.FieldType, v));
                    else if (v is ICloneableEngineData data) f.SetValue(copy, data.CloneData());
                }
        }
    }

    /// <summary>Engine data held by reference (curves, gradients) that a copy must not share.</summary>
    internal interface ICloneableEngineData
    {
        object CloneData();
    }
}

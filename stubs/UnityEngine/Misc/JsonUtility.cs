// Stand-in for the Unity engine: JsonUtility.FromJson (JSON onto public / [SerializeField] fields; missing fields keep
// their initializer values; numbers, bools, strings, enums, arrays, List<T>, nested serializable types, Vector2/3/4, Color).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// JSON text is first parsed into dictionaries, lists, doubles, bools, strings and nulls.
    /// Convert then maps that tree onto the target type by reflection, and Overwrite sets the
    /// public or [SerializeField] fields that the JSON names on every class up the hierarchy,
    /// leaving the others at their initial values. A value of the wrong kind becomes the type's
    /// default instead of raising an error. Unity refuses to create MonoBehaviour or
    /// ScriptableObject instances through FromJson, while this stub builds any type with
    /// Activator.CreateInstance, private constructors included.
    /// </summary>
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int i = 0;
            var value = Parse(json, ref i);
            Skip(json, ref i);
            if (i != json.Length) throw new ArgumentException("JSON parse error: unexpected text at " + i);
            if (!(value is Dictionary<string, object> obj)) throw new ArgumentException("JSON must represent an object type.");
            return Convert(obj, type);
        }

        static object Convert(object value, Type type)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return value as string;
            if (type == typeof(bool)) return value is bool b ? b : false;
            if (type.IsEnum) return value is double de ? Enum.ToObject(type, (long)de) : Enum.Parse(type, value.ToString());
            if (type.IsPrimitive) return value is double d ? System.Convert.ChangeType(d, type, CultureInfo.InvariantCulture) : Activator.CreateInstance(type);
            if (type.IsArray)
            {
                var list = value as List<object> ?? new List<object>();
                var elem = type.GetElementType();
                var array = Array.CreateInstance(elem, list.Count);
                for (int k = 0; k < list.Count; k++) array.SetValue(Convert(list[k], elem), k);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var elem = type.GetGenericArguments()[0];
                var result = (IList)Activator.CreateInstance(type);
                foreach (var item in value as List<object> ?? new List<object>()) result.Add(Convert(item, elem));
                return result;
            }
            if (value is Dictionary<string, object> obj)
            {
                object target = Activator.CreateInstance(type, true);
                Overwrite(obj, target);
                return target;
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        static void Overwrite(Dictionary<string, object> obj, object target)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!obj.TryGetValue(f.Name, out var v)) continue;
                    f.SetValue(target, Convert(v, f.FieldType));
                }
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Parse(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var obj = new Dictionary<string, object>();
                i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                while (true)
                {
                    Skip(s, ref i);
                    string key = ParseString(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    obj[key] = Parse(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(Parse(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return list;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new ArgumentException("JSON parse error: unexpected '" + c + "' at " + i);
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new ArgumentException("JSON parse error: expected '" + c + "' at " + i);
            i++;
        }

        static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }
    }
}

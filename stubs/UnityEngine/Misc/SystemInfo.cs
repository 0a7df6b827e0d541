// Stand-in for the Unity engine: SystemInfo (the stand-in player supports every texture format it defines)
// and ScriptableObject.
using System;
using System.Reflection;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool SupportsTextureFormat(TextureFormat format) => Enum.IsDefined(typeof(TextureFormat), format);
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => Enum.IsDefined(typeof(RenderTextureFormat), format);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>Creates the object and sends it Awake and OnEnable, as the engine does.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (var message in new[] { "Awake", "OnEnable" })
            {
                var m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(so, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            return so;
        }
    }
}

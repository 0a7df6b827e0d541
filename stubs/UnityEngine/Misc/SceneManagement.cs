// Stand-in for the Unity engine: UnityEngine.SceneManagement (one active scene, plus the DontDestroyOnLoad scene).

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int m_Handle;
        readonly string m_Name;

        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }

        internal static Scene DontDestroyOnLoadScene => new Scene(-1, "DontDestroyOnLoad");

        public int handle => m_Handle;

        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static int s_NextHandle = 1;
        static Scene s_Active = new Scene(1, "Battle");

        /// <summary>A fresh world gets a fresh scene handle.</summary>
        internal static void Reset() => s_Active = new Scene(++s_NextHandle, "Battle");

        public static Scene GetActiveScene() => s_Active;
    }
}

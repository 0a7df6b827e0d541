// Stand-in for BepInEx.Paths: the BepInEx folder and its config subfolder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root;

        /// <summary>The BepInEx folder; ./BepInEx under the working directory unless the chainloader was given another.</summary>
        public static string BepInExRootPath
        {
            get { return root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(BepInExRootPath, "config"); }
        }

        internal static void SetRoot(string path)
        {
            root = path == null ? null : Path.GetFullPath(path);
        }
    }
}

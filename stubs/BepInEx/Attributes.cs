// Stand-in for the BepInEx 5 plugin attributes BepInPlugin and BepInDependency.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = ParseVersion(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        internal static Version ParseVersion(string text)
        {
            Version version;
            return System.Version.TryParse(text, out version) ? version : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        /// <summary>A hard dependency that must be loaded in at least the given version.</summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
            : this(DependencyGUID, DependencyFlags.HardDependency)
        {
            // An unparsable version becomes 0.0 here, so it demands no version; BepInEx 5 builds
            // it with new Version, which throws on such text.
            MinimumVersion = BepInPlugin.ParseVersion(MinimumDependencyVersion) ?? new Version();
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }
}

// Stand-in for BepInEx.PluginInfo: what the chainloader knows about one plugin class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type { get; set; }

        /// <summary>Reads a plugin class's attributes; null when the class carries no BepInPlugin.</summary>
        internal static PluginInfo FromType(Type type, string location)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null) return null;
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = type.GetCustomAttributes<BepInDependency>(true).ToList(),
                Location = location,
                Type = type
            };
        }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }
}

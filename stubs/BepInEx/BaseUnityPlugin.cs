// Stand-in for BepInEx.BaseUnityPlugin: the MonoBehaviour base of every plugin, with its metadata, log source and
// config file (<BepInEx root>/config/<guid>.cfg).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo info;
        private ManualLogSource logger;
        private ConfigFile config;

        /// <summary>Metadata of this plugin: the chainloader's entry, or one read from the class attributes.</summary>
        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    info = Bootstrap.Chainloader.FindPluginInfo(GetType()) ?? PluginInfo.FromType(GetType(), null);
                    if (info == null)
                        throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute");
                    if (info.Instance == null) info.Instance = this;
                }
                return info;
            }
        }

        protected ManualLogSource Logger
        {
            get { return logger ?? (logger = Logging.Logger.CreateLogSource(Info.Metadata.Name)); }
        }

        public ConfigFile Config
        {
            get
            {
                return config ?? (config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"),
                    false, Info.Metadata));
            }
        }
    }
}

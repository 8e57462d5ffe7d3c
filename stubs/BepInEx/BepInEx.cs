// Stand-in for BepInEx's plug-in attributes, BaseUnityPlugin and PluginInfo (BepInEx can't be had here): only what the plug-in calls.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    public partial class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        // As the loader does when it adds the plug-in component: metadata from the attribute, a log source named after it.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    // The plug-in imports this namespace but uses nothing from it.
    public partial class ConfigFile
    {
    }
}

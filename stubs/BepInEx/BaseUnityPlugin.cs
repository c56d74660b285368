// Plain stand-in for the BepInEx 5 mod loader: the plug-in attribute, the plug-in's info, the
// loader's paths and BaseUnityPlugin, which hands a plug-in its Info, Logger and Config.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name; Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The plug-in DLL the loader found.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>The loader's folders, set by <see cref="Chainloader.Start"/>.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Info comes from the loader's table of found plug-ins, as in BepInEx, so a
        /// plug-in must be created by <see cref="Chainloader.Start"/>.</summary>
        protected BaseUnityPlugin()
        {
            Info = Chainloader.Find(GetType()) ?? throw new InvalidOperationException(
                GetType().FullName + " was not found by the loader; start it with Chainloader.Start.");
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

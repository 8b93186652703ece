// Stand-in for the host (the mod loader, BepInEx): not the real library.
// Written from the mod's calls: the plug-in base class, its attributes and the loader's paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;
        private PluginInfo info;

        // The config file is BepInEx/config/<GUID>.cfg, made on first use so Awake can bind to it.
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);

        protected ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Metadata.Name);

        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(Metadata.GUID, out info))
                        info = new PluginInfo { Metadata = Metadata, Instance = this, Location = GetType().Assembly.Location };
                }
                return info;
            }
        }

        /// <summary>
        /// In this stub, a class without [BepInPlugin] fails only when Config, Logger or Info is
        /// first read. BepInEx instead throws InvalidOperationException already from the plug-in's
        /// constructor.
        /// </summary>
        private BepInPlugin Metadata
        {
            get
            {
                var m = GetType().GetCustomAttribute<BepInPlugin>();
                if (m == null)
                    throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
                return m;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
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

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // The game folder is the current directory unless a test sets another with HostSetRoot.
    public static partial class Paths
    {
        private static string root;

        public static string GameRootPath => root ?? Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void HostSetRoot(string dir) => root = dir == null ? null : Path.GetFullPath(dir);
    }
}

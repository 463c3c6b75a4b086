// Stand-in for BepInEx 5's plug-in base (BepInEx.BaseUnityPlugin, BepInPlugin): Config is the file
// `<ConfigFolder>/<GUID>.cfg` and Logger is named after the plug-in, both ready before Awake.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Host side: the folder plug-in config files live in (BepInEx's BepInEx/config).</summary>
        public static string ConfigFolder { get; set; } = Path.Combine("BepInEx", "config");

        protected BaseUnityPlugin()
        {
            // BepInEx refuses a plug-in class without its metadata attribute.
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Config = new ConfigFile(Path.Combine(ConfigFolder, metadata.GUID + ".cfg"), false, metadata);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

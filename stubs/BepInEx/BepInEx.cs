// Stand-in for BepInEx's plug-in base, plug-in attribute and paths, written from src/'s calls.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        // LEASH_CONFIG_DIR if set, else a folder "config" under the current directory.
        public static string ConfigPath
        {
            get
            {
                // BepInEx itself sets this to the config folder inside its own root directory and
                // reads no environment variable.
                string dir = Environment.GetEnvironmentVariable("LEASH_CONFIG_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Directory.GetCurrentDirectory(), "config") : dir;
            }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace Leash.Tests;

// Boots the plug-in through the example's host path, each time with a fresh settings folder.
internal static class World
{
    internal static string ConfigDir;

    // Settings lines ("[Section]", "Key = Value") are written into the settings file before the boot.
    internal static Player Start(string language = "English", params string[] settings)
    {
        ConfigDir = Path.Combine(Path.GetTempPath(), "leash-tests", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("LEASH_CONFIG_DIR", ConfigDir);
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllLines(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"), settings);
        PlayerPrefs.SetString("language", language);
        // The game loads the plug-in once per process; a new boot starts the settings' language anew.
        typeof(ConfigText).GetField("applied", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        return Host.Boot(typeof(Plugin));
    }

    internal static string Frames(params string[] lines) => string.Concat(lines.Select(Host.Frame));

    internal static string Settings => File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"));

    internal static GameObject Named(string name) => GameObject.Find(name);

    internal static T Get<T>(string name) where T : Component => GameObject.Find(name).GetComponent<T>();
}

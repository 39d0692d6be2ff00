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
        return Restart();
    }

    // The game started again over the same settings folder, so over the same settings and world files.
    internal static Player Restart()
    {
        Environment.SetEnvironmentVariable("LEASH_CONFIG_DIR", ConfigDir);
        // The game loads the plug-in once per process; a new boot starts the settings' language anew.
        typeof(ConfigText).GetField("applied", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        return Host.Boot(typeof(Plugin));
    }

    internal static string Frames(params string[] lines) => string.Concat(lines.Select(Host.Frame));

    internal static string Settings => File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"));

    internal static GameObject Named(string name) => GameObject.Find(name);

    internal static T Get<T>(string name) where T : Component => GameObject.Find(name).GetComponent<T>();

    internal static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    // A hit through the game's own Damage call.
    internal static void Hit(Character target, Character attacker, float damage)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }
}

// Stand-in for the game's small helpers (StringExtensionMethods, Utils, ZCursor, FileHelpers, SaveSystem).
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs and machines (FNV-1a over the UTF-16 chars), unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    // The prefab's name: the object's name without "(Clone)" or any other "(...)" suffix.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
}

public class FileHelpers
{
    public enum FileSource
    {
        Legacy,
        Local,
        Cloud,
    }
}

public class SaveSystem
{
    // A folder "worlds" inside the config folder, so a test's own config folder also holds its world files.
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source)
    {
        string path = Path.Combine(BepInEx.Paths.ConfigPath, "worlds");
        Directory.CreateDirectory(path);
        return path;
    }
}

/*
 * Builds a trough building piece out of the game's wooden chest prefab and puts it on the hammer.
 * Bind must run first, because AddToHammer reads the recipe entry that Bind creates. Register
 * clones the chest once into the shared static prefab and adds it to the scene's prefab lists.
 * AddToHammer then gives that same prefab its cost and crafting station, and it does nothing until
 * Register has built the prefab. Words registers the texts that the piece and its container name.
 */
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Leash;

// Корыто: длинная кормушка без коновязи, из сундука игры. Кормит через Feeder, как кормушка;
// загон вокруг него в полтора раза шире, как и оно само.
internal static class Troughs
{
    /// <summary>
    /// Serves as the clone's object name, so its stable hash is the key in
    /// ZNetScene.m_namedPrefabs; it is also passed to Item.Requirements.
    /// </summary>
    internal const string PrefabName = "welvotra_trough";
    internal const string NameToken = "$piece_welvotra_trough";
    /// <summary>
    /// Widens the model along x and sets the Feeder's penScale, so the pen grows with the trough.
    /// </summary>
    const float Scale = 1.5f;
    /// <summary>
    /// Built at most once and kept across scenes. It stays null while LeashOnly is on or while no
    /// chest prefab has been found, and every other method checks for that.
    /// </summary>
    static GameObject prefab;
    static ConfigEntry<string> recipe;

    internal static void Bind(ConfigFile config)
    {
        recipe = config.Bind("Trough", "Ingredients", "Wood:8,Resin:2", "Из чего строится корыто (на верстаке).");
        // When the text changes, Item.Register runs again against the current ObjectDB.instance.
        recipe.SettingChanged += (o, e) => Item.Register(ObjectDB.instance);
    }

    internal static void Register(ZNetScene scene)
    {
        if (Plugin.LeashOnly.Value) return;
        var chest = scene.GetPrefab("piece_chest_wood");
        // Make runs only the first time a chest is found. If the chest is missing, the next line
        // returns and the trough is never registered.
        if (prefab == null && chest != null) Make(chest);
        if (prefab == null) return;
        var hash = prefab.name.GetStableHashCode();
        // Register may run more than once on the same scene. The key check keeps Dictionary.Add
        // from throwing on a duplicate hash and keeps m_prefabs from getting a second copy.
        if (!scene.m_namedPrefabs.ContainsKey(hash)) { scene.m_prefabs.Add(prefab); scene.m_namedPrefabs.Add(hash, prefab); }
    }

    internal static void AddToHammer(ObjectDB db, PieceTable hammer)
    {
        if (Plugin.LeashOnly.Value || prefab == null) return;
        var piece = prefab.GetComponent<Piece>();
        // The cost is read from the config entry on every call, so it follows the current setting.
        piece.m_resources = Item.Requirements(db, recipe.Value, PrefabName);
        piece.m_craftingStation = Item.Station(db, "piece_workbench");
        // The Contains check keeps repeated calls from listing the trough twice.
        if (!hammer.m_pieces.Contains(prefab)) hammer.m_pieces.Add(prefab);
    }

    // The chest, stretched into a trough, with three piles of feed inside.
    static void Make(GameObject chest)
    {
        // The clone is made under an inactive holder, so it is inactive in the hierarchy. Its
        // components' Awake does not run, and it never shows in the world; it only serves as a
        // template.
        var holder = new GameObject("WelvotraLeashTroughs"); holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        prefab = Object.Instantiate(chest, holder.transform);
        prefab.name = PrefabName;
        // Gives 1.5 times the chest's width, 0.6 times its height and the same depth.
        prefab.transform.localScale = new Vector3(Scale, 0.6f, 1f);
        var piece = prefab.GetComponent<Piece>();
        piece.m_name = NameToken; piece.m_description = NameToken + "_desc";
        var crate = prefab.GetComponent<Container>();
        // 6 by 2 gives 12 slots.
        crate.m_name = NameToken; crate.m_width = 6; crate.m_height = 2;
        prefab.AddComponent<Feeder>().penScale = Scale;
        // Takes the chest's first MeshFilter, inactive children included, and reuses its mesh and
        // materials for the piles.
        var look = chest.GetComponentInChildren<MeshFilter>(true);
        for (int i = 1; i <= 3; i++)
        {
            var pile = new GameObject("Fill_" + i);
            pile.transform.SetParent(prefab.transform, false);
            // Each pile is both raised and thickened by 0.2 per step: pile 1 sits at y 0.2 with y
            // scale 0.2, pile 3 at 0.6 with scale 0.6. Both values are local, so the parent's 0.6
            // height squashes them further.
            pile.transform.localPosition = new Vector3(0f, 0.2f * i, 0f);
            pile.transform.localScale = new Vector3(0.9f, 0.2f * i, 0.8f);
            // If that mesh has no renderer, the piles stay empty objects with no visuals.
            if (look != null && look.GetComponent<MeshRenderer>() != null)
            {
                pile.AddComponent<MeshFilter>().sharedMesh = look.sharedMesh;
                pile.AddComponent<MeshRenderer>().sharedMaterials = look.GetComponent<MeshRenderer>().sharedMaterials;
            }
            pile.SetActive(false);
        }
        Plugin.Log("trough piece made from " + chest.name);
    }

    internal static void Words(Localization localization, MethodInfo add, bool ru)
    {
        // add is a Localization method passed in through reflection and called with (key, text).
        // The keys go in without the "$" that the piece fields carry.
        add.Invoke(localization, new object[] { NameToken.Substring(1), ru ? "Корыто" : "Trough" });
        add.Invoke(localization, new object[] { NameToken.Substring(1) + "_desc",
            ru ? "Положи корм внутрь. Приручённые звери в загоне вокруг едят сами; сытые размножаются."
               : "Put food inside. Tamed creatures in the pen around eat by themselves; fed ones breed." });
    }
}

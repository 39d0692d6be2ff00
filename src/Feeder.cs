/*
 * Turns a clone of the wooden chest into a feeder that hungry animals eat from. Register builds
 * the clone once under a hidden holder, fixes pole meshes and a collider to its back, and adds it
 * to the scene and the hammer. Each live instance puts itself in All and in Pens. About every
 * three seconds it shows a fill model for how full it is, then feeds animals controlled by this
 * client that are tied to it, inside its pen or within range. The prefab must exist before
 * AddToHammer can add it, and Register calls AddToHammer whenever ObjectDB is already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Leash;

// The chest with a pole is a feeder: a chest clone with a hitching post on its
// back edge, built with the hammer. Park tied and/or tamed animals nearby, drop
// food in; hungry ones eat what their species eats from it.
internal sealed class Feeder : MonoBehaviour
{
    internal const string PrefabName = "welvotra_hitch_feeder";
    internal const string NameToken = "$piece_welvotra_feeder";

    /// <summary>
    /// Every live feeder, shared by all code that reads it. Awake adds to it and OnDestroy removes
    /// from it.
    /// </summary>
    internal static readonly List<Feeder> All = new();
    /// <summary>
    /// The template built by Make. It stays null until Register finds the chest prefab, and it is
    /// never rebuilt after that.
    /// </summary>
    private static GameObject prefab;

    private ZNetView nview;
    private Container container;
    /// <summary>
    /// Seconds left until the next feeding tick.
    /// </summary>
    private float timer;
    private GameObject[] piles; // "Fill_1".."3" placeholders on the prefab
    /// <summary>
    /// Multiplies the configured pen radius, so 10 with a scale of 1.5 gives a reach of 15.
    /// </summary>
    public float penScale = 1f;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        container = GetComponent<Container>();
        All.Add(this);
        // Each feeder starts with its own random 1 to 3 second delay, so feeders loaded together
        // do not all tick on the same frame.
        timer = UnityEngine.Random.Range(1f, 3f);
        // A child that is missing becomes a null entry, and Piles skips null entries.
        piles = new[] { "Fill_1", "Fill_2", "Fill_3" }.Select(n => transform.Find(n)?.gameObject).ToArray();
        Pens.Added(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        Pens.Removed(this);
    }

    private void Update()
    {
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = 3f;
        // The timer has already been reset at this point, so an invalid view just waits for the
        // next tick.
        if (nview == null || !nview.IsValid() || container == null) return;
        Piles();
        // The fill model still updates while a player has the chest open, but no food is taken
        // from it in that time.
        if (container.IsInUse()) return;
        // An error is logged and swallowed, so the next attempt comes three seconds later instead
        // of failing on every frame.
        try { Feed(); }
        catch (Exception e) { Plugin.Warn("feeder: " + e.Message); }
    }

    // shows one fill model by how full the feeder is
    private void Piles()
    {
        if (piles == null || piles.All(p => p == null)) return;
        var inv = container.GetInventory();
        // Counts used slots, not stack sizes, against the 8 slots of the 4×2 box. A level of n
        // shows only Fill_n, and level 0 hides them all.
        int level = LeashMath.FillLevel(inv.GetAllItems().Count, inv.GetWidth() * inv.GetHeight());
        for (int i = 0; i < piles.Length; i++)
            if (piles[i] != null && piles[i].activeSelf != (i == level - 1))
                piles[i].SetActive(i == level - 1);
    }

    private void Feed()
    {
        var uid = nview.GetZDO().m_uid;
        float radius = Plugin.PenRadius.Value * penScale;
        var pen = Pens.Of(this);
        // Loops over a copy, so changes to Link.All while animals eat do not break the loop.
        foreach (var link in Link.All.ToList())
        {
            // Only links controlled by this client are handled, so each animal is fed by one
            // machine.
            if (link == null || !link.Owner || link.tame == null || link.character == null || link.character.IsDead()) continue;
            // An animal is tied here when its post is this feeder's network id.
            bool mine = link.Tied && link.post == uid;
            if (!(mine || (pen != null && pen.Contains(link.transform.position)) ||
                  Vector3.Distance(link.transform.position, transform.position) <= radius)) continue;
            var foods = Taming.FoodsOf(link);
            // Each hungry animal eats at most one item per tick.
            if (!link.tame.IsHungry() || foods == null || foods.Count == 0) continue;
            var inv = container.GetInventory();
            // Sorting on a bool with OrderByDescending puts bait first, so bait is picked before
            // plain food when both fit. Bait matches by its own name or any name in its spec;
            // plain food matches by name only.
            var food = inv.GetAllItems().OrderByDescending(i => Bait.Of(i) != null)
                .FirstOrDefault(i => Bait.Of(i) is { } spec
                    ? foods.Any(f => f != null && (f.m_itemData.m_shared.m_name == i.m_shared.m_name
                        || spec.foods.Contains(f.m_itemData.m_shared.m_name)))
                    : foods.Any(f => f != null && f.m_itemData.m_shared.m_name == i.m_shared.m_name));
            if (food == null) continue;
            // Takes ownership of the feeder's network object before its inventory is changed.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            // Looks up the item prefab through the drop prefab's name. If that gives nothing, it
            // falls back to the species food with the same item name.
            var item = ObjectDB.instance?.GetItemPrefab(food.m_dropPrefab != null ? food.m_dropPrefab.name : "")
                ?.GetComponent<ItemDrop>()
                ?? foods.FirstOrDefault(f => f != null && f.m_itemData.m_shared.m_name == food.m_shared.m_name);
            if (item == null) continue;
            // Takes one unit off the chosen stack.
            inv.RemoveItem(food, 1);
            link.tame.OnConsumedItem(item);
            Bait.Ate(link.tame, item);
            Plugin.Debug("feeder: " + Leash.Name(link) + " ate " + food.m_shared.m_name);
        }
    }

    /// <summary>
    /// Also true for any child object of a feeder, such as the post collider.
    /// </summary>
    internal static bool Is(GameObject go) => go != null && go.GetComponentInParent<Feeder>() != null;

    internal static void Register(ZNetScene scene)
    {
        var chest = scene.GetPrefab("piece_chest_wood");
        // The feeder is built only once, but troughs register on every call.
        if (prefab == null && chest != null) Make(chest, scene.GetPrefab("wood_pole2"));
        Troughs.Register(scene);
        if (prefab == null) return;
        int hash = prefab.name.GetStableHashCode();
        // The hash check keeps a repeat call from adding the prefab twice.
        if (!scene.m_namedPrefabs.ContainsKey(hash))
        {
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs.Add(hash, prefab);
        }
        if (ObjectDB.instance != null) AddToHammer(ObjectDB.instance);
    }

    // chest clone with the stock pole's meshes standing on its back edge
    private static void Make(GameObject chest, GameObject pole)
    {
        var holder = new GameObject("WelvotraLeashPieces");
        // Cloning under an inactive parent keeps the template inactive, so its Awake never runs
        // and the template never enters All or Pens. DontDestroyOnLoad keeps it across scene
        // loads.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        prefab = UnityEngine.Object.Instantiate(chest, holder.transform);
        prefab.name = PrefabName;
        var piece = prefab.GetComponent<Piece>();
        piece.m_name = NameToken;
        piece.m_description = "$piece_welvotra_feeder_desc";
        piece.m_icon = Icon();
        var box = prefab.GetComponent<Container>();
        box.m_name = NameToken;
        // Eight slots, the capacity Piles divides by.
        box.m_width = 4;
        box.m_height = 2;
        prefab.AddComponent<Feeder>();

        if (pole != null)
        {
            var post = new GameObject("post");
            post.transform.SetParent(prefab.transform, false);
            Bounds combined = default;
            bool any = false;
            // Each pole mesh is copied with its pose relative to the pole root and its world
            // scale, and the box around all copies is built up in post space.
            foreach (var mf in pole.GetComponentsInChildren<MeshFilter>(true))
            {
                var rend = mf.GetComponent<MeshRenderer>();
                if (rend == null || mf.sharedMesh == null) continue;
                var go = new GameObject(mf.name);
                go.transform.SetParent(post.transform, false);
                go.transform.localPosition = pole.transform.InverseTransformPoint(mf.transform.position);
                go.transform.localRotation = Quaternion.Inverse(pole.transform.rotation) * mf.transform.rotation;
                go.transform.localScale = mf.transform.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = rend.sharedMaterials;
                var b = mf.sharedMesh.bounds; // mesh space; go.transform.lossyScale already carries its world scale
                Vector3 c = go.transform.localPosition + go.transform.localRotation * Vector3.Scale(b.center, go.transform.localScale);
                Vector3 s = Vector3.Scale(b.size, go.transform.localScale);
                if (!any) { combined = new Bounds(c, s); any = true; }
                else combined.Encapsulate(new Bounds(c, s));
            }
            if (any)
            {
                // a foot of the post stands on the back edge of the chest
                post.transform.localPosition = new Vector3(1.05f, -combined.min.y, 0f);
                var col = post.AddComponent<BoxCollider>();
                col.center = combined.center;
                col.size = combined.size;
                // The post takes the layer of the chest's first collider.
                var main = prefab.GetComponentInChildren<Collider>();
                if (main != null) post.layer = main.gameObject.layer;
            }
        }
        Plugin.Log("feeder piece made from " + chest.name);
    }

    // hammer wiring
    internal static void AddToHammer(ObjectDB db)
    {
        if (db == null) return;
        // If there is no hammer build table, neither troughs nor the feeder are added.
        var pieces = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (pieces == null) return;
        // Troughs are added before the prefab check, so they appear even without a feeder prefab.
        Troughs.AddToHammer(db, pieces);
        if (prefab == null) return;
        var piece = prefab.GetComponent<Piece>();
        // Costs are read from the recipe setting again on every call.
        piece.m_resources = Item.Requirements(db, Plugin.FeederRecipe.Value, PrefabName);
        piece.m_craftingStation = Item.Station(db, "piece_workbench");
        if (!pieces.m_pieces.Contains(prefab)) pieces.m_pieces.Add(prefab);
    }

    // piece name and description, Russian or English
    internal static void Words(Localization localization, MethodInfo add, bool ru)
    {
        // Substring(1) drops the leading '$' of the token to give the localization key.
        add.Invoke(localization, new object[] { NameToken.Substring(1), ru ? "Коновязь с кормушкой" : "Hitching post with feeder" });
        add.Invoke(localization, new object[] { NameToken.Substring(1) + "_desc",
            ru ? "Положи корм внутрь. Привязанные к ней и приручённые звери в загоне рядом едят сами; сытые размножаются."
               : "Put food inside. Creatures tied to it and tamed ones in the pen around eat by themselves; fed ones breed." });
        Troughs.Words(localization, add, ru);
    }

    private static Sprite Icon()
    {
        // Draws the icon in code. Unity's y axis points up, so the chest sits low and the pole
        // stands on the right. Shapes drawn later paint over earlier ones, so the ring covers part
        // of the pole.
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var px = new Color[128 * 128];
        var wood = new Color(0.52f, 0.34f, 0.18f);
        var line = new Color(0.30f, 0.19f, 0.10f);
        var gold = new Color(0.86f, 0.74f, 0.36f);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                Color c = Color.clear;
                if (x >= 14 && x < 84 && y >= 20 && y < 60)
                    c = (y % 10) < 2 ? line : wood; // chest body, plank lines
                if (x >= 18 && x < 80 && y >= 60 && y < 70) c = gold; // front clasp
                if (x >= 96 && x < 108 && y >= 12 && y < 112)
                    c = (x % 6) < 1 ? line : wood; // pole, notches
                if (x >= 84 && x < 100 && y >= 90 && y < 96) c = line; // ring on it
                px[y * 128 + x] = c;
            }
        tex.SetPixels(px);
        tex.Apply();
        // Pivot at the centre, 100 pixels per unit.
        return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
    }
}

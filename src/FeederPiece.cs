using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Leash;

// A hitching post with a trough: a wooden chest with a pole beside it. Every few
// seconds, hungry tamed animals tied to it, or standing in its pen (or within the
// pen radius when it has none), eat fitting food from it. Piles inside show how
// full it is.
internal sealed class Feeder : MonoBehaviour
{
    internal const string PrefabName = "welvotra_hitch_feeder";
    internal const string NameToken = "$piece_welvotra_feeder";
    // The piece prefab, made once from the vanilla chest.
    private static GameObject prefab;
    // Every feeder in the world: its own list beats a scene-wide
    // FindObjectsOfType, and the list empties itself in OnDestroy below.
    internal static readonly List<Feeder> All = new();

    public float penScale = 1f;

    private ZNetView nview;
    private Container container;
    private float timer;
    private GameObject[] piles;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        container = GetComponent<Container>();
        All.Add(this);
        // The first tick is staggered between 1 and 3 s so feeders do not all run on one frame.
        timer = UnityEngine.Random.Range(1f, 3f);               // feeders do not all tick on the same frame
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
        if (timer > 0) return;
        timer = 3f;
        if (nview == null || !nview.IsValid() || container == null) return;
        Piles();
        // Nothing is taken while a player has the chest open, so the open view is not changed
        // under them; the piles still update.
        if (container.IsInUse()) return;
        try { Feed(); }
        catch (Exception e) { Plugin.Warn("feeder: " + e.Message); }
    }

    // Shows the one pile that matches how full the chest is.
    private void Piles()
    {
        if (piles == null || piles.All(p => p == null)) return;
        var inventory = container.GetInventory();
        int level = LeashMath.FillLevel(inventory.GetAllItems().Count, inventory.GetWidth() * inventory.GetHeight());
        for (int i = 0; i < piles.Length; i++)
            if (piles[i] != null && piles[i].activeSelf != (i == level - 1)) piles[i].SetActive(i == level - 1);
    }

    // Each hungry animal of ours, tied here or in the pen, eats one item it
    // likes; baits are offered first.
    private void Feed()
    {
        var id = nview.GetZDO().m_uid;
        float radius = Plugin.PenRadius.Value * penScale;
        var pen = Pens.Of(this);
        // Copied first because feeding may change Link.All while it is walked.
        foreach (var link in Link.All.ToList())
        {
            if (link == null || !link.Owner || link.tame == null || link.character == null || link.character.IsDead()) continue;
            bool tied = link.Tied && link.post == id;
            // A pen's shape wins; without one a circle of the configured radius times penScale is
            // used.
            bool penned = pen != null ? pen.Contains(link.transform.position)
                : Vector3.Distance(link.transform.position, transform.position) <= radius;
            if (!tied && !penned) continue;
            var foods = Taming.FoodsOf(link);
            if (!link.tame.IsHungry() || foods == null || foods.Count == 0) continue;
            var inventory = container.GetInventory();
            var food = inventory.GetAllItems()
                .OrderByDescending(i => Bait.Of(i) != null)
                .FirstOrDefault(i =>
                {
                    var spec = Bait.Of(i);
                    // An item fits if it is one of the animal's foods, or a bait listing one of
                    // them.
                    return foods.Any(c => c != null && (c.m_itemData.m_shared.m_name == i.m_shared.m_name
                        || spec != null && spec.foods.Contains(c.m_itemData.m_shared.m_name)));
                });
            if (food == null) continue;
            // Ownership is claimed before removing so the change is kept on the networked
            // inventory.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            // The eaten prefab is the item's own drop; the animal's matching food is used when
            // that cannot be found.
            var eaten = ObjectDB.instance?.GetItemPrefab(food.m_dropPrefab != null ? food.m_dropPrefab.name : "")?.GetComponent<ItemDrop>()
                ?? foods.FirstOrDefault(c => c != null && c.m_itemData.m_shared.m_name == food.m_shared.m_name);
            if (eaten == null) continue;
            // One item per animal per tick, every 3 s.
            inventory.RemoveItem(food, 1);
            link.tame.OnConsumedItem(eaten);
            Bait.Ate(link.tame, eaten);
            Plugin.Debug("feeder: " + Leash.Name(link) + " ate " + food.m_shared.m_name);
        }
    }

    internal static void Register(ZNetScene scene)
    {
        var chest = scene.GetPrefab("piece_chest_wood");
        // Built once; later scene loads reuse the same prefab.
        if (prefab == null && chest != null) Make(chest, scene.GetPrefab("wood_pole2"));
        Troughs.Register(scene);
        if (prefab == null) return;
        var hash = prefab.name.GetStableHashCode();
        // Added only when the hash is missing, so a repeated registration does not duplicate it.
        if (!scene.m_namedPrefabs.ContainsKey(hash)) { scene.m_prefabs.Add(prefab); scene.m_namedPrefabs.Add(hash, prefab); }
        if (ObjectDB.instance != null) AddToHammer(ObjectDB.instance);
    }

    // Gives the piece its recipe and station, and lets the troughs set up theirs.
    internal static void AddToHammer(ObjectDB db)
    {
        if (db == null) return;
        var hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces; if (hammer == null) return;
        Troughs.AddToHammer(db, hammer);
        if (prefab == null) return;
        var piece = prefab.GetComponent<Piece>();
        piece.m_resources = Item.Requirements(db, Plugin.FeederRecipe.Value, PrefabName);
        piece.m_craftingStation = Item.Station(db, "piece_workbench");
        // Recipe and station are set, then the piece is added to the hammer's list once.
        if (!hammer.m_pieces.Contains(prefab)) hammer.m_pieces.Add(prefab);
    }

    private static void Make(GameObject chest, GameObject pole)
    {
        // An inactive parent keeps the clone from waking and running Awake or network setup as a
        // live chest.
        var holder = new GameObject("WelvotraLeashPieces"); holder.SetActive(false);       // keeps the clone inactive
        UnityEngine.Object.DontDestroyOnLoad(holder);
        // The chest's whole rig, on a clone of itself: same inventory, same drop table.
        prefab = UnityEngine.Object.Instantiate(chest, holder.transform);
        prefab.name = PrefabName;
        var piece = prefab.GetComponent<Piece>();
        piece.m_name = NameToken; piece.m_description = "$piece_welvotra_feeder_desc"; piece.m_icon = Icon();
        var crate = prefab.GetComponent<Container>();
        // Inventory is 4 by 2, so the fill level counts against 8 slots.
        crate.m_name = NameToken; crate.m_width = 4; crate.m_height = 2;
        prefab.AddComponent<Feeder>();
        // The pole's meshes, copied off vanilla's own into a child of the chest.
        if (pole != null)                                // vanilla always has it, but the rest of the mod keeps fail-soft anyway
        {
            var post = new GameObject("post"); post.transform.SetParent(prefab.transform, false);
            Bounds bounds = default; bool boxed = false;
            foreach (var src in pole.GetComponentsInChildren<MeshFilter>(true))
            {
                var render = src.GetComponent<MeshRenderer>(); if (render == null || src.sharedMesh == null) continue;
                var part = new GameObject(src.name);
                part.transform.SetParent(post.transform, false);                          // every pose kept relative to the pole's own root
                // Each mesh's pose is taken relative to the pole's root so the copy rebuilds the
                // pole wherever the post is placed.
                part.transform.localPosition = pole.transform.InverseTransformPoint(src.transform.position);
                part.transform.localRotation = Quaternion.Inverse(pole.transform.rotation) * src.transform.rotation;
                part.transform.localScale = src.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = render.sharedMaterials;
                var meshBounds = src.sharedMesh.bounds;
                // The box is gathered in the post's space from each part's scaled, rotated mesh
                // bounds.
                var at = part.transform.localPosition + part.transform.localRotation * Vector3.Scale(meshBounds.center, part.transform.localScale);
                var size = Vector3.Scale(meshBounds.size, part.transform.localScale);
                if (!boxed) { bounds = new Bounds(at, size); boxed = true; } else bounds.Encapsulate(new Bounds(at, size));
            }
            if (boxed)
            {
                // The post stands beside the chest with its foot on the chest's
                // base, boxed by a collider on the chest's own layer.
                post.transform.localPosition = new Vector3(1.05f, -bounds.min.y, 0f);
                var box = post.AddComponent<BoxCollider>();
                box.center = bounds.center; box.size = bounds.size;
                var chestCollider = prefab.GetComponentInChildren<Collider>();
                // The collider takes the chest's layer so it is hit the same way as the chest.
                if (chestCollider != null) post.layer = chestCollider.gameObject.layer;
            }
        }
        Plugin.Log("feeder piece made from " + chest.name);
    }

    internal static void Words(Localization localization, MethodInfo add, bool ru)     // generated text only; vanilla's pieces' own wording stays in the game
    {
        // Localization keys are stored without the leading $.
        add.Invoke(localization, new object[] { NameToken.Substring(1), ru ? "Коновязь с кормушкой" : "Hitching post with feeder" });
        add.Invoke(localization, new object[] { NameToken.Substring(1) + "_desc",
            ru ? "Положи корм внутрь. Привязанные к ней и приручённые звери в загоне рядом едят сами; сытые размножаются."
               : "Put food inside. Creatures tied to it and tamed ones in the pen around eat by themselves; fed ones breed." });
        Troughs.Words(localization, add, ru);
    }

    // Whether the object is part of a feeder.
    internal static bool Is(GameObject go) => go != null && go.GetComponentInParent<Feeder>() != null;

    private static Sprite Icon()                              // a trough of hay beside a hitching post
    {
        var tile = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var pixel = new Color[128 * 128];
        var wood = new Color(.52f, .34f, .18f); var dark = new Color(.30f, .19f, .10f); var fiber = new Color(.86f, .74f, .36f);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                var c = Color.clear;
                if (x is >= 14 and < 84 && y is >= 20 and < 60) c = (y % 10 < 2) ? dark : wood;     // the trough
                if (x is >= 18 and < 80 && y is >= 60 and < 70) c = fiber;                          // the hay inside
                if (x is >= 96 and < 108 && y is >= 12 and < 112) c = (x % 6 < 1) ? dark : wood;     // the post
                if (x is >= 84 and < 100 && y is >= 90 and < 96) c = dark;                          // the loop
                // Later rules paint over earlier ones, so the hay covers the trough's top rows and
                // the loop overlaps the post's edge.
                pixel[y * 128 + x] = c;
            }
        tile.SetPixels(pixel); tile.Apply();
        return Sprite.Create(tile, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 100f);
    }
}

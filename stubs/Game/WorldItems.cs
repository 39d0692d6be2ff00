// Stand-in for the game's item, piece and recipe assets: plain prefabs under the names src/ looks up.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Builds item and piece prefabs from text rows and registers each one by name in built, where Get
/// and Requirements look them up. Call Items first, then Pieces, then Recipes: piece costs are
/// resolved through built, and pieces and recipes find stations through the stations map that
/// Pieces fills. Each Table row splits on '|' into prefab name, shown name, kind letter, food,
/// weight and stack size, and the numbers are parsed with the invariant culture. A cost string such
/// as "Wood:3,Stone:2" becomes requirements, and any name with no ItemDrop is dropped without
/// notice. The hammer's PieceTable is a single object created on first use, and Pieces fills it
/// with every piece except the Karve.
/// </summary>
public static class WorldItems
{
    // Prefab | shown name | kind (M material, C food, T tool, W weapon, U misc) | food | weight | stack
    private static readonly string[] Table =
    {
        "Wood|Wood|M|0|2|50", "Stone|Stone|M|0|2|50", "Resin|Resin|M|0|0.3|100", "LeatherScraps|Leather scraps|M|0|0.5|50",
        "DeerHide|Deer hide|M|0|1|50", "TrollHide|Troll hide|M|0|2|50", "LoxPelt|Lox pelt|M|0|2|50", "ScaleHide|Scale hide|M|0|1|50",
        "Iron|Iron|M|0|3|30", "Chain|Chain|M|0|1|20", "Dandelion|Dandelion|M|0|0.1|50", "Thistle|Thistle|M|0|0.1|50",
        "Barley|Barley|M|0|0.1|50", "Flax|Flax|M|0|0.1|50", "Entrails|Entrails|M|0|0.3|50", "FreezeGland|Freeze gland|M|0|0.5|50",
        "Fiddleheadfern|Fiddlehead|M|0|0.1|50", "MushroomSmokePuff|Smoke puff|M|0|0.1|50",
        "RawMeat|Boar meat|M|0|1|50", "DeerMeat|Deer meat|M|0|1|50", "NeckTail|Neck tail|M|0|0.5|50", "WolfMeat|Wolf meat|M|0|1|50",
        "LoxMeat|Lox meat|M|0|1|50", "ChickenMeat|Chicken meat|M|0|1|50", "HareMeat|Hare meat|M|0|1|50", "BjornMeat|Bear meat|M|0|1|50",
        "BugMeat|Seeker meat|M|0|1|50", "AsksvinMeat|Asksvin tail|M|0|1|50", "VoltureMeat|Volture meat|M|0|1|50",
        "SerpentMeat|Serpent meat|M|0|1|50", "BoneMawSerpentMeat|Bonemaw meat|M|0|1|50",
        "FishRaw|Raw fish|M|0|0.5|50", "Fish1|Perch|M|0|1|20", "Fish2|Pike|M|0|1|20", "Fish3|Tuna|M|0|1|20", "Fish4_cave|Tetra|M|0|1|20",
        "Fish5|Trollfish|M|0|1|20", "Fish6|Giant herring|M|0|1|20", "Fish7|Grouper|M|0|1|20", "Fish8|Coral cod|M|0|1|20",
        "Fish9|Anglerfish|M|0|1|20", "Fish10|Northern salmon|M|0|1|20", "Fish11|Magmafish|M|0|1|20", "Fish12|Pufferfish|M|0|1|20",
        "Raspberry|Raspberries|C|7|0.1|50", "Blueberries|Blueberries|C|8|0.1|50", "Cloudberry|Cloudberries|C|13|0.1|50",
        "Carrot|Carrot|C|10|0.3|50", "Turnip|Turnip|C|12|0.3|50", "Onion|Onion|C|13|0.3|50", "Mushroom|Mushroom|C|15|0.1|50",
        "MushroomYellow|Yellow mushroom|C|10|0.1|50", "MushroomBlue|Blue mushroom|C|20|0.1|50", "MushroomMagecap|Magecap|C|25|0.1|50",
        "MushroomJotunPuffs|Jotun puffs|C|25|0.1|50", "Vineberry|Vineberry cluster|C|30|0.1|50", "Honey|Honey|C|8|0.2|50",
        "CookedMeat|Cooked boar meat|C|30|1|20", "CookedDeerMeat|Cooked deer meat|C|35|1|20", "NeckTailGrilled|Grilled neck tail|C|25|0.5|20",
        "CookedWolfMeat|Cooked wolf meat|C|45|1|20", "CookedLoxMeat|Cooked lox meat|C|50|1|20", "CookedChickenMeat|Cooked chicken meat|C|60|1|20",
        "CookedHareMeat|Cooked hare meat|C|60|1|20", "CookedBjornMeat|Cooked bear steak|C|40|1|20", "CookedBugMeat|Cooked seeker meat|C|60|1|20",
        "CookedAsksvinMeat|Cooked asksvin tail|C|70|1|20", "CookedVoltureMeat|Cooked volture meat|C|70|1|20", "FishCooked|Cooked fish|C|45|0.5|20",
        "Bread|Bread|C|50|0.5|10", "CarrotSoup|Carrot soup|C|45|1|10", "TurnipStew|Turnip stew|C|50|1|10", "Sausages|Sausages|C|55|0.1|20",
        "BoarJerky|Boar jerky|C|23|0.1|20", "QueensJam|Queens jam|C|40|1|10",
        "Hammer|Hammer|T|0|2|1", "Club|Club|W|0|2|1", "SaddleLox|Lox saddle|U|0|20|1",
    };

    private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, CraftingStation> stations = new Dictionary<string, CraftingStation>();
    private static PieceTable hammerTable;
    private static Mesh cube;
    private static Material wood;

    // An item or piece prefab built here, by name (null when absent).
    public static GameObject Get(string name)
    {
        return built.TryGetValue(name, out GameObject go) && go != null ? go : null;
    }

    // The item prefabs (ItemDrop + ZNetView + Rigidbody + collider on layer "item"); build them first.
    public static List<GameObject> Items(Transform holder)
    {
        List<GameObject> items = new List<GameObject>();
        foreach (string line in Table)
        {
            string[] f = line.Split('|');
            float food = float.Parse(f[3], CultureInfo.InvariantCulture);
            GameObject go = Node(f[0], holder, "item");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().mass = 1f;
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = f[1];
            shared.m_description = f[1] + ".";
            shared.m_itemType = f[2] == "C" ? ItemDrop.ItemData.ItemType.Consumable
                : f[2] == "T" ? ItemDrop.ItemData.ItemType.Tool
                : f[2] == "W" ? ItemDrop.ItemData.ItemType.OneHandedWeapon
                : f[2] == "U" ? ItemDrop.ItemData.ItemType.Misc
                : ItemDrop.ItemData.ItemType.Material;
            shared.m_food = food;
            shared.m_foodStamina = food * 0.5f;
            shared.m_weight = float.Parse(f[4], CultureInfo.InvariantCulture);
            shared.m_maxStackSize = int.Parse(f[5], CultureInfo.InvariantCulture);
            shared.m_useDurability = f[2] == "T" || f[2] == "W";
            shared.m_teleportable = f[0] != "Iron";
            drop.m_itemData.m_durability = shared.m_maxDurability;
            drop.m_itemData.m_dropPrefab = go;
            if (f[0] == "Hammer") shared.m_buildPieces = HammerTable(holder);
            items.Add(go);
        }
        return items;
    }

    // The pieces: stations, chest, pole, beam, fence, wall, cart, ship and portal; build them after Items.
    public static List<GameObject> Pieces(Transform holder)
    {
        stations.Clear();
        List<GameObject> pieces = new List<GameObject>();
        // The workbench is built and registered before any other piece so that later pieces with
        // needsBench can find it through FindStation; the bench itself is built with needsBench
        // false and so requires no station.
        GameObject bench = MakePiece(holder, "piece_workbench", "Workbench", new Vector3(2f, 1f, 1f), "Wood:10", false);
        Station(bench, "$piece_workbench");
        pieces.Add(bench);
        GameObject forge = MakePiece(holder, "forge", "Forge", new Vector3(2f, 1.5f, 1.5f), "Stone:4,Wood:10", true);
        Station(forge, "$piece_forge");
        pieces.Add(forge);
        GameObject cauldron = MakePiece(holder, "piece_cauldron", "Cauldron", new Vector3(1f, 0.8f, 1f), "Iron:10", true);
        Station(cauldron, "$piece_cauldron");
        pieces.Add(cauldron);

        GameObject chest = MakePiece(holder, "piece_chest_wood", "Chest", new Vector3(1.4f, 0.8f, 0.8f), "Wood:10", true);
        Container box = chest.AddComponent<Container>();
        box.m_name = "Chest";
        box.m_width = 5;
        box.m_height = 2;
        pieces.Add(chest);

        pieces.Add(MakePiece(holder, "wood_pole2", "Wood pole", new Vector3(0.2f, 2f, 0.2f), "Wood:1", true));
        pieces.Add(MakePiece(holder, "wood_beam", "Wood beam", new Vector3(2f, 0.2f, 0.2f), "Wood:1", true));
        pieces.Add(MakePiece(holder, "wood_fence", "Wood fence", new Vector3(2f, 1.2f, 0.15f), "Wood:2", true));
        pieces.Add(MakePiece(holder, "woodwall", "Wood wall", new Vector3(2f, 2f, 0.2f), "Wood:2", true));

        GameObject cart = MakePiece(holder, "Cart", "Cart", new Vector3(1.6f, 1f, 2.4f), "Wood:20", true, "vehicle");
        cart.AddComponent<Rigidbody>().mass = 20f;
        GameObject shaft = new GameObject("AttachPoint");
        shaft.transform.SetParent(cart.transform, false);
        shaft.transform.localPosition = new Vector3(0f, 0.8f, 1.8f);
        // The cart itself is what is aimed at (its hover and use come first); the load is inside it.
        Vagon vagon = cart.AddComponent<Vagon>();
        Container load = cart.AddComponent<Container>();
        load.m_name = "Cart";
        load.m_width = 6;
        load.m_height = 3;
        vagon.m_attachPoint = shaft.transform;
        vagon.m_container = load;
        pieces.Add(cart);

        GameObject karve = MakePiece(holder, "Karve", "Karve", new Vector3(2.5f, 1.2f, 8f), "Wood:30", true, "vehicle");
        karve.AddComponent<Rigidbody>().mass = 1000f;
        karve.AddComponent<Ship>().m_name = "Karve";
        pieces.Add(karve);

        GameObject portal = MakePiece(holder, "portal_wood", "Portal", new Vector3(2f, 3f, 0.5f), "Wood:20", true);
        portal.AddComponent<Portal>();
        pieces.Add(portal);

        PieceTable table = HammerTable(holder);
        table.m_pieces.Clear();
        foreach (GameObject p in pieces) if (p.name != "Karve") table.m_pieces.Add(p);
        return pieces;
    }

    // A few of the game's recipes, at the stations built by Pieces.
    public static List<Recipe> Recipes(List<GameObject> items)
    {
        string[] rows =
        {
            "Hammer||Wood:3,Stone:2", "Club||Wood:6", "SaddleLox|piece_workbench|LoxPelt:5,LeatherScraps:10",
            "Chain|forge|Iron:2", "Bread|piece_cauldron|Barley:4", "CarrotSoup|piece_cauldron|Carrot:3,Mushroom:1",
            "QueensJam|piece_cauldron|Raspberry:8,Blueberries:6", "Sausages|piece_cauldron|Entrails:4,RawMeat:1,Thistle:4",
            "TurnipStew|piece_cauldron|RawMeat:1,Turnip:3", "BoarJerky|piece_cauldron|RawMeat:1,Honey:1",
        };
        List<Recipe> recipes = new List<Recipe>();
        foreach (string row in rows)
        {
            string[] f = row.Split('|');
            GameObject item = items.Find(i => i != null && i.name == f[0]);
            if (item == null) continue;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + f[0];
            recipe.m_item = item.GetComponent<ItemDrop>();
            // An empty station field, as in the Hammer and Club rows, makes FindStation return
            // null, so those recipes need no station and are repaired without one.
            recipe.m_craftingStation = FindStation(f[1]);
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_resources = Requirements(f[2], items);
            recipes.Add(recipe);
        }
        return recipes;
    }

    private static GameObject Node(string name, Transform holder, string layer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder, false);
        go.layer = LayerMask.NameToLayer(layer);
        built[name] = go;
        return go;
    }

    // A box-shaped piece standing on its base: ZNetView, collider, a mesh child, Piece, WearNTear.
    private static GameObject MakePiece(Transform holder, string name, string shown, Vector3 size, string cost, bool needsBench, string layer = "piece")
    {
        GameObject go = Node(name, holder, layer);
        go.AddComponent<ZNetView>();
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.size = size;
        collider.center = new Vector3(0f, size.y / 2f, 0f);
        GameObject model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.transform.localPosition = collider.center;
        model.transform.localScale = size;
        model.AddComponent<MeshFilter>().sharedMesh = Cube();
        model.AddComponent<MeshRenderer>().sharedMaterial = Wood();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = shown;
        piece.m_description = shown + ".";
        piece.m_resources = Requirements(cost, null);
        piece.m_craftingStation = needsBench ? FindStation("piece_workbench") : null;
        go.AddComponent<WearNTear>();
        return go;
    }

    private static void Station(GameObject go, string token)
    {
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = token;
        station.m_level = 5;
        stations[go.name] = station;
    }

    private static CraftingStation FindStation(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (stations.TryGetValue(name, out CraftingStation station) && station != null) return station;
        foreach (CraftingStation s in Resources.FindObjectsOfTypeAll<CraftingStation>())
            if (s.name == name) return s;
        return null;
    }

    // "Wood:3,Stone:2" from the given items (or the items built here).
    private static Piece.Requirement[] Requirements(string text, List<GameObject> items)
    {
        List<Piece.Requirement> list = new List<Piece.Requirement>();
        foreach (string part in text.Split(','))
        {
            string[] pair = part.Split(':');
            GameObject item = items != null ? items.Find(i => i != null && i.name == pair[0]) : Get(pair[0]);
            if (item == null || item.GetComponent<ItemDrop>() == null) continue;
            list.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = int.Parse(pair[1], CultureInfo.InvariantCulture), m_recover = true });
        }
        return list.ToArray();
    }

    private static PieceTable HammerTable(Transform holder)
    {
        if (hammerTable == null)
        {
            GameObject go = new GameObject("_HammerPieceTable");
            go.transform.SetParent(holder, false);
            hammerTable = go.AddComponent<PieceTable>();
        }
        return hammerTable;
    }

    private static Mesh Cube()
    {
        if (cube != null) return cube;
        cube = new Mesh();
        cube.name = "cube";
        List<Vector3> corners = new List<Vector3>();
        for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
        cube.vertices = corners.ToArray();
        cube.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        cube.RecalculateBounds();
        return cube;
    }

    private static Material Wood()
    {
        if (wood != null) return wood;
        wood = new Material(Shader.Find("Standard"));
        wood.name = "wood";
        wood.color = new Color(0.52f, 0.34f, 0.18f);
        return wood;
    }
}

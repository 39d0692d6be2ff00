// Stand-in for the host program's part: builds the world, loads the plug-in as the mod loader does,
// raises the game's start events, and runs one frame per line of input; the player's profile and the
// game's prefs are kept in the settings folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    static GameObject s_look;
    static int s_messages;
    static int s_consoleLines;
    static Dictionary<Minimap.PinData, string> s_pins = new Dictionary<Minimap.PinData, string>();

    static string Profile => Path.Combine(BepInEx.Paths.ConfigPath, "player.profile");

    public static Player Boot(Type plugin)
    {
        Engine.Reset();
        ZInput.SetInput(null, 0f);
        ZInput.SetInput(null, 0f);
        s_look = null;
        Unpatch(plugin);
        PlayerPrefs.Load(Path.Combine(BepInEx.Paths.ConfigPath, "playerprefs.cfg"));
        new ZDOMan();
        new ZRoutedRpc();
        new Localization();

        // The ground: a big box on layer "terrain" whose top is at y = 0.
        GameObject terrain = new GameObject("Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.transform.position = new Vector3(0f, -5f, 0f);
        terrain.AddComponent<BoxCollider>().size = new Vector3(4000f, 10f, 4000f);

        // The prefabs, under an inactive holder (items first: the creatures look up their foods).
        GameObject holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        List<GameObject> items = WorldItems.Items(holder.transform);
        List<GameObject> pieces = WorldItems.Pieces(holder.transform);
        List<GameObject> creatures = WorldCreatures.Prefabs(holder.transform);
        GameObject playerPrefab = WorldCreatures.PlayerPrefab(holder.transform);
        List<Recipe> recipes = WorldItems.Recipes(items);

        // The game's managers, built inactive so that they wake with the plug-in's patches on.
        GameObject main = Inactive("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<Minimap>();
        main.AddComponent<TextInput>();
        main.AddComponent<Tutorial>();
        main.AddComponent<KeyHints>();
        main.AddComponent<AudioMan>();
        main.AddComponent<Console>();
        main.AddComponent<Menu>();
        GameObject camera = Inactive("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        GameObject dbObject = Inactive("_ObjectDB");
        ObjectDB db = dbObject.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.m_recipes.AddRange(recipes);
        StatusEffect puke = ScriptableObject.CreateInstance<StatusEffect>();
        puke.name = "Puke";
        puke.m_name = "$se_puke_name";
        GameObject pukeEffect = new GameObject("vfx_Puke");
        pukeEffect.transform.SetParent(holder.transform, false);
        puke.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = pukeEffect } };
        db.m_StatusEffects.Add(puke);
        GameObject sceneObject = Inactive("_ZNetScene");
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(creatures);
        scene.m_prefabs.Add(playerPrefab);
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.AddRange(pieces);
        GameObject gameObject = Inactive("_Game");
        gameObject.AddComponent<Game>();

        // The mod loader: a manager object with the plug-in added, so its Awake binds and patches.
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent(plugin);

        // The game's start events, in order.
        main.SetActive(true);
        camera.SetActive(true);
        dbObject.SetActive(true);
        sceneObject.SetActive(true);
        Localization.instance.SetupLanguage(PlayerPrefs.GetString("language", "English"));
        gameObject.SetActive(true);
        Step();

        // The local player with leash items, a lasso, baits and foods in the bag.
        Player player = Object.Instantiate(scene.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.gameObject.name = "Player";
        player.SetLocalPlayer();
        Inventory bag = player.GetInventory();
        foreach (string name in new[] { "WelvotraLeash", "WelvotraLeashStrap", "WelvotraLeashChain", "WelvotraLasso" })
            bag.AddItem(name, 1);
        foreach (GameObject item in db.m_items)
            if (item != null && item.name.StartsWith("WelvotraBait")) bag.AddItem(item.name, 5);
        bag.AddItem("Carrot", 5);
        bag.AddItem("Raspberry", 5);
        bag.AddItem("Barley", 5);
        bag.AddItem("RawMeat", 3);
        // The hammer, and about twice what the plug-in's recipes and pieces ask for by default: leashes,
        // lasso and its three upgrades, baits, saddles, trough and feeder, and wood for a pen's fence.
        bag.AddItem("Hammer", 1);
        foreach (string pair in ("LeatherScraps:66,Resin:30,TrollHide:12,Iron:6,LoxPelt:6,ScaleHide:8,DeerHide:18,Wood:60,"
            + "Raspberry:6,Blueberries:6,Honey:2,RawMeat:4,Dandelion:4,Cloudberry:6,Barley:6").Split(','))
            bag.AddItem(pair.Split(':')[0], int.Parse(pair.Split(':')[1], CultureInfo.InvariantCulture));

        // A few creatures, pieces, a cart, a ship and two portals.
        Spawn("Boar", "Boar", new Vector3(3f, 0f, 3f), true);
        Spawn("Wolf", "Wolf", new Vector3(-3f, 0f, 3f), true);
        Spawn("Boar", "Boar(wild)", new Vector3(-15f, 0f, 15f), false);
        Spawn("Boar_piggy", "Boar_piggy", new Vector3(-13f, 0f, 16f), false);
        Spawn("Deer", "Deer", new Vector3(15f, 0f, 12f), false);
        Spawn("Lox", "Lox", new Vector3(-20f, 0f, -15f), false);
        Spawn("wood_pole2", "wood_pole2", new Vector3(2f, 0f, -4f), false);
        Spawn("piece_workbench", "piece_workbench", new Vector3(-5f, 0f, -4f), false);
        Spawn("piece_chest_wood", "piece_chest_wood", new Vector3(-7f, 0f, -1f), false);
        Spawn("Cart", "Cart", new Vector3(7f, 0f, -2f), false);
        Spawn("Karve", "Karve", new Vector3(25f, 0f, -20f), false);
        Spawn("portal_wood", "portal_wood", new Vector3(10f, 0f, -10f), false);
        Spawn("portal_wood", "portal_wood", new Vector3(300f, 0f, 300f), false);
        // The spawn system: now and then a wild deer near the player, up to two around.
        GameObject spawns = new GameObject("_SpawnSystem");
        spawns.AddComponent<SpawnSystem>().m_spawners.Add(new SpawnSystem.SpawnData
            { m_name = "Deer", m_prefab = scene.GetPrefab("Deer"), m_spawnInterval = 120f, m_maxSpawned = 2 });
        // A player kept from an earlier session comes back as saved.
        if (File.Exists(Profile)) player.Load(new ZPackage(File.ReadAllBytes(Profile)));

        for (int i = 0; i < 10; i++) Step();
        s_messages = 0;
        s_pins = new Dictionary<Minimap.PinData, string>();
        s_consoleLines = Console.instance != null ? Console.instance.m_lines.Count : 0;
        return player;
    }

    // One line of input is one frame (or N for "wait N"); returns what the player sees after it.
    public static string Frame(string line)
    {
        line = (line ?? "").Trim();
        var output = new List<string>();
        var held = new List<KeyCode>();
        float wheel = 0f;
        int frames = 1;
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string head = words.Length > 0 ? words[0].ToLowerInvariant() : "";
        string rest = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        Player player = Player.m_localPlayer;
        switch (head)
        {
            case "look":
                s_look = rest.Length > 0 ? Find(rest) : null;
                if (rest.Length > 0 && s_look == null) output.Add("? nothing named " + rest);
                break;
            case "walk":
                if (words.Length == 3 && player != null
                    && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    player.WalkTo(new Vector3(x, 0f, z));
                else output.Add("? walk X Z");
                break;
            case "wait":
                if (!int.TryParse(rest, out frames) || frames < 0) { frames = 1; output.Add("? wait N"); }
                break;
            case "click":
                if (words.Length > 2 && int.TryParse(words[words.Length - 1], out int nth)) GUI.Click(rest.Substring(0, rest.LastIndexOf(' ')).Trim(), nth);
                else GUI.Click(rest);
                break;
            case "text":
                if (TextInput.instance != null) TextInput.instance.Submit(rest);
                break;
            case "console":
                if (Console.instance != null) Console.instance.TryRunCommand(rest);
                break;
            case "craft":
            case "upgrade":
                if (player != null) Craft(player, rest, head == "upgrade", output);
                break;
            case "build":
                if (player != null) Build(player, words, output);
                break;
            case "put":
            case "take":
                if (player != null) Move(player, words, head == "put", output);
                break;
            case "drop":
            case "use":
            case "tooltip":
                if (player != null) Bag(player, head, rest, output);
                break;
            default:
                for (int i = 0; i < words.Length; i++)
                {
                    if (words[i] == "wheel" && i + 1 < words.Length
                        && float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                    {
                        wheel = w;
                        i++;
                    }
                    else if (!char.IsDigit(words[i][0]) && Enum.TryParse(words[i], true, out KeyCode key)) held.Add(key);
                    else output.Add("? " + words[i]);
                }
                break;
        }
        for (int i = 0; i < frames; i++)
        {
            ZInput.SetInput(i == 0 ? held : null, i == 0 ? wheel : 0f);
            Step();
        }
        output.Insert(0, "frame " + Engine.Frame);
        See(output);
        return string.Join("\n", output) + "\n";
    }

    static void Step()
    {
        Player player = Player.m_localPlayer;
        if (s_look != null && player != null)
        {
            Collider collider = s_look.GetComponentInChildren<Collider>();
            Vector3 at = collider != null ? collider.bounds.center : s_look.transform.position + Vector3.up * 0.5f;
            player.Look(at - player.EyePoint());
        }
        Engine.Step();
    }

    // The hover text, what is aimed at, new messages and console lines, the key hints and the GUI's texts.
    static void See(List<string> output)
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Hoverable hoverable = InParents<Hoverable>(player.GetHoverObject());
            if (hoverable != null) output.Add("hover: " + Plain(hoverable.GetHoverText()).Replace("\n", "\n       "));
            Character creature = player.GetHoverCreature();
            if (creature != null)
            {
                string name = Localization.instance != null ? Localization.instance.Localize(creature.m_name) : creature.m_name;
                float distance = Vector3.Distance(player.transform.position, creature.transform.position);
                output.Add("aim: " + name + " " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m");
            }
        }
        for (; s_messages < MessageHud.Log.Count; s_messages++) output.Add("msg: " + Plain(MessageHud.Log[s_messages]));
        if (Console.instance != null)
            for (; s_consoleLines < Console.instance.m_lines.Count; s_consoleLines++) output.Add("console: " + Console.instance.m_lines[s_consoleLines]);
        string hints = KeyHints.instance != null ? KeyHints.instance.GetHintLine() : "";
        if (!string.IsNullOrEmpty(hints)) output.Add("hints: " + hints);
        string last = null;
        foreach (string text in GUI.Drawn)
        {
            string plain = Plain(text);
            // A shadow and the text drawn over it come one after the other: shown once.
            if (plain == last) { last = null; continue; }
            last = plain;
            if (plain.Length > 0) output.Add("gui: " + plain.Replace("\n", "\n     "));
        }
        // The minimap's pins added, moved (or renamed) and removed since the last frame.
        var pins = new Dictionary<Minimap.PinData, string>();
        foreach (Minimap.PinData pin in Minimap.instance != null ? Minimap.instance.m_pins : new List<Minimap.PinData>())
        {
            pins[pin] = pin.m_name + " (" + pin.m_pos.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + pin.m_pos.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
            if (!s_pins.TryGetValue(pin, out string was)) output.Add("pin added: " + pins[pin]);
            else if (was != pins[pin]) output.Add("pin moved: " + pins[pin]);
        }
        foreach (KeyValuePair<Minimap.PinData, string> gone in s_pins)
            if (!pins.ContainsKey(gone.Key)) output.Add("pin removed: " + gone.Value);
        s_pins = pins;
    }

    // The player's profile written into the settings folder, as the game keeps a character between sessions.
    public static void Save()
    {
        if (Player.m_localPlayer == null) return;
        var pkg = new ZPackage();
        Player.m_localPlayer.Save(pkg);
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllBytes(Profile, pkg.GetArray());
    }

    // ---- the bag: crafting, building, containers, dropping, using and tooltips (names are prefab names)

    static ItemDrop.ItemData InBag(Inventory inventory, string name) =>
        inventory.GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // Crafts NAME from its recipe, or raises the quality of the NAME in the bag by one, as the crafting window does.
    static void Craft(Player player, string name, bool upgrade, List<string> output)
    {
        Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.gameObject.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        ItemDrop.ItemData item = upgrade ? InBag(player.GetInventory(), name) : null;
        if (recipe == null) output.Add("? no recipe for " + name);
        else if (upgrade && item == null) output.Add("? no " + name + " in the bag");
        else if (upgrade && item.m_quality >= item.m_shared.m_maxQuality) output.Add("? " + name + " is at its highest quality");
        else CraftingStation.Craft(player, recipe, upgrade ? item.m_quality + 1 : 1);
    }

    // Places a piece of the hammer's list at (X, 0, Z), turned by DEGREES.
    static void Build(Player player, string[] words, List<string> output)
    {
        float x = 0f, z = 0f, turn = 0f;
        if (words.Length < 4 || words.Length > 5 || !Number(words[2], out x) || !Number(words[3], out z) || words.Length == 5 && !Number(words[4], out turn))
        {
            output.Add("? build NAME X Z [DEGREES]");
            return;
        }
        ItemDrop.ItemData hammer = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_buildPieces != null);
        GameObject piece = hammer != null ? hammer.m_shared.m_buildPieces.m_pieces.Find(p => p != null && p.name.Equals(words[1], StringComparison.OrdinalIgnoreCase)) : null;
        if (hammer == null) output.Add("? no hammer in the bag");
        else if (piece == null) output.Add("? the hammer has no piece " + words[1]);
        else Piece.Build(player, piece, new Vector3(x, 0f, z), Quaternion.Euler(0f, turn, 0f));
    }

    // Moves N of NAME between the bag and the container aimed at (a chest, a trough, a feeder, the cart).
    static void Move(Player player, string[] words, bool put, List<string> output)
    {
        Container container = InParents<Container>(player.GetHoverObject());
        if (words.Length != 3 || !int.TryParse(words[2], out int amount) || amount < 1) { output.Add("? " + words[0] + " NAME N"); return; }
        if (container == null) { output.Add("? no container aimed at"); return; }
        Inventory from = put ? player.GetInventory() : container.GetInventory();
        Inventory to = put ? container.GetInventory() : player.GetInventory();
        int moved = 0;
        for (ItemDrop.ItemData item; moved < amount && (item = InBag(from, words[1])) != null; )
        {
            int step = to.MoveItemToThis(from, item, amount - moved);
            if (step == 0) break;
            moved += step;
        }
        if (moved < amount) output.Add("? moved " + moved + " of " + amount + " " + words[1]);
    }

    // Drops one NAME in front of the player, uses it on what is aimed at, or shows its tooltip.
    static void Bag(Player player, string head, string name, List<string> output)
    {
        ItemDrop.ItemData item = InBag(player.GetInventory(), name);
        if (item == null) output.Add("? no " + name + " in the bag");
        else if (head == "drop") player.DropItem(player.GetInventory(), item, 1);
        else if (head == "use") player.UseItem(item);
        else
        {
            string text = item.m_shared.m_name + "\n" + ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f);
            output.Add("tooltip: " + Plain(Localization.instance != null ? Localization.instance.Localize(text) : text).Replace("\n", "\n         "));
        }
    }

    static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    static string Plain(string text) => Regex.Replace(text ?? "", "</?(color|b|i|size)(=[^>]*)?>", "");

    static GameObject Inactive(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    static GameObject Spawn(string prefab, string name, Vector3 position, bool tame)
    {
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null) return null;
        GameObject go = Object.Instantiate(source, position, Quaternion.identity);
        go.name = name;
        if (tame && go.GetComponent<Character>() != null) go.GetComponent<Character>().SetTamed(true);
        return go;
    }

    // An active object by its name, else the nearest whose name is NAME(...) such as "Karve(Clone)".
    static GameObject Find(string name)
    {
        GameObject exact = GameObject.Find(name);
        if (exact != null) return exact;
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        GameObject best = null;
        foreach (Transform t in Engine.All<Transform>())
        {
            string n = t.gameObject.name;
            if (!n.Equals(name, StringComparison.OrdinalIgnoreCase) && !n.StartsWith(name + "(", StringComparison.OrdinalIgnoreCase)) continue;
            if (best == null || Vector3.Distance(from, t.position) < Vector3.Distance(from, best.transform.position)) best = t.gameObject;
        }
        return best;
    }

    static T InParents<T>(GameObject go) where T : class
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            foreach (Component c in t.GetComponents<Component>())
                if (c is T found) return found;
        return null;
    }

    // Patches left by an earlier boot in this process are removed, so the plug-in's Awake patches once.
    static void Unpatch(Type plugin)
    {
        var info = (BepInEx.BepInPlugin)Attribute.GetCustomAttribute(plugin, typeof(BepInEx.BepInPlugin));
        Type harmony = Type.GetType("HarmonyLib.Harmony, 0Harmony");
        if (info == null || harmony == null) return;
        object instance = Activator.CreateInstance(harmony, info.GUID);
        harmony.GetMethod("UnpatchAll", new[] { typeof(string) }).Invoke(instance, new object[] { info.GUID });
    }
}

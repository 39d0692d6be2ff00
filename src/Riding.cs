/*
 * Adds saddles for tamed creatures and draws leash ropes as tube meshes. Two saddle items are
 * cloned from the lox saddle, each with its own shared data, added to the object database with
 * workbench recipes built from config, and added to the scene's prefab tables. Augment reads the
 * Mounts list and records where a lox's seat sits, scaled to each listed creature. Fit then gives
 * each spawned creature a copy of that seat on its nearest spine bone. Wake and Steer link such a
 * seat to its creature and drive its AI from the rider's controls. Rope turns a row of points into
 * a smoothed tube mesh, with one cached material per rope kind.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using UnityEngine.Rendering;
using System.Linq;
using BepInEx.Configuration;
using System;
using System.Reflection;
using Splatform;

namespace Leash
{
  /// <summary>
  /// Holds the two saddle specs and the per-creature mount table as static state, shared by the
  /// registration, fitting and steering methods below.
  /// </summary>
  internal static class Riding
  {
    /// <summary>
    /// Fixed text for one saddle, its config entries once Bind has run, and its built prefab in
    /// made, which stays null until Ensure finds the lox saddle to copy.
    /// </summary>
    internal sealed class Spec
    {
      internal string prefab, token, ru, en, descRu, descEn;
      internal ConfigEntry<string> recipe;
      internal ConfigEntry<int> level;
      internal GameObject made;
    }

    internal static readonly Spec Bear = new Spec
    {
      prefab = "WelvotraSaddleBear", token = "$item_welvotra_saddle_bear",
      ru = "Медвежье седло", en = "Bear saddle",
      descRu = "Седло для приручённого медведя. Используй его на медведе, потом садись (E). Управление как у локса.",
      descEn = "A saddle for a tamed bear. Use it on the bear, then mount (E). It rides like a lox."
    };

    internal static readonly Spec Deer = new Spec
    {
      prefab = "WelvotraSaddleDeer", token = "$item_welvotra_saddle_deer",
      ru = "Оленье седло", en = "Deer saddle",
      descRu = "Лёгкое седло для приручённого оленя: быстрый, но быстро устаёт. Используй на олене, потом садись (E).",
      descEn = "A light saddle for a tamed deer: fast, but tires quickly. Use it on the deer, then mount (E)."
    };

    /// <summary>
    /// Every loop over saddles goes through this array, so a saddle missing from it is never built,
    /// registered or named.
    /// </summary>
    private static readonly Spec[] Specs = { Bear, Deer };
    private static GameObject holder;
    private static GameObject loxSeat;

    /// <summary>
    /// Matches on the shared name, which Ensure sets to the spec's token, so only items built from
    /// these specs count; a null item or one without shared data gives false.
    /// </summary>
    internal static bool IsSaddle(ItemDrop.ItemData item) =>
      item?.m_shared != null && Specs.Any(s => s.token == item.m_shared.m_name);

    /// <summary>
    /// Explains a saddle being refused: a saddle this creature does not take gets the fit message,
    /// and the right saddle on an untamed creature gets its tameness percentage. A matching saddle
    /// on a tamed creature gets no message.
    /// </summary>
    internal static void Refused(Tameable tame, Humanoid user, ItemDrop.ItemData item)
    {
      if (!IsSaddle(item) || user == null) return;
      Character c = tame.GetComponent<Character>();
      if (tame.m_saddleItem == null || tame.m_saddleItem.m_itemData.m_shared.m_name != item.m_shared.m_name)
        user.Message(MessageHud.MessageType.Center,
          Plugin.T("Это седло не для этого зверя", "This saddle does not fit this creature"));
      else if (c != null && !c.IsTamed())
        user.Message(MessageHud.MessageType.Center,
          Plugin.T($"Сначала приручи: {tame.GetTameness()}% (поводок держит и дикого, но седло — только ручного)",
                   $"Tame it first: {tame.GetTameness()}% (a leash holds a wild one too, a saddle only a tame one)"));
    }

    /// <summary>
    /// Must run before Register, since Register reads recipe.Value and level.Value and would
    /// dereference null entries otherwise.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
      Bear.recipe = config.Bind("Riding", "BearSaddleIngredients", "DeerHide:6,LeatherScraps:6,Resin:4",
        "Из чего делается медвежье седло (верстак).");
      Bear.level = config.Bind("Riding", "BearSaddleStationLevel", 2,
        new ConfigDescription("Уровень верстака для медвежьего седла.", new AcceptableValueList<int>(1, 2, 3, 4, 5)));
      Deer.recipe = config.Bind("Riding", "DeerSaddleIngredients", "DeerHide:3,LeatherScraps:4",
        "Из чего делается оленье седло (верстак).");
      Deer.level = config.Bind("Riding", "DeerSaddleStationLevel", 1,
        new ConfigDescription("Уровень верстака для оленьего седла.", new AcceptableValueList<int>(1, 2, 3, 4, 5)));

      // Either setting changing re-runs the item registration against the current object database,
      // and Register replaces the recipe by name, so edits take effect without a restart.
      foreach (Spec s in Specs)
      {
        s.recipe.SettingChanged += (o, e) => Item.Register(ObjectDB.instance);
        s.level.SettingChanged += (o, e) => Item.Register(ObjectDB.instance);
      }
    }

    // each saddle is a copy of the lox saddle item with shared data of its own
    private static void Ensure(Spec s, Func<string, GameObject> find)
    {
      // Built once per spec; when the lox saddle is not found, made stays null and the next
      // Register call tries again.
      if (s.made != null) return;

      GameObject source = find("SaddleLox");
      if (source == null || source.GetComponent<ItemDrop>() == null) return;

      // One inactive holder kept across scene loads parents every clone, so the copies stay
      // inactive while serving as prefabs.
      if (holder == null)
      {
        holder = new GameObject("WelvotraLeashSaddles");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
      }

      GameObject saddle = UnityEngine.Object.Instantiate(source, holder.transform);
      saddle.name = s.prefab;
      ItemDrop item = saddle.GetComponent<ItemDrop>();
      // MemberwiseClone is protected, so it is called through reflection; the shallow copy lets
      // the name, description and weight change without touching the lox saddle's data.
      ItemDrop.ItemData.SharedData data = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(item.m_itemData.m_shared, null);
      item.m_itemData.m_shared = data;   // its own copy, never shared with the lox
      // Pointing the drop prefab at the clone makes a dropped saddle come back as this item, not
      // as a lox saddle.
      item.m_itemData.m_dropPrefab = saddle;
      data.m_name = s.token;
      // Words registers the same key, the token without its leading character plus "_desc".
      data.m_description = s.token + "_desc";
      // Bear saddle weighs 10, deer saddle 6.
      data.m_weight = s == Bear ? 10 : 6;

      s.made = saddle;
    }

    internal static void Register(ObjectDB db)
    {
      // UpdateRegisters runs only when a prefab was actually added, so repeated calls after a
      // setting change do not rebuild the tables.
      bool added = false;
      foreach (Spec s in Specs)
      {
        Ensure(s, n => db.GetItemPrefab(n));
        if (s.made == null || db.m_items.Contains(s.made)) continue;
        db.m_items.Add(s.made);
        added = true;
      }
      if (added) db.UpdateRegisters();

      foreach (Spec s in Specs.Where(x => x.made != null))
      {
        string name = "Recipe_" + s.prefab;
        // Removing any recipe of the same name first keeps one recipe per saddle however often
        // this runs.
        db.m_recipes.RemoveAll(r => r != null && r.name == name);
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = name;
        recipe.m_item = s.made.GetComponent<ItemDrop>();
        recipe.m_amount = 1;
        // The recipe exists even with riding off but is disabled, so the item stays known while it
        // cannot be crafted.
        recipe.m_enabled = Plugin.On(Plugin.RidingOn);
        recipe.m_resources = Item.Requirements(db, s.recipe.Value, s.prefab);
        recipe.m_craftingStation = Item.Station(db, "piece_workbench");
        recipe.m_minStationLevel = s.level.Value;
        db.m_recipes.Add(recipe);
      }
    }

    // the saddles are prefabs of their own, so the scene needs them too
    internal static void Register(ZNetScene scene)
    {
      foreach (Spec s in Specs)
      {
        Ensure(s, n => scene.GetPrefab(n));
        if (s.made == null) continue;
        // Prefabs are keyed by the stable hash of their name; a hash already present is left
        // alone, so repeat calls add nothing twice.
        int hash = s.made.name.GetStableHashCode();
        if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
        scene.m_prefabs.Add(s.made);
        scene.m_namedPrefabs.Add(hash, s.made);
      }
    }

    /// <summary>
    /// add is invoked as (key, text) on the localization. For "$item_welvotra_saddle_bear" the keys
    /// are "item_welvotra_saddle_bear" and "item_welvotra_saddle_bear_desc", each given the Russian
    /// or English text by ru.
    /// </summary>
    internal static void Words(Localization localization, MethodInfo add, bool ru)
    {
      foreach (Spec s in Specs)
      {
        add.Invoke(localization, new object[] { s.token.Substring(1), ru ? s.ru : s.en });
        add.Invoke(localization, new object[] { s.token.Substring(1) + "_desc", ru ? s.descRu : s.descEn });
      }
    }

    // a creature's height: its capsule if it has one, else the Character's
    private static float Height(GameObject prefab)
    {
      CapsuleCollider c = prefab.GetComponent<CapsuleCollider>();
      // Capsule height times the prefab's own y scale: a capsule 2 high on a 1.5 scale gives 3.
      if (c != null) return c.height * prefab.transform.localScale.y;
      Character ch = prefab.GetComponent<Character>();
      // Without a capsule, the Character's height with a floor of 1; without either, 1.5.
      return ch != null ? Mathf.Max(ch.GetHeight(), 1f) : 1.5f;
    }

    // a listed creature's ride: a bear gets the bear saddle, everything else the deer
    // saddle. both sit at the lox's own saddle point, scaled to the creature.
    private sealed class Mount
    {
      internal bool bear;              // the bear saddle, else the deer one
      internal float k;                // size against a lox
      internal Vector3 offset;         // saddle point, where the rider sits
      internal Quaternion turn;        // the seat's turn against the lox's body
      internal Vector3 scale;          // the seat's world scale, sized to the creature
    }
    /// <summary>
    /// Keyed by the prefab name exactly as written in the Mounts list, after trimming; Fit looks
    /// creatures up by their prefab name, so the spelling has to match.
    /// </summary>
    private static readonly Dictionary<string, Mount> mounts = new Dictionary<string, Mount>();

    internal static void Augment(ZNetScene scene)
    {
      // Cleared first, so with riding off or no lox saddle no creature keeps a mount from an
      // earlier scene.
      mounts.Clear();
      if (!Plugin.On(Plugin.RidingOn)) return;

      GameObject loxPrefab = scene.GetPrefab("Lox");
      Tameable saddler = loxPrefab != null ? loxPrefab.GetComponent<Tameable>() : null;
      if (saddler == null || saddler.m_saddle == null) { Plugin.Warn("no lox saddle: riding off"); return; }
      // Kept for Fit, which copies this seat onto every listed creature.
      loxSeat = saddler.m_saddle.gameObject;
      float loxHeight = Height(loxPrefab);

      // only the creatures named in the Mounts list
      foreach (string raw in Plugin.Mounts.Value.Split(','))
      {
        string want = raw.Trim();
        GameObject prefab = want.Length > 0 ? scene.GetPrefab(want) : null;
        Tameable tame = prefab != null ? prefab.GetComponent<Tameable>() : null;
        // Blank entries, names without a prefab or Tameable, and creatures that already have a
        // saddle are skipped.
        if (tame == null || tame.m_saddle != null) continue;   // keep what it already can do

        // Any name containing "bjorn", in any case, gets the bear saddle and its stamina; every
        // other listed creature gets the deer one.
        bool bear = want.ToLowerInvariant().Contains("bjorn");

        GameObject saddle = (bear ? Riding.Bear : Riding.Deer).made;
        // The saddle prefab must exist already, so Ensure has to have run through a Register call
        // before this.
        if (saddle == null) continue;
        // Height against the lox, with the lox's height floored at 0.1: a creature 1.2 high
        // against a lox 2.4 high gives k = 0.5, halving the seat's offset and size.
        float k = Height(prefab) / Mathf.Max(loxHeight, 0.1f);

        // the lox's own saddle point, turn and size, scaled to this creature
        mounts[want] = new Mount
        {
          bear = bear,
          k = k,
          offset = Vector3.Scale(loxPrefab.transform.lossyScale, loxPrefab.transform.InverseTransformPoint(loxSeat.transform.position)) * k,
          turn = Quaternion.Inverse(loxPrefab.transform.rotation) * loxSeat.transform.rotation,
          scale = loxSeat.transform.lossyScale * k,
        };
        // Set on the prefab's Tameable, so a creature with no seat yet already names the saddle it
        // takes, which Refused compares against.
        tame.m_saddleItem = saddle.GetComponent<ItemDrop>();
        Plugin.Log($"rideable: {want} ({(bear ? "bear" : "deer")} saddle, x{k:0.00} of the lox's)");
      }
    }

    // give a listed creature without a saddle a copy of the lox's seat, placed and
    // sized at its own saddle point, with a stamina of its own
    internal static void Fit(Tameable tame)
    {
      if (loxSeat == null || tame == null || tame.m_saddle != null) return;
      // Only creatures Augment recorded get a seat; the lookup uses the clone-stripped prefab
      // name.
      if (!mounts.TryGetValue(Utils.GetPrefabName(tame.gameObject), out var mount)) return;

      // the seat's world place
      Transform creature = tame.transform;
      // The stored offset is turned by the creature's current rotation and added to its position.
      Vector3 world = creature.position + creature.rotation * mount.offset;

      // the spine bone nearest the seat, so the seat follows the body
      Animator anim = creature.GetComponentsInChildren<Animator>(false).FirstOrDefault();
      Transform body = anim != null ? anim.transform : creature;
      Transform spine = body;
      float best = float.MaxValue;
      foreach (Transform t in body.GetComponentsInChildren<Transform>(false))
        if (t.name.ToLowerInvariant().Contains("spine"))
        {
          float d = (t.position - world).sqrMagnitude;
          // Of the bones whose name contains "spine", the one nearest the seat point wins; with
          // none, the seat hangs on the Animator's object, or the creature itself.
          if (d < best) { best = d; spine = t; }
        }

      GameObject seat = UnityEngine.Object.Instantiate(loxSeat);
      seat.SetActive(false);
      seat.name = "saddle";

      // Parenting comes first without keeping world position, then the world place and turn are
      // set, so the local values come out relative to the bone.
      seat.transform.SetParent(spine, false);
      seat.transform.SetPositionAndRotation(world, creature.rotation * mount.turn);
      Vector3 boneScale = spine.lossyScale;
      // Dividing by the bone's world scale makes the seat's world size equal mount.scale; the 1e-3
      // floor keeps a zero-scaled bone from giving infinity.
      seat.transform.localScale = new Vector3(mount.scale.x / Mathf.Max(Mathf.Abs(boneScale.x), 1e-3f),
                                              mount.scale.y / Mathf.Max(Mathf.Abs(boneScale.y), 1e-3f),
                                              mount.scale.z / Mathf.Max(Mathf.Abs(boneScale.z), 1e-3f));

      Sadle sadle = seat.GetComponent<Sadle>();
      // A copy without a Sadle component is destroyed and the creature stays unrideable.
      if (sadle == null) { UnityEngine.Object.Destroy(seat); return; }
      // Bear seat: 220 stamina, 9 run drain, 12 regeneration; deer seat: 120, 14 and 10, so the
      // deer tires sooner.
      sadle.m_maxStamina = mount.bear ? 220 : 120;
      sadle.m_runStaminaDrain = mount.bear ? 9 : 14;
      sadle.m_staminaRegen = mount.bear ? 12 : 10;
      tame.m_saddle = sadle;
      tame.m_saddleItem = (mount.bear ? Bear : Deer).made?.GetComponent<ItemDrop>();
    }

    // whether t and every parent up to root are active
    private static bool Active(Transform t, Transform root)
    {
      // Walks up to root; an inactive object on the way gives false, and running out of parents
      // without meeting root gives true.
      while (t != null) { if (!t.gameObject.activeSelf) return false; if (t == root) return true; t = t.parent; }
      return true;
    }

    // the game finds a saddle's creature among its parents; when there is none,
    // find it here and register the saddle's calls on its view
    internal static bool Wake(Sadle s)
    {
      // A Character among the active parents gives true and nothing is changed.
      if (s.GetComponentInParent<Character>() != null) return true;
      Character c = null;
      // GetComponent on each parent also finds a Character on an inactive object, which
      // GetComponentInParent skips by default; failing that, the whole hierarchy under the root is
      // searched, inactive objects included.
      for (Transform t = s.transform; t != null && c == null; t = t.parent) c = t.GetComponent<Character>();
      if (c == null) c = s.transform.root.GetComponentInChildren<Character>(true);
      ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
      // Without a creature and its network view the saddle cannot be linked, so it only warns.
      if (c == null || view == null)
      {
        Plugin.Warn($"saddle on {s.transform.root.name}: no creature found from {s.transform.parent?.name}");
        return false;
      }
      // The saddle's fields and its five calls on the creature's view are set up here by hand;
      // false is returned both on success and on failure.
      s.m_character = c; s.m_nview = view;
      s.m_tambable = c.GetComponent<Tameable>();
      s.m_monsterAI = c.GetComponent<MonsterAI>();
      view.Register<long>("RequestControl", s.RPC_RequestControl);
      view.Register<long>("ReleaseControl", s.RPC_ReleaseControl);
      view.Register<bool>("RequestRespons", s.RPC_RequestRespons);
      view.Register<Vector3>("RemoveSaddle", s.RPC_RemoveSaddle);
      view.Register<Vector3, int, float>("Controls", s.RPC_Controls);
      Plugin.Debug($"saddle on {c.name} set up by the mod");
      return false;
    }

    internal static bool Steer(Sadle sadle, float dt, ref bool result)
    {
      // With a MonsterAI it returns true and leaves result untouched; every other path sets result
      // and returns false.
      if (sadle.m_monsterAI != null) return true;   // it has a MonsterAI, the game steers it
      result = false;
      Character c = sadle.m_character;
      BaseAI ai = c != null ? c.GetComponent<BaseAI>() : null;
      // No rider input, an untamed creature, a missing AI or an inactive saddle leaves result
      // false.
      if (!sadle.isActiveAndEnabled || ai == null || !c.IsTamed() || !sadle.HaveValidUser()) return false;
      if (sadle.m_speed == Sadle.Speed.Stop || sadle.m_controlDir.magnitude == 0f) return false;

      if (sadle.m_speed == Sadle.Speed.Walk || sadle.m_speed == Sadle.Speed.Run)
      {
        // Running with no stamina left drops to a walk for this step and for the ones after.
        if (sadle.m_speed == Sadle.Speed.Run && !sadle.HaveStamina(0f))
          sadle.m_speed = Sadle.Speed.Walk;
        ai.MoveTowards(sadle.m_controlDir, sadle.m_speed == Sadle.Speed.Run);
        // Rider skill lowers the drain: skill 0 drains fully, 1 at half, 0.5 at 0.75.
        float scale = Mathf.Lerp(1f, 0.5f, sadle.GetRiderSkill());
        // Swimming drains at the swim rate whatever the pace; on land only running drains, so
        // walking costs nothing.
        if (c.IsSwimming()) sadle.UseStamina(sadle.m_swimStaminaDrain * scale * dt);
        else if (sadle.m_speed == Sadle.Speed.Run) sadle.UseStamina(sadle.m_runStaminaDrain * scale * dt);
      }
      else if (sadle.m_speed == Sadle.Speed.Turn)
      {
        // Turning stops the creature where it is and only faces it toward the control direction.
        ai.StopMoving();
        c.SetRun(false);
        ai.LookTowards(sadle.m_controlDir);
      }
      ai.ResetRandomMovement();
      result = true;
      return false;
    }
  }

  // A rope drawn as a tube mesh along a line of points: a hanging curve or the
  // points of its simulation.
  internal sealed class Rope
  {
    /// <summary>
    /// Points is the live array, filled by Curve or FromSim, and read by Build.
    /// </summary>
    internal Vector3[] Points => points;
    internal int Count => count;

    private readonly GameObject go;
    private readonly Mesh mesh;
    private readonly MeshRenderer renderer;
    private readonly int count;
    private readonly int rings;
    private readonly int sides;
    private readonly Vector3[] vertices, normals, ring;
    private readonly Vector2[] uvs;
    private readonly Vector3[] points;
    internal readonly VerletRope Sim;   // filled by the solver
    internal int frame;

    private Kind kind;
    private static readonly Material[] materials = new Material[4];

    internal Rope(int pointCount, int sideCount)
    {
      count = Mathf.Max(pointCount, 3);
      sides = Mathf.Max(sideCount, 3);
      // Rings hold every point plus one smoothed point between each pair: 10 points give 19 rings.
      rings = (count - 1) * 2 + 1;
      points = new Vector3[count];
      ring = new Vector3[rings];
      // Each ring has sides + 1 vertices; the last repeats the first in position with u = 1, so
      // the texture wraps without a seam.
      vertices = new Vector3[rings * (sides + 1)];
      normals = new Vector3[vertices.Length];
      uvs = new Vector2[vertices.Length];
      // The solver gets the same point count as the rope, so FromSim copies one to one.
      Sim = new VerletRope(count);

      go = new GameObject("WelvotraLeashRope");
      UnityEngine.Object.DontDestroyOnLoad(go);   // kept across scene loads

      mesh = new Mesh { name = "WelvotraLeashRope" };
      mesh.MarkDynamic();
      int[] triangles = new int[(rings - 1) * sides * 6];
      int t = 0;
      for (int r = 0; r < rings - 1; r++)
        for (int s = 0; s < sides; s++)
        {
          // a is a vertex on ring r and b the vertex at the same angle on the next ring; each quad
          // becomes two triangles.
          int a = r * (sides + 1) + s, b = a + (sides + 1);
          triangles[t++] = a; triangles[t++] = b; triangles[t++] = a + 1;
          triangles[t++] = a + 1; triangles[t++] = b; triangles[t++] = b + 1;
        }
      mesh.vertices = vertices;   // vertices first: the triangles index into them
      mesh.triangles = triangles;

      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      renderer = go.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = Material(Kind.Rope);
      renderer.shadowCastingMode = ShadowCastingMode.On;
      // Hidden until Build has filled the mesh at least once.
      go.SetActive(false);
    }

    /// <summary>
    /// SetActive is called only when the state changes.
    /// </summary>
    internal bool Visible { get => go.activeSelf; set { if (go.activeSelf != value) go.SetActive(value); } }

    // points along a hanging curve of the given length between a and b, in world coordinates
    internal void Curve(Vector3 a, Vector3 b, Vector3 up, float length)
    {
      // count - 1 segments yield count points, one per rope point.
      V3[] curve = LeashMath.Curve(Planet.ToV(a), Planet.ToV(b), Planet.ToV(up), length, count - 1);
      for (int i = 0; i < count; i++) points[i] = Planet.ToU(curve[i]);
    }

    internal void FromSim()
    {
      for (int i = 0; i < count; i++) points[i] = Planet.ToU(Sim.P[i]);
    }

    // a Catmull-Rom point between p1 and p2
    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
      float t2 = t * t, t3 = t2 * t;
      return 0.5f * (2f * p1 + (p2 - p0) * t +
             (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
             (3f * p1 - p0 - 3f * p2 + p3) * t3);
    }

    /// <summary>
    /// Fill points with Curve or FromSim first; Build reads them as they are.
    /// </summary>
    internal void Build(Vector3 up, float length, float radius)
    {
      // a rope pulled to nearly its full length gets thinner
      if (Vector3.Distance(points[0], points[count - 1]) >= length * 0.98f) radius *= 0.85f;

      for (int p = 0; p < count - 1; p++)
      {
        // Neighbour indices are clamped, so the first and last segments repeat their end point as
        // the outer control point.
        Vector3 a = points[Mathf.Max(p - 1, 0)], b = points[p], c = points[p + 1], d = points[Mathf.Min(p + 2, count - 1)];
        ring[p * 2] = b;
        // Even rings sit on the points, odd rings on the spline halfway between them, which rounds
        // the tube's bends.
        ring[p * 2 + 1] = CatmullRom(a, b, c, d, 0.5f);
      }
      ring[rings - 1] = points[count - 1];

      float distance = 0f;     // along the rope, for the texture wrap
      for (int r = 0; r < rings; r++)
      {
        // Each tangent points to the next ring; the last one uses the segment before it.
        Vector3 tangent = r < rings - 1 ? ring[r + 1] - ring[r] : ring[r] - ring[r - 1];
        if (r > 0) distance += (ring[r] - ring[r - 1]).magnitude;
        if (tangent.sqrMagnitude < 1e-8f) tangent = Vector3.forward;
        tangent.Normalize();

        Vector3 side = Vector3.Cross(tangent, up);
        // A tangent parallel to up has no cross product with it, so the world x axis is used
        // instead.
        if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(tangent, Vector3.right);
        side.Normalize();
        Vector3 other = Vector3.Cross(side, tangent);

        for (int s = 0; s <= sides; s++)
        {
          float angle = s * Mathf.PI * 2f / sides;
          Vector3 n = side * Mathf.Cos(angle) + other * Mathf.Sin(angle);
          int i = r * (sides + 1) + s;
          vertices[i] = ring[r] + n * radius;
          normals[i] = n;
          // u goes once around the tube; v is the distance along the rope divided by the kind's
          // tile length, so the texture repeats along the rope.
          uvs[i] = new Vector2((float)s / sides, distance / Art.TileLength(kind, radius));
        }
      }
      mesh.vertices = vertices;
      mesh.normals = normals;
      mesh.uv = uvs;
      // Bounds are recomputed because every vertex moves each build.
      mesh.RecalculateBounds();
      Visible = true;
    }

    // the box the hanging rope can fill
    internal static Bounds Around(Vector3 a, Vector3 b, Vector3 up, float length)
    {
      Bounds bounds = new Bounds((a + b) * 0.5f, Vector3.zero);
      bounds.Encapsulate(a); bounds.Encapsulate(b);
      // Besides both ends, the box takes the midpoint lowered by the sag of a rope of this length
      // hanging between them.
      bounds.Encapsulate((a + b) * 0.5f - up * (float)LeashMath.Sag(length, Vector3.Distance(a, b)));
      // Grows the box's size by 0.3 to cover the tube's thickness.
      bounds.Expand(0.3f);
      return bounds;
    }

    internal void Destroy()
    {
      // The mesh is made in code and not owned by the object, so it is destroyed on its own.
      if (go != null) UnityEngine.Object.Destroy(go);
      if (mesh != null) UnityEngine.Object.Destroy(mesh);
    }

    internal Kind Kind { set {
      // The same kind with a material already set changes nothing.
      if (value == kind && renderer.sharedMaterial != null) return;
      kind = value; renderer.sharedMaterial = Material(kind);
    } }

    // the first usable material on a prefab's renderers
    internal static Material Lit(GameObject prefab)
    {
      if (prefab == null) return null;
      foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
      {
        Material material = r.sharedMaterial;
        if (material == null || material.shader == null) continue;
        // Shader and material names are checked together, in lower case.
        string s = (material.shader.name + " " + material.name).ToLowerInvariant();
        if (s.Contains("snow")) continue;              // a winter skin
        if (s.Contains("particle") || s.Contains("shine")) continue;   // effects, not a surface
        return material;
      }
      return null;
    }

    // one material per rope kind: the rope's texture on a copy of a wood pole's material,
    // else on the item's own, else on a plain shader
    internal static Material Material(Kind kind)
    {
      // The cache has four slots, so Kind values have to lie from 0 to 3.
      int slot = (int)kind;
      if (materials[slot] != null) return materials[slot];

      Texture2D paint = Art.Of(kind) ?? RopeTexture(kind);
      Material source = Lit(ZNetScene.instance?.GetPrefab("wood_pole2"));
      if (source == null) source = Item.Prefab != null ? Item.Prefab.GetComponentInChildren<Renderer>(true)?.sharedMaterial : null;

      Material material;
      if (source != null)
      {
        // A copy, so the donor prefab's material keeps its own texture and settings.
        material = new Material(source) { name = "WelvotraLeashRope" + kind };
        material.mainTexture = paint;
        material.mainTextureScale = Vector2.one;   // the wrap's tiling is our own, set in the mesh
        if (material.HasProperty("_Color")) material.color = Color.white;   // not the donor's tint
        // Above-one channels brighten the lasso texture to a warmer tone.
        if (kind == Kind.Lasso && material.HasProperty("_Color")) material.color = new Color(1.35f, 1.2f, 0.95f);

        // the donor's normal map, gloss mask and glow do not fit the rope
        foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
          if (material.HasProperty(map)) material.SetTexture(map, null);
        material.DisableKeyword("_EMISSION");
        foreach (string color in new[] { "_EmissionColor", "_EmissiveColor" })
          if (material.HasProperty(color)) material.SetColor(color, Color.black);
        if (material.HasProperty("_EmissionMultiplier")) material.SetFloat("_EmissionMultiplier", 0f);
        // Only the chain gets a glossier surface.
        if (kind == Kind.Chain && material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.6f);

        // Logged once, for slot 0, to name the donor.
        if (slot == 0) Plugin.Log("rope material from " + source.name + " (" + source.shader.name + ")");
      }
      else
      {
        // no donor: a lit shader first, Sprites as the last resort
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
        material = new Material(shader) { name = "WelvotraLeashRope" + kind, mainTexture = paint };
        if (slot == 0) Plugin.Log("rope material: " + (shader != null ? shader.name : "none"));
      }
      return materials[slot] = material;
    }

    // a drawn texture for a kind without art of its own
    private static Texture2D RopeTexture(Kind kind)
    {
      // Mipmaps and repeat wrapping let the v coordinate go past 1 and tile along the rope.
      Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, mipChain: true);
      texture.wrapMode = TextureWrapMode.Repeat;
      texture.name = "WelvotraLeashRope" + kind;

      Item.Spec colors = Item.Of(kind);
      Color[] pixels = new Color[1024];
      // Pixel index s * 32 + v makes v the x column, mapped around the tube, and s the row, mapped
      // along it.
      for (int s = 0; s < 32; s++)
        for (int v = 0; v < 32; v++)
        {
          float shade;
          switch (kind)
          {
            case Kind.Strap:   // leather with stitches along both edges
              shade = 0.55f + 0.15f * Mathf.Sin(s * 0.4f);
              // Stitch columns 3 and 28 are dashed: dark for 3 rows, then 3 rows plain.
              if (v == 3 || v == 28) if (s % 6 < 3) shade = 0.15f;
              break;
            case Kind.Chain:   // links
              // s / 16 repeats twice over 32 rows, so each texture tile holds two links: bright
              // ends and edges, a dark slot in the middle.
              float link = Mathf.Repeat(s / 16f, 1f);
              float width = Mathf.Abs(v / 32f - 0.5f) * 2f;
              shade = link < 0.12f || link > 0.88f || width > 0.75f ? 0.85f
                    : link > 0.4f && link < 0.6f ? 0.05f : 0.45f;
              break;
            default:         // twisted strands
              // The sine of the diagonal v + s squared gives slanted stripes, three per tile, like
              // twisted strands.
              float grain = Mathf.Sin(Mathf.Repeat((v + s) / 32f * 3f, 1f) * Mathf.PI);
              shade = grain * grain;
              break;
          }
          // Each shade blends the kind's dark and light colours, 0 fully dark and 1 fully light.
          pixels[s * 32 + v] = Color.Lerp(colors.dark, colors.light, shade);
        }
      texture.SetPixels(pixels);
      texture.Apply(true);
      return texture;
    }
  }
}

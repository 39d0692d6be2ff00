/*
 * Marks a creature as leashed and mirrors its shared leash state from the networked ZDO into
 * fields. Refresh reads the holder, post, cart, anchor, length, kind and command, and finds the
 * holding player among loaded players. PostPoint, HandPoint, GroundAnchor, CollarPoint, Body and
 * Reach turn that state into points and distances. DrawRope uses them to decide whether the rope
 * is visible and to rebuild it, optionally through a physics step that raycasts the ground under
 * each rope point. ApplyTraits rescales speed and size and narrows the diet from stored traits.
 * Each instance joins the static All list and ByAI map in Awake and leaves them in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Leash;

// на существе - отметка, что оно сейчас на поводке
internal sealed class Link : MonoBehaviour
{
    /// <summary>
    /// Every live Link. Names.Draw iterates it, so entries must leave in OnDestroy or destroyed
    /// objects would linger here.
    /// </summary>
    internal static readonly List<Link> All = new();

    /// <summary>
    /// Hashed ZDO keys for the shared leash state; Refresh reads most of them, and Names.Draw reads
    /// KLastHolder to decide whom to show names to.
    /// </summary>
    internal static readonly int KHolder = "welvotra_leash_holder".GetStableHashCode();
    internal static readonly int KLastHolder = "welvotra_leash_last".GetStableHashCode();
    internal static readonly int KAnchor = "welvotra_leash_anchor".GetStableHashCode();
    internal static readonly int KAnchorLocal = "welvotra_leash_anchor_local".GetStableHashCode();
    /// <summary>
    /// Sentinel meaning "no post-local attachment point". Refresh uses it as the default when the
    /// key is absent, and PostPoint compares against it exactly.
    /// </summary>
    static readonly Vector3 NoLocal = new(0f, -99999f, 0f);
    internal static readonly int KLength = "welvotra_leash_length".GetStableHashCode();
    internal static readonly int KKind = "welvotra_leash_kind".GetStableHashCode();
    internal static readonly int KCommand = "welvotra_leash_command".GetStableHashCode();
    internal static readonly int KGuard = "welvotra_leash_guard".GetStableHashCode();
    /// <summary>
    /// Key pairs for ZDOID values, read with GetZDOID in Refresh.
    /// </summary>
    internal static readonly KeyValuePair<int, int> KPost = ZDO.GetHashZDOID("welvotra_leash_post");
    internal static readonly KeyValuePair<int, int> KCart = ZDO.GetHashZDOID("welvotra_leash_cart");
    internal ZDOID post = ZDOID.None;
    internal ZDOID cart = ZDOID.None;       // куда запряжён

    // монстр
    internal ZNetView nview;
    internal Character character;
    internal BaseAI ai;
    internal MonsterAI monster;   // чтобы диета (picky eater) прописалась у monster.m_consumeItems, не у BaseAI
    internal Tameable tame;      // прирученное можно переименовать и посмотреть
    Transform collar;             // шея, с неё отходит поводок
    bool collarLooked;            // искали ли уже шею (ищется по именам костей, раз)
    Rope rope;                    // поводок этого существа, свой у каждого

    // поводок
    internal long holder;                 // playerID игрока
    internal Vector3 anchor;              // куда прицеплено существо
    internal Vector3 anchorLocal;         // на нём - точка крепления в координатах столбика (NoLocal - тянется руками)
    internal Vector3 guard;               // около кого стоять (команда)
    internal float length;
    internal Kind kind;
    internal Command command;
    internal Player holderPlayer;         // владельцу известен и локально, для отрисовки

    // состояние ведения (только у хозяина)
    internal float stuckTime;
    internal float highTime;
    internal float baseRun;               // базовая скорость до натяжения, чтобы бежать быстрее поверх любого множителя
    internal float baseSpeed;
    internal bool trapped;
    internal Vector3 panicAt;             // оттуда его сейчас пугает животное
    internal float fearCheckAt;
    internal ItemDrop foodTarget;         // сам берёт еду у игрока под рукой
    internal Character mother;            // за кем детёныш сам бежит
    internal float bornAt;
    Vector3 baseScale;

    /// <summary>
    /// Caches components and records spawn time, starting scale and base speeds, which ApplyTraits
    /// later multiplies. The three RPCs are registered only if the net view is already valid at
    /// this point.
    /// </summary>
    void Awake()
    {
        nview = GetComponent<ZNetView>();
        character = GetComponent<Character>();
        ai = GetComponent<BaseAI>();
        monster = ai as MonsterAI;
        tame = GetComponent<Tameable>();
        bornAt = Time.time;
        baseScale = transform.localScale;
        // Base speeds are captured once, so repeated ApplyTraits calls multiply the originals
        // instead of compounding. Without a character, breedBase stays zero and ApplyTraits leaves
        // speeds alone.
        if (character != null) breedBase = new Vector4(character.m_walkSpeed, character.m_speed, character.m_runSpeed, character.m_swimSpeed);
        All.Add(this);
        if (ai != null) ByAI[ai] = this;

        if (nview != null && nview.IsValid())
        {
            nview.Register<string>("WelvotraLeash_HandFeed", (_, name) => Bait.Fed(this, name));
            nview.Register<string, bool, Vector3>("WelvotraLeash_HandFood", (_, name, suits, from) => Feeding.Food(this, name, suits, from));
            nview.Register("WelvotraLeash_Puke", _ => Feeding.Puke(this));
        }
    }

    /// <summary>
    /// Null for a null ai or one with no registered Link.
    /// </summary>
    internal static Link Of(BaseAI ai) => ai != null && ByAI.TryGetValue(ai, out var l) ? l : null;

    // быстрый поиск поводка по BaseAI
    internal static readonly Dictionary<BaseAI, Link> ByAI = new();

    /// <summary>
    /// Also tears down the rope and collar visuals this Link created.
    /// </summary>
    void OnDestroy()
    {
        All.Remove(this);
        if (ai != null) ByAI.Remove(ai);
        rope?.Destroy();
        rope = null;
        ring?.Destroy();
        ring = null;
    }

    internal bool Young => GetComponent<Growup>() != null;
    float appliedSize = -1f;
    int appliedCoat = -1;
    float appliedShade = 99f;
    float appliedSpeed = -1f;
    internal float baseWalk = -1f;

    /// <summary>
    /// Reads traits from the ZDO and reapplies them only when size, coat, shade or speed differ
    /// from the last applied values, unless force is set. The applied fields start at impossible
    /// values (-1, 99), so the first call always applies. Example: Size 1.2 and Speed 1.1 with base
    /// run speed 6 gives run speed 6.6 and a scale of 1.2 times the starting scale.
    /// </summary>
    internal void ApplyTraits(bool force = false)
    {
        if (!Plugin.On(Plugin.TraitsOn) || nview == null || !nview.IsValid()) return;
        var t = Traits.Read(nview.GetZDO());
        // A non-positive stored speed counts as 1, leaving the base speeds unchanged.
        var speed = t.Speed <= 0 ? 1f : (float)t.Speed;
        if (!force && Mathf.Approximately(appliedSize, (float)t.Size) && appliedCoat == t.Coat && Mathf.Approximately(appliedShade, (float)t.Shade) && Mathf.Approximately(appliedSpeed, speed)) return;
        appliedSize = (float)t.Size; appliedCoat = t.Coat; appliedShade = (float)t.Shade; appliedSpeed = speed;
        if (character != null && breedBase.z > 0f)
        {
            character.m_walkSpeed = breedBase.x * speed;
            character.m_speed = breedBase.y * speed;
            character.m_runSpeed = breedBase.z * speed;
            character.m_swimSpeed = breedBase.w * speed;
        }
        transform.localScale = baseScale * appliedSize;
        var renderers = GetComponentsInChildren<Renderer>(true);
        // Coat value 4 gets Spots before the tint is painted over every renderer.
        if (t.Coat == 4) Traits.Spots(renderers);
        Diet(t);
        Traits.Paint(renderers, Traits.Tint(t));
    }

    internal List<ItemDrop> diet;
    internal int dietSeed;
    bool dietSet;
    internal double dietShare = 1d;
    /// <summary>
    /// Narrows the food list by the trait Power, but only when PickyStrong is on and the prefab has
    /// more than one bred food. A share of 1 or more means a full diet: the bred list is restored
    /// only if a narrowed one had been set earlier. Otherwise a seed hashed from the breed key
    /// makes the same adult prefab with the same traits always pick the same subset.
    /// </summary>
    void Diet(LeashMath.Traits t)
    {
        var prefab = Utils.GetPrefabName(gameObject);
        var bred = Taming.FoodsOfPrefab(prefab);
        dietShare = Plugin.On(Plugin.PickyStrong) && bred != null && bred.Count > 1 ? LeashMath.DietShare(t.Power) : 1d;
        if (dietShare >= 1d)
        {
            diet = null; // ест как все предки: у своего prefab-а так и есть
            if (dietSet && monster != null && bred != null) monster.m_consumeItems = new List<ItemDrop>(bred);
            dietSet = false;
            return;
        }
        // Uses the adult prefab name when Herds.AdultOf returns one, else the creature's own
        // prefab name.
        dietSeed = LeashMath.Fnv(LeashMath.BreedKey(Herds.AdultOf(prefab) ?? prefab, t.Coat, t.Power, t.Size, t.Speed, 0.05));
        // Foods are grouped by shared item name, and each group's tier comes from its first item.
        // PickyByTier returns the names to keep, and every ItemDrop with a kept name stays in the
        // diet.
        var bredFoods = bred.Where(f => f != null).GroupBy(f => f.m_itemData.m_shared.m_name).Select(g => new KeyValuePair<string, int>(g.Key, Traits.Tier(g.First().m_itemData))).ToList();
        var keep = new HashSet<string>(LeashMath.PickyByTier(bredFoods, dietSeed, dietShare));
        diet = bred.Where(f => f != null && keep.Contains(f.m_itemData.m_shared.m_name)).ToList();
        if (monster != null) monster.m_consumeItems = new List<ItemDrop>(diet);
        dietSet = true;
    }

    /// <summary>
    /// Copies the ZDO state into fields. Without a valid ZDO it only zeroes holder. When holder is
    /// 0 it clears post, cart and the player and resets the command to Heel, but leaves anchor,
    /// length and kind as they were.
    /// </summary>
    internal void Refresh()
    {
        var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (z == null) { holder = 0; return; }
        Traits.Ensure(this);
        ApplyTraits();
        holder = z.GetLong(KHolder, 0L);
        if (holder == 0) { post = cart = ZDOID.None; holderPlayer = null; command = Command.Heel; return; }
        post = z.GetZDOID(KPost);
        cart = z.GetZDOID(KCart);
        anchor = z.GetVec3(KAnchor, Vector3.zero);
        anchorLocal = z.GetVec3(KAnchorLocal, NoLocal);
        // A missing guard key defaults to the creature's current position.
        guard = z.GetVec3(KGuard, transform.position);
        // Stored enums and length are clamped, so out-of-range values fall back to the nearest
        // valid one; length stays between 1 and 100.
        kind = (Kind)Mathf.Clamp(z.GetInt(KKind, (int)Kind.Rope), 0, (int)Kind.Chains);
        command = (Command)Mathf.Clamp(z.GetInt(KCommand, (int)Command.Heel), 0, (int)Command.Stand);
        length = Mathf.Clamp(z.GetFloat(KLength, Plugin.DefaultLength.Value), 1f, 100f);
        // The player list is scanned only when the cached player is missing or belongs to another
        // ID. It stays null when the holder is not loaded.
        if (holderPlayer == null || holderPlayer.GetPlayerID() != holder)
        {
            holderPlayer = null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == holder) { holderPlayer = p; break; }
        }
    }

    // куда подцеплено существо: на столбике - в его координатах, иначе - точка мира
    internal Vector3 PostPoint()
    {
        // A post-local point is transformed by the post's current transform, so the attachment
        // follows a moving post. If the post instance is not loaded, or there is no local point,
        // the stored world anchor is used.
        if (anchorLocal != NoLocal && ZNetScene.instance != null)
        {
            var obj = ZNetScene.instance.FindInstance(post);
            if (obj != null) return obj.transform.TransformPoint(anchorLocal);
        }
        return anchor;
    }

    // привязан к столбику не на земле, а на корабле
    internal bool OnShip
    {
        get
        {
            // True only when tied and the post object carries a Ship component.
            if (!Tied || ZNetScene.instance == null) return false;
            var obj = ZNetScene.instance.FindInstance(post);
            return obj != null && obj.GetComponent<Ship>() != null;
        }
    }

    // откуда тянется поводок: столбик или левая рука ведущего
    internal bool HandPoint(out Vector3 point)
    {
        // When tied, the rope starts at the post point. Otherwise only Heel with a known holder
        // returns a point: the left hand, or 1.1 units above the player along Planet.Up when there
        // is no VisEquipment or hand. Other commands return false, and DrawRope then hides the
        // rope.
        point = Vector3.zero;
        if (!Leashed) return false;
        if (Tied) { point = PostPoint(); return true; }
        if (command != Command.Heel || holderPlayer == null) return false;
        var equipment = holderPlayer.GetComponent<VisEquipment>();
        var hand = equipment != null ? equipment.m_leftHand : null;
        point = hand != null ? hand.position : holderPlayer.transform.position + Planet.Up(holderPlayer.transform.position) * 1.1f;
        return true;
    }

    // около чего стоит ведомый по земле
    internal bool GroundAnchor(out Vector3 point)
    {
        // Unlike HandPoint, non-Heel commands return the guard point, and Heel returns the
        // player's own position rather than the hand.
        point = Vector3.zero;
        if (!Leashed) return false;
        if (Tied) { point = PostPoint(); return true; }
        if (command != Command.Heel) { point = guard; return true; }
        if (holderPlayer == null) return false;
        point = holderPlayer.transform.position;
        return true;
    }

    // самая глубокая кость, в имени которой есть word (не концевая и без рендерера)
    Transform FindBone(string word)
    {
        // Iterative depth-first search that includes the root at depth 0. The comparison uses the
        // lower-cased name, so word must be lower-case. Because depth must strictly exceed the
        // best, the first match popped at a given depth wins a tie.
        Transform best = null;
        var bestDepth = -1;
        // обход без рекурсии
        var stack = new Stack<(Transform t, int depth)>();
        stack.Push((transform, 0));
        while (stack.Count > 0)
        {
            var (t, depth) = stack.Pop();
            var name = t.name.ToLowerInvariant();
            if (name.Contains(word) && !name.Contains("end") && depth > bestDepth && t.GetComponent<Renderer>() == null)
            {
                best = t;
                bestDepth = depth;
            }
            for (var i = 0; i < t.childCount; i++) stack.Push((t.GetChild(i), depth + 1));
        }
        return best;
    }

    internal Vector3 CollarPoint()
    {
        // The bone search runs once per Link. Neck falls back to head, and both may stay null.
        if (!collarLooked)
        {
            collarLooked = true;
            head = FindBone("head");
            collar = FindBone("neck") ?? head;
        }
        var up = Planet.Up(transform.position);
        // With the collar shown, the rope attaches at its knot. Otherwise it falls back to the
        // neck bone, then the character's top point, then one unit above the root along up.
        if (ring != null && Plugin.ShowCollar.Value) return ring.Knot(up);
        return collar != null ? collar.position : character != null ? character.GetTopPoint() : transform.position + up;
    }

    // ошейник на шее, пока существо на поводке, а пропал, как только его отпустили
    Collar ring;

    /// <summary>
    /// The collar is created lazily, only when turning on with the setting enabled and a neck or
    /// head bone found. It is then reused and merely hidden by Show(false).
    /// </summary>
    internal void ShowCollar(bool on)
    {
        if (on && ring == null && Plugin.ShowCollar.Value && character != null)
        {
            // найти шею и голову
            CollarPoint();
            if (collar != null) ring = new Collar(collar, head, character);
        }
        ring?.Show(on && Plugin.ShowCollar.Value, kind);
    }

    /// <summary>
    /// Mine compares the holder with the local player's ID; Owner is ownership of the net view.
    /// </summary>
    internal bool Mine => holder != 0 && Player.m_localPlayer != null && holder == Player.m_localPlayer.GetPlayerID();
    internal bool Owner => nview != null && nview.IsValid() && nview.IsOwner();
    internal bool Wild => character != null && !character.IsTamed();
    internal float strain;
    internal float jerkUntil, nextJerk;
    internal Character assist;
    internal float assistUntil;
    internal float motherAt;
    Transform head;
    /// <summary>
    /// Tied and Hitched both require a holder, and Refresh clears post and cart when holder is 0.
    /// </summary>
    internal bool Tied => holder != 0 && !post.IsNone();
    internal bool Hitched => holder != 0 && !cart.IsNone();
    internal bool Ridden => tame != null && tame.HaveRider();

    internal bool Leashed => holder != 0;
    internal bool Led => Leashed && !Tied && command == Command.Heel;

    // докуда можно отойти, не рванув поводок
    internal float Reach => Mathf.Max((float)LeashMath.Reach(command, length), Body + 1f);

    // размер тела вдоль земли (самый большой горизонтальный радиус колайдера), считается один раз
    float body = -1f;
    /// <summary>
    /// Computed once: the largest horizontal distance from the root to any corner of each enabled,
    /// non-trigger collider box, scaled by the root scale. It is never less than the character
    /// radius and is capped at 12. Example: an unscaled box of size (2,1,4) at the origin gives a
    /// corner at (1,·,2), a distance of about 2.24.
    /// </summary>
    internal float Body
    {
        get
        {
            // Without a character it returns 0 and leaves body at -1, so nothing is cached.
            if (body >= 0f || character == null) return Mathf.Max(body, 0f);
            // не меньше радиуса самого персонажа
            var span = character.GetRadius();
            var root = transform;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!LocalBox(c, out var center, out var size)) continue;
                for (var i = 0; i < 8; i++) // по всем восьми углам бокса колайдера, не по одному центру
                {
                    // The bits of i choose the sign on each axis: i=0 gives (-,-,-), i=5 gives
                    // (+,-,+), i=7 gives (+,+,+).
                    var p = center + Vector3.Scale(0.5f * size, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var v = root.InverseTransformPoint(c.transform.TransformPoint(p));
                    // Only root-local x and z count, so height does not affect the span.
                    span = Mathf.Max(span, new Vector2(v.x * root.lossyScale.x, v.z * root.lossyScale.z).magnitude);
                }
            }
            body = Mathf.Min(span, 12f);
            return body;
        }
    }

    // размер и положение колайдера, приведённые к общему формату
    static bool LocalBox(Collider col, out Vector3 center, out Vector3 size)
    {
        // Capsules use their diameter on every axis and their height (at least the diameter) along
        // their own axis. Meshes use the shared mesh bounds. Any other collider type returns false
        // and is skipped.
        center = Vector3.zero; size = Vector3.zero;
        switch (col)
        {
            case BoxCollider b: center = b.center; size = b.size; return true;
            case SphereCollider s: center = s.center; size = Vector3.one * s.radius * 2f; return true;
            case CapsuleCollider c: center = c.center; size = Vector3.one * c.radius * 2f; size[c.direction] = Mathf.Max(c.height, c.radius * 2f); return true;
            case MeshCollider m when m.sharedMesh != null: center = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; return true;
        }
        return false;
    }

    internal float fleeUntil;
    internal Vector3 fleeFrom;

    /// <summary>
    /// Equal to max health; 0 without a character.
    /// </summary>
    internal float Pull => character != null ? character.GetMaxHealth() : 0f;

    Vector4 breedBase;
    Vector3[] groundAt;
    Func<int, V3, double> depthFn;
    static int solidMask = -1;
    /// <summary>
    /// Ground callback for the rope simulation: the signed distance of the raycast ground point
    /// above the sim point, along local up. A positive value means the point is under the surface.
    /// Returns -1 when no ground was found at that index.
    /// </summary>
    double Depth(int i, V3 p)
    {
        if (float.IsNaN(groundAt[i].x)) return -1;
        var mid = Planet.ToU(p);
        return Vector3.Dot(groundAt[i] - mid, Planet.Up(mid));
    }

    internal bool RopeVisible => rope != null && rope.Visible;
    internal Vector3[] RopePoints => rope?.Points;

    /// <summary>
    /// Shows the collar while the creature is leashed and alive. The rope is hidden when the
    /// setting is off, the creature is ridden, there is no hand point, the camera is too far (gap
    /// 0), the ends are more than drawLength+30 apart, or the rope is outside the frustum. For
    /// example, with drawLength 5 it hides beyond 35 units. The rope is recreated when the quality
    /// setting changes the point count.
    /// </summary>
    internal void DrawRope(Plane[] frustum, Vector3 camera)
    {
        var show = Leashed && character != null && !character.IsDead();
        ShowCollar(show);

        // у ездового поводок не рисуется
        if (!show || !Plugin.ShowRope.Value || Ridden || !HandPoint(out var start))
        {
            if (rope != null) rope.Visible = false;
            return;
        }
        var grip = CollarPoint();
        // Drawn length comes from LeashMath.Shown, given the end distance, the leash length plus
        // 0.6, and whether the creature is tied.
        var drawLength = (float)LeashMath.Shown(Vector3.Distance(start, grip), length + 0.6, Tied);
        var mid = 0.5f * (start + grip);
        var up = Planet.Up(mid);
        var gap = LeashMath.UpdateEvery(Vector3.Distance(camera, mid), Plugin.RopeDistance.Value);

        // слишком далеко или концы слишком разошлись - не рисовать
        if (gap == 0 || (start - grip).sqrMagnitude > (drawLength + 30f) * (drawLength + 30f))
        {
            if (rope != null) rope.Visible = false;
            return;
        }
        if (frustum != null && !GeometryUtility.TestPlanesAABB(frustum, Rope.Around(start, grip, up, drawLength)))
        {
            if (rope != null) rope.Visible = false;
            return;
        }

        var q = (int)Plugin.RopeQuality.Value;
        if (rope == null || rope.Count != LeashMath.Points(q))
        {
            rope?.Destroy();
            rope = new Rope(LeashMath.Points(q), LeashMath.Sides(q));
        }
        rope.Kind = kind;
        // Tube radius by kind: chain 0.03, strap 0.032, anything else 0.025.
        var radius = kind == Kind.Chain ? 0.03f : kind == Kind.Strap ? 0.032f : 0.025f;

        // видимый поводок обновляется раз в gap кадров
        if (rope.Visible && (++rope.frame % gap) != 0) return;

        // Past the gap check: a visible rope rebuilds only on every gap-th frame (frames 3, 6, 9
        // for gap 3), while a hidden one rebuilds at once. For that reason the physics step is
        // given deltaTime times gap.
        if (Plugin.RopePhysics.Value)
        {
            Simulate(start, grip, up, drawLength, Time.deltaTime * gap, radius, q);
            rope.FromSim();
        }
        else rope.Curve(start, grip, up, drawLength);
        rope.Build(up, drawLength, radius);
    }

    /// <summary>
    /// groundAt is reallocated and filled with NaN ("no ground") whenever the point count changes.
    /// Only inner points are raycast, since the ends are pinned to hand and neck. Each ray starts
    /// 2.5 units above and reaches 4 units down; hits on characters count as no ground. Until the
    /// sim is ready, positions are taken along the straight hand-to-neck line. Quality 0 or lower,
    /// 1, and higher give 4, 6 and 8 iterations.
    /// </summary>
    void Simulate(Vector3 hand, Vector3 neck, Vector3 up, float drawLength, float dt, float radius, int quality)
    {
        var sim = rope.Sim;
        var n = sim.Count;
        if (groundAt == null || groundAt.Length != n)
        {
            groundAt = new Vector3[n];
            for (var i = 0; i < n; i++) groundAt[i] = new Vector3(float.NaN, 0f, 0f);
        }
        if (solidMask == -1)
            solidMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "vehicle");

        for (var i = 1; i < n - 1; i++)
        {
            var pos = Planet.ToU(sim.Ready ? sim.P[i] : Planet.ToV(Vector3.Lerp(hand, neck, i / (float)(n - 1))));
            var u = Planet.Up(pos);

            // земля под точкой поводка (существа не в счёт)
            groundAt[i] = Physics.Raycast(pos + u * 2.5f, -u, out var hit, 4f, solidMask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Character>() == null ? hit.point : new Vector3(float.NaN, 0f, 0f);
        }
        var preferred = Planet.ToV(up);
        depthFn ??= Depth; // один делегат, не новый на каждый кадр
        sim.Step(Planet.ToV(hand), Planet.ToV(neck), preferred, drawLength, dt, quality <= 0 ? 4 : quality == 1 ? 6 : 8, radius, depthFn);
    }
}

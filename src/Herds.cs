using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Leash;

internal static class Herds
{
    internal static readonly int KRaised = "welvotra_leash_raised".GetStableHashCode();
    private static readonly Dictionary<string, GameObject> youngOf = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, string> adultOf = new Dictionary<string, string>();
    private static GameObject holder;

    internal const string RpcAlarm = "WelvotraLeash_Alarm";

    // What a tame young one was hatched from, or null.
    internal static string AdultName(Link link) => AdultOf(Utils.GetPrefabName(link.gameObject));

    internal static string AdultOf(string young) =>
        young != null && adultOf.TryGetValue(young, out var adult) ? adult : null;

    // The young have to exist before the scene lists its prefabs for the server.
    internal static void Augment(ZNetScene scene)
    {
        // Emptied first so a second run keeps no young from before. With LeashOnly the maps stay
        // empty and no adult brings young.
        youngOf.Clear();
        adultOf.Clear();
        if (Plugin.LeashOnly.Value) return;

        foreach (var pair in LeashMath.ParsePairs(Plugin.HerdPairs.Value))
        {
            var adult = scene.GetPrefab(pair.Key);
            if (adult == null || adult.GetComponent<Character>() == null) continue;

            // "young" means a smaller copy of the same animal; anything else is a prefab of its own.
            var young = pair.Value.ToLowerInvariant() == "young" ? null : scene.GetPrefab(pair.Value);
            if (young == null) young = MakeYoung(scene, adult);
            if (young == null) continue;

            Tameable(young, adult); GrowsInto(young, adult);
            youngOf[adult.name] = young; adultOf[young.name] = adult.name;
            // An adult that already breeds keeps its own offspring. Only tameable adults are given
            // breeding.
            if (adult.GetComponent<Procreation>() == null && adult.GetComponent<Tameable>() != null)
            {
                var pr = adult.AddComponent<Procreation>();
                pr.m_offspring = young;
                pr.m_maxCreatures = 6;
                pr.m_totalCheckRange = 12f;
                pr.m_partnerCheckRange = 4f;
                pr.m_pregnancyDuration = 120f;
                pr.m_pregnancyChance = 0.5f;
            }
        }
        if (ZRoutedRpc.instance != null)
        {
            // Every peer runs the alarm, since it only changes creatures the receiving machine
            // owns.
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(RpcAlarm, (_, young, thief) => Alarm(young, thief, false));
        }
    }

    // The localization key for the young of this adult.
    private static string Word(string adult) => "welvotra_young_" + adult.ToLowerInvariant();

    private static void Rename(Character c, string adult)
    {
        // The name before renaming is kept so Words can name the young of unlisted adults after
        // the adult.
        renamed[Word(adult)] = c.m_name;
        c.m_name = "$" + Word(adult);
        // Words are added again at once, so the new key is translated even if localization loaded
        // earlier.
        if (Localization.instance != null)
            Words(Localization.instance, AccessTools.Method(typeof(Localization), "AddWord"), Plugin.Russian);
    }

    // Names for the young of the animals the game ships with.
    private static readonly Dictionary<string, string[]> youngNames = new Dictionary<string, string[]>
    {
        ["Deer"] = new[] { "Оленёнок", "Fawn" }, ["Hare"] = new[] { "Зайчонок", "Leveret" },
        ["Neck"] = new[] { "Детёныш шеи", "Neck hatchling" }, ["Bjorn"] = new[] { "Медвежонок", "Bear cub" },
        ["Unbjorn"] = new[] { "Детёныш унбьорна", "Unbjorn cub" },
    };
    private static readonly Dictionary<string, string> renamed = new Dictionary<string, string>();

    internal static void Words(Localization localization, MethodInfo add, bool ru)
    {
        foreach (var pair in youngNames)
            add.Invoke(localization, new object[] { Word(pair.Key), ru ? pair.Value[0] : pair.Value[1] });
        // One whose adult is not among ours is named after the adult's own name.
        foreach (var pair in renamed)
        {
            // Word lowercases the adult, so this name and the check below are both lower case. A
            // key ending in "deer" matches "Deer" and is skipped here.
            var adult = pair.Key.Substring("welvotra_young_".Length);
            if (youngNames.Keys.Any(k => k.ToLowerInvariant() == adult)) continue;
            add.Invoke(localization, new object[] { pair.Key, (ru ? "Детёныш (" : "Young ") + localization.Localize(pair.Value) + (ru ? ")" : "") });
        }
    }

    // A smaller, weaker copy of the adult, made once and registered with the scene.
    private static GameObject MakeYoung(ZNetScene scene, GameObject adult)
    {
        var youngName = LeashMath.YoungName(adult.name, "young");
        var made = scene.GetPrefab(youngName);
        if (made != null) return made;

        if (holder == null)
        {
            holder = new GameObject("WelvotraLeashYoung");
            // The holder is inactive so copies under it never wake as live creatures. It survives
            // scene loads, so the registered prefabs stay valid.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }
        var copy = UnityEngine.Object.Instantiate(adult, holder.transform);
        copy.name = youngName;
        // Example: an adult with 200 health gives a young one with 60 at 0.55 of its size.
        copy.transform.localScale = adult.transform.localScale * 0.55f;
        var c = copy.GetComponent<Character>();
        c.m_health = c.m_health * 0.3f;
        Rename(c, adult.name);
        // Removed at once, so the copy carries none of the adult's breeding or loot when it is
        // registered below.
        foreach (var p in copy.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(p);
        foreach (var d in copy.GetComponents<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(d);

        var grow = copy.GetComponent<Growup>() ?? copy.AddComponent<Growup>();
        grow.m_grownPrefab = adult;
        grow.m_growTime = Plugin.GrowSeconds.Value;
        grow.m_inheritTame = true;

        var hash = youngName.GetStableHashCode();
        // Listed by name and by hash so it can be spawned and synced. The check keeps a second run
        // from adding the same hash, which Add rejects.
        if (!scene.m_namedPrefabs.ContainsKey(hash)) { scene.m_prefabs.Add(copy); scene.m_namedPrefabs.Add(hash, copy); }
        Plugin.Log("young " + youngName + ": a smaller copy of " + adult.name);
        return copy;
    }

    private static void GrowsInto(GameObject young, GameObject adult)
    {
        // An existing Growup is kept. A prefab without BaseAI is skipped, since growing is timed
        // from the AI's spawn time.
        if (young.GetComponent<Growup>() != null) return;
        if (young.GetComponent<BaseAI>() == null) return;
        var grow = young.AddComponent<Growup>();
        grow.m_grownPrefab = adult;
        grow.m_growTime = Plugin.GrowSeconds.Value;
        grow.m_inheritTame = true;
        Plugin.Log("young " + young.name + ": grows into " + adult.name);
    }

    // What a creature is about to fall down as, right before the body is spawned.
    private static Character dying;

    /// <summary>
    /// Set just before the body spawns and cleared after, so BodyMade knows whose body it is.
    /// </summary>
    internal static void Dying(Character c) => dying = c;
    internal static void Died() => dying = null;

    // A scaled character ragdolls to its full height. Bring the body back to its own scale.
    internal static void BodyMade(Ragdoll body)
    {
        var c = dying;
        if (c == null || body == null || ZNetScene.instance == null) return;
        var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject));
        if (prefab == null || body.transform.localScale.x <= 0) return;
        // Example: a character at scale 0.55 whose body falls at 1 gives 0.55. The body's own scale
        // is the base, since a young copy's prefab is already small but its body is the adult's.
        var f = c.transform.localScale.x / body.transform.localScale.x;
        // A body within 2% of full size, or already at the character's scale, is left alone, so it
        // never shrinks twice.
        if (f <= 0f || Mathf.Abs(f - 1f) < 0.02f) return;
        if (Mathf.Abs(body.transform.localScale.x - c.transform.localScale.x) < 0.01f) return;
        body.transform.localScale *= f;
        var nview = body.GetComponent<ZNetView>();
        // Stored on the body so other machines apply the same factor in BodySeen.
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(KBodyScale, f);
    }

    private static readonly int KBodyScale = "welvotra_leash_body_scale".GetStableHashCode();

    // A body seen on another machine falls at full height. Bring it back to its own scale.
    internal static void BodySeen(Ragdoll body)
    {
        var nview = body != null ? body.GetComponent<ZNetView>() : null;
        // The owner already scaled it in BodyMade.
        if (nview == null || !nview.IsValid() || nview.IsOwner()) return;
        var f = nview.GetZDO().GetFloat(KBodyScale, 1f);
        if (f <= 0f || Mathf.Abs(f - 1f) < 0.02f) return;
        body.transform.localScale *= f;
    }

    // The young one can be tamed like the adult, and both eat the same food.
    private static void Tameable(GameObject young, GameObject adult)
    {
        var adultTame = adult.GetComponent<Tameable>();
        if (young.GetComponent<Tameable>() == null)
        {
            var tame = young.AddComponent<Tameable>();
            tame.m_tamingTime = adultTame != null ? adultTame.m_tamingTime : 1800f;
            tame.m_fedDuration = adultTame != null ? adultTame.m_fedDuration : 600f;
            tame.m_commandable = true;
        }
        var ai = young.GetComponent<MonsterAI>();
        var grown = adult.GetComponent<MonsterAI>();
        if (ai == null || grown == null || grown.m_consumeItems == null || grown.m_consumeItems.Count == 0) return;
        // What the adult eats, then what the young one already ate; the adult's first.
        var had = ai.m_consumeItems != null && ai.m_consumeItems.Count > 0;
        // Example: the adult eats A and B and the young ate B and C, so both end with A, B, C.
        // Each gets its own list, so they never share one.
        var list = new List<ItemDrop>(grown.m_consumeItems.Where(f => f != null));
        if (had) foreach (var f in ai.m_consumeItems) if (f != null && !list.Contains(f)) list.Add(f);
        ai.m_consumeItems = new List<ItemDrop>(list);
        grown.m_consumeItems = new List<ItemDrop>(list);
        // Ranges come from the adult only when the young one had no food of its own.
        if (!had) { ai.m_consumeRange = grown.m_consumeRange; ai.m_consumeSearchRange = grown.m_consumeSearchRange; ai.m_consumeSearchInterval = grown.m_consumeSearchInterval; }
    }

    // A wild adult that spawns may bring a few young with it.
    internal static void Spawned(SpawnSystem.SpawnData critter, Vector3 at, bool eventSpawner)
    {
        if (!Plugin.On(Plugin.HerdsOn) || eventSpawner) return; // an event's spawn is the event's choice
        var adult = critter?.m_prefab;
        if (adult == null || !youngOf.TryGetValue(adult.name, out var young)) return;

        // Wild young already within 64 m count against the area limit.
        var already = Link.All.Count(l => l != null && l.Young && l.character != null && !l.character.IsTamed()
                                          && Vector3.Distance(l.transform.position, at) < 64f);
        var roll = UnityEngine.Random.value;
        var count = LeashMath.HerdYoung(roll, Plugin.HerdChance.Value / 100.0, Plugin.HerdMaxYoung.Value, already,
                                        Plugin.HerdAreaLimit.Value);

        var up = Planet.Up(at);
        // Two directions along the ground here. Right replaces forward when forward lies almost
        // along the local up and the cross product nearly vanishes.
        var along = Vector3.Cross(up, Vector3.forward);
        if (along.sqrMagnitude < 0.01f) along = Vector3.Cross(up, Vector3.right);
        along.Normalize();
        var across = Vector3.Cross(up, along);

        for (var i = 0; i < count; i++)
        {
            var angle = UnityEngine.Random.value * Mathf.PI * 2f;
            // Young land 1.5 to 3.5 m out, on ground found from 5 m above, and are lifted 0.3 m
            // off it.
            var d = UnityEngine.Random.Range(1.5f, 3.5f);
            var spot = at + (along * Mathf.Cos(angle) + across * Mathf.Sin(angle)) * d;
            if (Planet.Ground(spot + up * 5f, out var ground)) spot = ground;
            UnityEngine.Object.Instantiate(young, spot + up * 0.3f, Quaternion.LookRotation(along, up));
        }
        if (count > 0) Plugin.Debug($"herd: {adult.name} with {count} young");
    }

    // A young one follows its mother instead of settling where it was born; without her it stays put.
    internal static void Follow(BaseAI ai, Link link, float dt)
    {
        if (Time.time >= link.motherAt)
        {
            // The scan over all characters runs at most every 5 seconds. In between, the last
            // mother found is used.
            link.motherAt = Time.time + 5f;
            var adult = AdultName(link);
            link.mother = adult == null ? null : Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == adult)
                .OrderBy(c => Vector3.Distance(c.transform.position, link.transform.position))
                .FirstOrDefault(c => Vector3.Distance(c.transform.position, link.transform.position) < 40f);
        }
        var mother = link.mother;
        if (mother == null || mother.IsDead()) return;
        var distance = Vector3.Distance(mother.transform.position, link.transform.position);
        // It starts moving beyond 4 m plus her radius and stops at 2 m plus it, so it does not
        // jitter at one distance. Beyond 10 m it runs.
        if (distance > 4f + mother.GetRadius())
            ai.MoveTo(dt, mother.transform.position, 2f + mother.GetRadius(), distance > 10f);
    }

    // A wild young one that someone leads away drags the rest of the herd after it.
    internal static void Taken(Link young, Character thief)
    {
        if (!Plugin.On(Plugin.HerdsOn) || young == null || thief == null || !young.Young || young.character.IsTamed()) return;
        young.ai?.m_alertedEffects.Create(young.transform.position, young.transform.rotation, null, 1f);
        var youngId = young.nview.GetZDO().m_uid;
        var thiefId = thief.GetZDOID();
        Alarm(youngId, thiefId, true);
        ZRoutedRpc.instance?.InvokeRoutedRPC(0, RpcAlarm, youngId, thiefId);
    }

    // Runs where the creatures it disturbs live.
    private static void Alarm(ZDOID youngId, ZDOID thiefId, bool local)
    {
        var youngObject = ZNetScene.instance?.FindInstance(youngId);
        var thiefObject = ZNetScene.instance?.FindInstance(thiefId);
        var young = youngObject != null ? youngObject.GetComponent<Link>() : null;
        var thief = thiefObject != null ? thiefObject.GetComponent<Character>() : null;
        if (young == null || thief == null) return;
        var adult = AdultName(young);
        if (adult == null) return;

        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsTamed() || Utils.GetPrefabName(c.gameObject) != adult) continue;
            if (Vector3.Distance(c.transform.position, young.transform.position) > 30f) continue;
            var nview = c.GetComponent<ZNetView>();
            // Only the owner changes a creature's AI, so each machine alarms only its own
            // creatures.
            if (nview == null || !nview.IsOwner()) continue;
            // It is no longer settled by bait, and turns on the thief.
            Bait.Disturbed(c);
            var ai = c.GetComponent<BaseAI>();
            if (ai is MonsterAI mon) { mon.m_targetCreature = thief; mon.SetAlerted(true); }
            else if (ai is AnimalAI an) { an.m_target = thief; an.SetAlerted(true); }
        }
    }

    internal static void Raised(Link link)
    {
        // Only the owner sets the flag. Resetting the feeding timer starts the hunger clock from
        // now.
        if (link == null || !link.Young || !link.Owner) return;
        link.nview.GetZDO().Set(KRaised, true);
        link.tame?.ResetFeedingTimer();
    }

    internal static void KeepFed(Link link)
    {
        // Only a raised young one can turn wild, and one never fed is left alone.
        if (!link.Young || link.tame == null || !link.nview.GetZDO().GetBool(KRaised, false)) return;
        var fed = link.nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        if (fed == 0 || ZNet.instance == null) return;
        // The last feeding is stored as DateTime ticks.
        if (!LeashMath.GoesWild((ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds,
                                link.tame.m_fedDuration, Plugin.WildAgainSeconds.Value)) return;

        link.character.SetTamed(false);
        link.monster?.SetFollowTarget(null);
        link.nview.GetZDO().Set(KRaised, false);
        // Taming restarts halfway: with a taming time of 1800 s, 900 s are left.
        link.nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, link.tame.m_tamingTime * 0.5f);
        Player.GetClosestPlayer(link.transform.position, 40f)
            ?.Message(MessageHud.MessageType.Center, Plugin.T($"{Leash.Name(link)} голодал и одичал", "{0} went hungry and turned wild").Replace("{0}", Leash.Name(link)));
    }

    // Only a young one that is leashed, or has traits of its own, grows up here, and the adult takes over
    // its leash, name, traits and the item that holds it. True keeps the game from growing it.
    internal static bool Grow(Growup grow)
    {
        var nview = grow.GetComponent<ZNetView>();
        var ai = grow.GetComponent<BaseAI>();
        // False leaves the young to the game's own growing while it is not yet due or not owned
        // here.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || ai == null
            || !(ai.GetTimeSinceSpawned().TotalSeconds > grow.m_growTime)) return false;
        var link = grow.GetComponent<Link>();
        if (link == null || !link.Leashed && !nview.GetZDO().GetBool(Traits.KSet, false)) return true;

        var was = grow.GetComponent<Character>();
        var grown = UnityEngine.Object.Instantiate(grow.GetPrefab(), grow.transform.position, grow.transform.rotation);
        var now = grown.GetComponent<Character>();
        var from = nview.GetZDO();
        var to = grown.GetComponent<ZNetView>()?.GetZDO();
        if (to != null)
        {
            // The leash, its command, anchor, guard spot and post carry over, so the adult is held
            // as the young one was.
            foreach (var key in new[] { Link.KHolder, Link.KLastHolder }) to.Set(key, from.GetLong(key, 0L));
            foreach (var key in new[] { Link.KKind, Link.KCommand }) to.Set(key, from.GetInt(key, 0), false);
            to.Set(Link.KLength, from.GetFloat(Link.KLength, 0f));
            foreach (var key in new[] { Link.KAnchor, Link.KGuard }) to.Set(key, from.GetVec3(key, Vector3.zero));
            to.Set(Link.KPost, from.GetZDOID(Link.KPost));
            // Its name carries over too.
            to.Set(ZDOVars.s_tamedName, from.GetString(ZDOVars.s_tamedName, ""));
            if (from.GetBool(Traits.KSet, false)) Traits.Write(to, Traits.GrownUp(from));
            var player = Player.m_localPlayer;
            // The local player's item that points at the young one is retagged to the adult.
            // Otherwise it would point at a destroyed object.
            var item = player != null ? Item.Holding(player, from.m_uid) : null;
            if (item != null) Item.SetTag(item, Item.Id(to.m_uid));
        }
        // The level is set after the traits are written, so the max health it sets up sees them.
        if (was != null && now != null)
        {
            if (grow.m_inheritTame) now.SetTamed(was.IsTamed());
            now.SetLevel(was.GetLevel());
        }
        // The young one is destroyed only after everything has been copied from its ZDO.
        nview.Destroy();
        return false;
    }
}

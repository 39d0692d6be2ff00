/*
 * Gives wild herding kinds young and keeps those young tied into leashing, taming and growing.
 * Augment runs at game start, fills the adult-to-young maps from the configured pairs, builds
 * missing young as shrunken copies of the adult and gives tameable adults breeding that yields
 * those young. Spawned, Follow, Taken, KeepFed and Grow then work from those maps, so they find
 * nothing to do until Augment has filled them. Taken raises an alarm locally and broadcasts it by
 * routed RPC, and Alarm makes each peer turn the nearby adults it owns on the taker. Raised sets a
 * ZDO flag that KeepFed later reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Leash;

/// <summary>Wild herds with their young: smaller copies of the adult, following the mother, raising the herd when taken, and growing up.</summary>
internal static class Herds
{
    /// <summary>
    /// Inactive parent kept across scene loads, so young copied from an adult sit under it as
    /// inactive templates instead of acting in the world.
    /// </summary>
    static GameObject holder;
    /// <summary>
    /// Routed RPC name, registered in Augment and sent from Taken.
    /// </summary>
    internal const string RpcAlarm = "WelvotraLeash_Alarm";
    /// <summary>
    /// ZDO key marking a young one as raised, set by Raised and read and cleared by KeepFed.
    /// </summary>
    internal static readonly int KRaised = "welvotra_leash_raised".GetStableHashCode();
    /// <summary>
    /// Keyed by adult prefab name; adultOf below is the reverse map, keyed by young prefab name.
    /// </summary>
    static readonly Dictionary<string, GameObject> youngOf = new Dictionary<string, GameObject>();
    static readonly Dictionary<string, string> adultOf = new Dictionary<string, string>();

    /// <summary>
    /// Looks up the instance's prefab name, and returns null for any creature that is not a known
    /// young, which Follow and Alarm treat as nothing to do.
    /// </summary>
    internal static string AdultName(Link link)
        => adultOf.TryGetValue(Utils.GetPrefabName(link.gameObject), out string adult) ? adult : null;

    internal static void Augment(ZNetScene scene)
    {
        // Both maps are cleared before rebuilding so a repeat call drops stale pairs; with
        // LeashOnly set they stay empty and every herd feature stays idle.
        youngOf.Clear();
        adultOf.Clear();
        if (Plugin.LeashOnly.Value) return;
        foreach (KeyValuePair<string, string> pair in LeashMath.ParsePairs(Plugin.HerdPairs.Value))
        {
            GameObject adult = scene.GetPrefab(pair.Key);
            // An adult name the scene lacks, or one without a Character, is skipped.
            if (adult == null || adult.GetComponent<Character>() == null) continue;
            // The value "young" in any letter case asks for a made copy; a named young prefab the
            // scene lacks also falls back to a copy.
            GameObject young = pair.Value.ToLowerInvariant() == "young" ? null : scene.GetPrefab(pair.Value);
            if (young == null) young = MakeYoung(scene, adult);
            if (young == null) continue;
            Tameable(young, adult);
            youngOf[adult.name] = young;
            adultOf[young.name] = adult.name;
            // Breeding is added only to tameable adults that have no Procreation, and its
            // offspring is the young one, so bred animals start out small.
            if (adult.GetComponent<Procreation>() == null && adult.GetComponent<Tameable>() != null)
            {
                Procreation procreation = adult.AddComponent<Procreation>();
                procreation.m_offspring = young;
                procreation.m_maxCreatures = 6;
                procreation.m_totalCheckRange = 12f;
                procreation.m_partnerCheckRange = 4f;
                procreation.m_pregnancyDuration = 120f;
                procreation.m_pregnancyChance = .5f;
            }
        }
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(RpcAlarm, (sender, young, thief) => Alarm(young, thief, false));
    }

    /// <summary>A young one made from the adult when the game has none: smaller, weaker, no offspring and no drops, growing into the adult.</summary>
    static GameObject MakeYoung(ZNetScene scene, GameObject adult)
    {
        // The copy's name is derived from the adult's, so a second call finds the copy already
        // registered and reuses it.
        string name = adult.name + "_welvotra_young";
        GameObject young = scene.GetPrefab(name);
        if (young != null) return young;
        if (holder == null)
        {
            holder = new GameObject("WelvotraLeashYoung");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        // Cloned under the inactive holder, then shrunk to 0.55 of the adult's scale with 0.3 of
        // its health, so an adult with 200 health gives a young one with 60.
        young = Object.Instantiate(adult, holder.transform);
        young.name = name;
        young.transform.localScale = adult.transform.localScale * .55f;
        young.GetComponent<Character>().m_health *= .3f;
        // Breeding and drops are removed at once, so later GetComponent calls on the copy no
        // longer see them.
        foreach (Procreation procreation in young.GetComponents<Procreation>()) Object.DestroyImmediate(procreation);
        foreach (CharacterDrop drop in young.GetComponents<CharacterDrop>()) Object.DestroyImmediate(drop);
        // Growth turns it into the adult after GrowSeconds, and m_inheritTame lets a tamed young
        // one stay tamed as an adult.
        Growup grow = young.GetComponent<Growup>() ?? young.AddComponent<Growup>();
        grow.m_grownPrefab = adult;
        grow.m_growTime = Plugin.GrowSeconds.Value;
        grow.m_inheritTame = true;
        // Registered in the scene's prefab list and named map under its stable hash so the network
        // can spawn it by name; the check keeps a duplicate key out.
        int hash = name.GetStableHashCode();
        if (!scene.m_namedPrefabs.ContainsKey(hash))
        {
            scene.m_prefabs.Add(young);
            scene.m_namedPrefabs.Add(hash, young);
        }
        Plugin.Log("young " + name + ": a smaller copy of " + adult.name);
        return young;
    }

    /// <summary>
    /// Gives young that have no Tameable one with the adult's taming and fed times, falling back to
    /// 1800 and 600 seconds when the adult has none, and hands over the adult's food list when the
    /// young's is empty.
    /// </summary>
    static void Tameable(GameObject young, GameObject adult)
    {
        Tameable grown = adult.GetComponent<Tameable>();
        if (young.GetComponent<Tameable>() == null)
        {
            Tameable tame = young.AddComponent<Tameable>();
            tame.m_tamingTime = grown != null ? grown.m_tamingTime : 1800f;
            tame.m_fedDuration = grown != null ? grown.m_fedDuration : 600f;
            tame.m_commandable = true;
        }
        MonsterAI youngAI = young.GetComponent<MonsterAI>();
        MonsterAI adultAI = adult.GetComponent<MonsterAI>();
        if (youngAI != null && adultAI != null && (youngAI.m_consumeItems == null || youngAI.m_consumeItems.Count == 0))
            youngAI.m_consumeItems = adultAI.m_consumeItems;
    }

    /// <summary>A wild adult of a herding kind may spawn with young around it, within the limits of the area.</summary>
    internal static void Spawned(SpawnSystem.SpawnData critter, Vector3 at, bool eventSpawner)
    {
        // Nothing happens when herds are off, for event spawns, for a null prefab, or for a kind
        // without young.
        if (!Plugin.On(Plugin.HerdsOn) || eventSpawner || critter?.m_prefab == null || !youngOf.TryGetValue(critter.m_prefab.name, out GameObject young)) return;
        // Counts wild young from all links within 64 m so HerdYoung can respect the area limit;
        // HerdChance is a percentage, so 25 becomes 0.25.
        int near = Link.All.Count(l => l != null && l.Young && l.character != null && !l.character.IsTamed() && Vector3.Distance(l.transform.position, at) < 64f);
        int count = LeashMath.HerdYoung(Random.value, Plugin.HerdChance.Value / 100d, Plugin.HerdMaxYoung.Value, near, Plugin.HerdAreaLimit.Value);
        // Builds a frame around the local up; if up lies almost along forward the cross product
        // nearly vanishes, so right is used instead.
        Vector3 up = Planet.Up(at);
        Vector3 side = Vector3.Cross(up, Vector3.forward);
        if (side.sqrMagnitude < .01f) side = Vector3.Cross(up, Vector3.right);
        side.Normalize();
        Vector3 ahead = Vector3.Cross(up, side);
        for (int i = 0; i < count; i++)
        {
            // Each young lands at a random angle on a ring 1.5 to 3.5 m out in the tangent plane,
            // is dropped onto ground found from 5 m above, and is lifted 0.3 m.
            float angle = Random.value * Mathf.PI * 2f;
            float distance = Random.Range(1.5f, 3.5f);
            Vector3 spot = at + (side * Mathf.Cos(angle) + ahead * Mathf.Sin(angle)) * distance;
            if (Planet.Ground(spot + up * 5f, out Vector3 ground)) spot = ground;
            Object.Instantiate(young, spot + up * .3f, Quaternion.LookRotation(side, up));
        }
        if (count > 0) Plugin.Debug(string.Format("herd: {0} with {1} young", critter.m_prefab.name, count));
    }

    /// <summary>A young one keeps near the closest wild adult of its kind.</summary>
    internal static void Follow(BaseAI ai, Link link, float dt)
    {
        // The mother search runs at most every 5 seconds; in between, the cached link.mother is
        // used.
        if (Time.time >= link.motherAt)
        {
            link.motherAt = Time.time + 5f;
            string adult = AdultName(link);
            // Picks the nearest living wild character of the adult's prefab within 40 m, or null
            // when there is none or this is not a young one.
            link.mother = adult == null ? null : Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == adult)
                .OrderBy(c => Vector3.Distance(c.transform.position, link.transform.position))
                .FirstOrDefault(c => Vector3.Distance(c.transform.position, link.transform.position) < 40f);
        }
        Character mother = link.mother;
        if (mother == null || mother.IsDead()) return;
        float distance = Vector3.Distance(mother.transform.position, link.transform.position);
        // With a mother of radius 1 the young moves once it is more than 5 m away, aims to stop at
        // 3 m and runs when farther than 10 m.
        if (distance > 4f + mother.GetRadius())
            ai.MoveTo(dt, mother.transform.position, 2f + mother.GetRadius(), distance > 10f);
    }

    /// <summary>A wild young one taken by someone: it cries out and its herd turns on the taker, here and on every other peer.</summary>
    internal static void Taken(Link young, Character thief)
    {
        // Only a wild young one reacts, and only while herds are on.
        if (!Plugin.On(Plugin.HerdsOn) || young == null || thief == null || !young.Young || young.character.IsTamed()) return;
        young.ai?.m_alertedEffects.Create(young.transform.position, young.transform.rotation);
        ZDOID youngId = young.nview.GetZDO().m_uid;
        ZDOID thiefId = thief.GetZDOID();
        // The alarm runs here first, then goes out as a routed RPC with target 0 so other peers
        // run it for the adults they own.
        Alarm(youngId, thiefId, true);
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcAlarm, youngId, thiefId);
    }

    /// <summary>
    /// Resolves both ids on this peer and stops if either is not loaded here; each wild adult of
    /// the young's kind within 30 m that this peer owns is disturbed and aimed at the thief.
    /// </summary>
    static void Alarm(ZDOID youngId, ZDOID thiefId, bool local)
    {
        GameObject youngObject = ZNetScene.instance?.FindInstance(youngId);
        GameObject thiefObject = ZNetScene.instance?.FindInstance(thiefId);
        Link young = youngObject != null ? youngObject.GetComponent<Link>() : null;
        Character thief = thiefObject != null ? thiefObject.GetComponent<Character>() : null;
        if (young == null || thief == null) return;
        string adult = AdultName(young);
        if (adult == null) return;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || other.IsTamed() || Utils.GetPrefabName(other.gameObject) != adult) continue;
            if (Vector3.Distance(other.transform.position, young.transform.position) > 30f) continue;
            ZNetView nview = other.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) continue;
            Bait.Disturbed(other);
            BaseAI ai = other.GetComponent<BaseAI>();
            if (ai is MonsterAI monster)
            {
                monster.m_targetCreature = thief;
                monster.SetAlerted(true);
            }
            else if (ai is AnimalAI animal)
            {
                animal.m_target = thief;
                animal.SetAlerted(true);
            }
        }
    }

    internal static void Raised(Link link)
    {
        // Only the owner writes the flag; resetting the feeding timer makes hunger count from the
        // moment it is raised.
        if (link == null || !link.Young || !link.Owner) return;
        link.nview.GetZDO().Set(KRaised, true);
        link.tame?.ResetFeedingTimer();
    }

    /// <summary>A raised young one left hungry too long turns wild again.</summary>
    internal static void KeepFed(Link link)
    {
        // Only raised young with a Tameable are watched; the last feeding is read as DateTime
        // ticks, and 0 means never fed, which is skipped.
        if (!link.Young || link.tame == null || !link.nview.GetZDO().GetBool(KRaised, false)) return;
        long fed = link.nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        if (fed == 0L || ZNet.instance == null) return;
        if (!LeashMath.GoesWild((ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds, link.tame.m_fedDuration, Plugin.WildAgainSeconds.Value)) return;
        // Going wild untames it, drops its follow target, clears the raised flag and sets taming
        // left to half its taming time, so 1800 s gives 900 s.
        link.character.SetTamed(false);
        link.monster?.SetFollowTarget(null);
        link.nview.GetZDO().Set(KRaised, false);
        link.nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, link.tame.m_tamingTime * .5f);
        Player.GetClosestPlayer(link.transform.position, 40f)?.Message(MessageHud.MessageType.Center,
            Plugin.T(Leash.Name(link) + " голодал и одичал", "{0} went hungry and turned wild").Replace("{0}", Leash.Name(link)));
    }

    /// <summary>Growing up of a leashed or bred one: the adult takes over its leash, command, post and traits.</summary>
    internal static bool Grow(Growup grow)
    {
        // Returns false while the creature is not owned here or not yet due, which needs more than
        // m_growTime seconds since spawn, and also after doing its own replacement; returns true
        // for a creature neither leashed nor given traits, leaving the growth to the caller.
        ZNetView nview = grow.GetComponent<ZNetView>();
        BaseAI ai = grow.GetComponent<BaseAI>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || ai == null || !(ai.GetTimeSinceSpawned().TotalSeconds > grow.m_growTime)) return false;
        Link link = grow.GetComponent<Link>();
        if (link == null || !link.Leashed && !nview.GetZDO().GetBool(Traits.KSet, false)) return true;
        Character young = grow.GetComponent<Character>();
        // The grown one appears in the same place, takes the young's level and, with
        // m_inheritTame, its tamed state.
        GameObject grownObject = Object.Instantiate(grow.GetPrefab(), grow.transform.position, grow.transform.rotation);
        Character grown = grownObject.GetComponent<Character>();
        if (young != null && grown != null)
        {
            if (grow.m_inheritTame) grown.SetTamed(young.IsTamed());
            grown.SetLevel(young.GetLevel());
        }
        ZDO from = nview.GetZDO();
        ZDO to = grownObject.GetComponent<ZNetView>()?.GetZDO();
        if (to != null)
        {
            // Carries the leash state to the new ZDO: holders, kind, command, length, anchor and
            // guard points, post, and traits, where size and power default to 1 and shade to 0.
            foreach (int key in new[] { Link.KHolder, Link.KLastHolder }) to.Set(key, from.GetLong(key, 0L));
            foreach (int key in new[] { Link.KKind, Link.KCommand }) to.Set(key, from.GetInt(key, 0), false);
            to.Set(Link.KLength, from.GetFloat(Link.KLength, 0f));
            foreach (int key in new[] { Link.KAnchor, Link.KGuard }) to.Set(key, from.GetVec3(key, Vector3.zero));
            to.Set(Link.KPost, from.GetZDOID(Link.KPost));
            foreach (int key in new[] { Traits.KSize, Traits.KPower, Traits.KShade }) to.Set(key, from.GetFloat(key, key == Traits.KShade ? 0f : 1f));
            to.Set(Traits.KCoat, from.GetInt(Traits.KCoat, 0), false);
            to.Set(Traits.KSet, from.GetBool(Traits.KSet, false));
            Player player = Player.m_localPlayer;
            // If the local player holds a leash item tagged to the young one's id, it is retagged
            // to the grown one so the leash stays on it.
            ItemDrop.ItemData holding = player != null ? Item.Holding(player, from.m_uid) : null;
            if (holding != null) Item.SetTag(holding, Item.Id(to.m_uid));
        }
        nview.Destroy();
        return false;
    }
}

/*
 * Keeps a per-player list of remembered companions, stored as a string in the character's
 * customData, and mirrors it onto minimap pins. Pets loads the list lazily and reloads it when the
 * player ID changes. Remember, Forget and Update change the list and write it back through Save.
 * Update refreshes names and positions from live links and world ZDOs, then drops entries whose
 * object is gone when this is a local host without peers. Find reports distance and direction and,
 * on a planet world, asks an optional 3D map API for a temporary ring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Leash;

internal static class PetMap
{
    // Remembered companions live in the character's customData, so they
    // are per player; keys are the companions' ZDOIDs.

    private const string Key = "welvotra_leash_pets";

    /// <summary>
    /// Cached list, valid only for the player ID held in loadedFor.
    /// </summary>
    private static List<LeashMath.Pet> pets;
    private static long loadedFor;

    private static List<LeashMath.Pet> Pets(Player player)
    {
        // A different player discards the cached list and the previous player's pins.
        if (pets == null || loadedFor != player.GetPlayerID())
        {
            loadedFor = player.GetPlayerID();
            // With no stored entry, an empty string is parsed.
            pets = LeashMath.LoadPets(player.m_customData.TryGetValue(Key, out var data) ? data : "");
            ClearPins();
        }
        return pets;
    }

    private static void Save(Player player) => player.m_customData[Key] = LeashMath.SavePets(pets);

    /// <summary>
    /// Resolved once by reflection in Ring; they stay null when the 3D map API is absent.
    /// </summary>
    private static MethodInfo addRing, removeRing;
    private static bool looked;

    internal static void Remember(Link link)
    {
        var me = Player.m_localPlayer;
        // Nothing is recorded unless remembering is enabled and the link's network view is valid.
        if (me == null || !Plugin.RememberPets.Value || !link.nview.IsValid()) return;
        var id = Item.Id(link.nview.GetZDO().m_uid);
        var list = Pets(me);
        var pet = list.FirstOrDefault(p => p.Id == id);
        if (pet == null)
        {
            pet = new LeashMath.Pet { Id = id };
            list.Add(pet);
        }
        pet.Name = Leash.Name(link);
        var at = link.transform.position;
        pet.X = at.x;
        pet.Y = at.y;
        pet.Z = at.z;
        Save(me);
    }
    internal static void Forget(LeashMath.Pet pet)
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        Pets(me).RemoveAll(p => p.Id == pet.Id);
        // The pin is dropped as well, so the map does not keep a marker for a forgotten pet.
        if (pins.TryGetValue(pet.Id, out var pin))
        {
            Minimap.instance?.RemovePin(pin);
            pins.Remove(pet.Id);
        }
        Save(me);
    }

    internal static IReadOnlyList<LeashMath.Pet> List(Player player) => player != null ? Pets(player) : Array.Empty<LeashMath.Pet>();

    private static readonly Dictionary<string, Minimap.PinData> pins = new();
    private static Minimap pinsMap;

    /// <summary>
    /// Anything other than two colon-separated numbers gives ZDOID.None.
    /// </summary>
    private static ZDOID Parse(string id)
    {
        var parts = id.Split(':');
        return parts.Length == 2 && long.TryParse(parts[0], out var uid) && uint.TryParse(parts[1], out var seq)
            ? new ZDOID(uid, seq) : ZDOID.None;
    }

    internal static void Update(Player player)
    {
        var list = Pets(player);
        var changed = false;
        foreach (var link in Link.All)
        {
            if (link == null || !link.nview.IsValid() || link.character == null) continue;
            // A link that is not ours counts only when remembering is on, this player was its last
            // holder, and the creature is tamed.
            if (!link.Mine && (!Plugin.RememberPets.Value || link.nview.GetZDO().GetLong(Link.KLastHolder, 0L) != player.GetPlayerID() || !link.character.IsTamed())) continue;
            var id = Item.Id(link.nview.GetZDO().m_uid);
            var pet = list.FirstOrDefault(p => p.Id == id);
            if (pet == null)
            {
                // With remembering off, only links that are ours create new entries.
                if (!Plugin.RememberPets.Value && !link.Mine) continue;
                pet = new LeashMath.Pet { Id = id, Name = Leash.Name(link) };
                list.Add(pet);
            }
            var name = Leash.Name(link);
            if (pet.Name != name)
            {
                pet.Name = name;
                changed = true;
            }
            var at = link.transform.position;
            // The sum of axis differences must exceed 2 before saving, so small drift is not
            // written on every call. For example, moves of 1 in x and 1.5 in z sum to 2.5.
            if (Mathf.Abs((float)pet.X - at.x) + Mathf.Abs((float)pet.Z - at.z) + Mathf.Abs((float)pet.Y - at.y) > 2f)
            {
                pet.X = at.x;
                pet.Y = at.y;
                pet.Z = at.z;
                changed = true;
            }
        }
        // Only a non-dedicated host with no peers deletes entries whose ZDO and instance are both
        // missing; otherwise a missing ZDO is left alone.
        var server = ZNet.instance != null && !ZNet.instance.IsDedicated() && ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count == 0;
        // Iterates a copy because entries are removed inside the loop.
        foreach (var pet in list.ToList())
        {
            var zdoid = Parse(pet.Id);
            var zdo = ZDOMan.instance?.GetZDO(zdoid);
            if (zdo == null)
            {
                if (server && ZNetScene.instance.FindInstance(zdoid) == null)
                {
                    list.Remove(pet);
                    changed = true;
                }
                continue;
            }
            var at = zdo.GetPosition();
            // Height is ignored here; only a horizontal move refreshes the stored point.
            if (Mathf.Abs((float)pet.X - at.x) + Mathf.Abs((float)pet.Z - at.z) > 2f)
            {
                pet.X = at.x;
                pet.Y = at.y;
                pet.Z = at.z;
                changed = true;
            }
        }
        if (changed) Save(player);
        Pins(list);
    }
    private static void Pins(List<LeashMath.Pet> list)
    {
        var map = Minimap.instance;
        if (map == null) return;
        // A new minimap instance makes the old pin objects meaningless, so the table is reset
        // without removing them.
        if (map != pinsMap)
        {
            pins.Clear();
            pinsMap = map;
        }
        if (!Plugin.ShowOnMap.Value)
        {
            ClearPins();
            return;
        }
        foreach (var pet in list)
        {
            var p = new Vector3((float)pet.X, (float)pet.Y, (float)pet.Z);
            if (!pins.TryGetValue(pet.Id, out var pin) || pin == null)
            {
                pin = map.AddPin(p, Minimap.PinType.Icon3, pet.Name, false, false, 0L);
                pins[pet.Id] = pin;
            }
            pin.m_pos = p;
            pin.m_name = pet.Name;
        }
        // Removes pins whose pet is no longer in the list.
        foreach (var id in pins.Keys.Where(k => list.All(p => p.Id != k)).ToList())
        {
            map.RemovePin(pins[id]);
            pins.Remove(id);
        }
    }
    private static void ClearPins()
    {
        if (Minimap.instance != null)
        {
            foreach (var pin in pins.Values)
            {
                if (pin != null) Minimap.instance.RemovePin(pin);
            }
        }
        pins.Clear();
    }

    internal static void Find(Player player, LeashMath.Pet pet)
    {
        var at = new Vector3((float)pet.X, (float)pet.Y, (float)pet.Z);
        var d = Vector3.Distance(player.transform.position, at);
        string direction;
        // On a planet world no compass word is given; the message points to the map instead.
        if (Planet.On)
        {
            direction = Plugin.T($"{d:0} м (отмечено на карте)", $"{d:0} m (marked on the map)");
        }
        else
        {
            var offs = at - player.transform.position;
            // The result indexes the eight-entry tables at the end of the class.
            var side = LeashMath.Compass(offs.x, offs.z);
            direction = Plugin.T($"{d:0} м, {CompassRu[side]}", $"{d:0} m {CompassEn[side]}");
        }
        player.Message(MessageHud.MessageType.Center, pet.Name + ": " + direction);
        Ring(at);
        // A failure to show the map point is ignored so the message and ring still stand.
        try { Minimap.instance?.ShowPointOnMap(at); } catch { }
    }

    // On a planet world the 3D map gets a ring at the spot for a minute.
    private static void Ring(Vector3 pos)
    {
        if (!Planet.On) return;
        // The lookup happens only once per session, so a map API loaded later is not seen.
        if (!looked)
        {
            looked = true;
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("PlanetMap3D.PlanetMap3DApi", false))
                .FirstOrDefault(t => t != null);
            addRing = type?.GetMethod("AddRing", BindingFlags.Static | BindingFlags.Public);
            removeRing = type?.GetMethod("RemoveRing", BindingFlags.Static | BindingFlags.Public);
        }
        if (addRing == null) return;
        try
        {
            var id = (int)addRing.Invoke(null, new object[] { pos, 25f, new Color(1f, 0.75f, 0.2f), "welvotra.leash" });
            // A returned id of 0 gets no removal; any other id is passed to RemoveRing after 60
            // seconds.
            if (id != 0 && removeRing != null)
                Plugin.Instance.StartCoroutine(Later(60f, () => removeRing.Invoke(null, new object[] { id })));
        }
        catch (Exception e)
        {
            Plugin.Debug("ring: " + e.Message);
        }
    }
    private static IEnumerator Later(float seconds, Action action)
    {
        yield return new WaitForSeconds(seconds);
        // Errors from the delayed action are swallowed.
        try { action(); } catch { }
    }

    private static readonly string[] CompassRu = { "север", "северо-восток", "восток", "юго-восток", "юг", "юго-запад", "запад", "северо-запад" };
    private static readonly string[] CompassEn = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
}

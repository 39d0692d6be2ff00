/*
 * Checks the herds that come with spawned adults and the young within them. Spawns are forced
 * through the scene's SpawnSystem, with plugin settings changed between calls. Young are found by
 * prefab name among all characters, and frames are run to let them follow, grow or go wild. Other
 * tests check that hitting a young one turns its mother on the hitter, that a leashed young keeps
 * its holder, name and traits when it grows up, and that a tamed young left unfed turns wild.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class HerdTests
{
    /// <summary>
    /// Every live character whose prefab name matches, with nulls skipped.
    /// </summary>
    static Character[] All(string prefab) =>
        Character.GetAllCharacters().Where(c => c != null && Utils.GetPrefabName(c.gameObject) == prefab).ToArray();

    [Fact]
    public void SpawnedAdultBringsYoungThatFollowItsMother()
    {
        World.Start();
        // At 100 the spawn below is made to bring young.
        Plugin.HerdChance.Value = 100;
        var spawner = World.Get<SpawnSystem>("_SpawnSystem");
        spawner.Spawn(spawner.m_spawners[0], new Vector3(30f, 0f, -30f), false);
        var young = All("Deer_welvotra_young");
        Assert.InRange(young.Length, 1, Plugin.HerdMaxYoung.Value);
        // The mother is taken to be the deer nearest the spawn point.
        var mother = All("Deer").OrderBy(d => Vector3.Distance(d.transform.position, new Vector3(30f, 0f, -30f))).First();
        var prefab = ZNetScene.instance.GetPrefab("Deer");
        // A young one is under 0.7 of the prefab's scale and has under half the mother's max
        // health.
        Assert.True(young[0].transform.localScale.x < prefab.transform.localScale.x * 0.7f);
        Assert.True(young[0].GetMaxHealth() < mother.GetMaxHealth() * 0.5f);

        // Not past the area limit: with one wild young allowed within 64 m, a second adult brings none.
        Plugin.HerdAreaLimit.Value = 1;
        // The second spawn point is 55 m from the first, within the 64 m area, so the young
        // already there use up the limit.
        spawner.Spawn(spawner.m_spawners[0], new Vector3(30f, 0f, 25f), false);
        Assert.Equal(young.Length, All("Deer_welvotra_young").Length);

        // The mother wanders off; her young one comes after her.
        mother.transform.position += new Vector3(14f, 0f, 0f);
        // After she moves 14 m away, 600 frames bring the first young to within 6 m of her.
        World.Frames("wait 600");
        Assert.True(Vector3.Distance(young[0].transform.position, mother.transform.position) < 6f);
    }

    [Fact]
    public void HittingAYoungOneAlarmsItsHerd()
    {
        var player = World.Start();
        var piggy = World.Get<Character>("Boar_piggy");
        var mother = World.Get<MonsterAI>("Boar(wild)");
        Assert.Null(mother.m_targetCreature);
        // The player lightly hits the piggy, and the wild boar then targets the player and is
        // alerted.
        World.Hit(piggy, player, 0.5f);
        World.Frames("wait 5");
        Assert.Same(player, mother.m_targetCreature);
        Assert.True(mother.IsAlerted());
    }

    [Fact]
    public void LeashedYoungGrowsUpKeepingLeashNameAndTraits()
    {
        var player = World.Start();
        var piggy = World.Get<Character>("Boar_piggy");
        // Its mother is tamed too, so she does not take it for prey.
        World.Get<Tameable>("Boar(wild)").Tame();
        piggy.GetComponent<Tameable>().Tame();
        // Walks to the piggy and leashes it with L, then LeftShift E and the typed text rename it
        // Snout.
        World.Frames("walk -11 14", "wait 200", "look Boar_piggy", "L", "LeftShift E", "text Snout", "wait 2");
        // A strong young one: the adult's health is set up with its strength.
        World.Zdo(piggy).Set(Traits.KPower, 1.1f);
        // The traits are read after the power is set, so they can be compared with the grown
        // adult.
        var traits = Traits.Read(World.Zdo(piggy));
        Assert.Equal(player.GetPlayerID(), World.Zdo(piggy).GetLong(Link.KHolder, 0L));
        Assert.Equal("Snout", piggy.GetComponent<Tameable>().GetText());

        // Its grow time has passed (born that long ago).
        World.Zdo(piggy).Set(ZDOVars.s_spawnTime, (ZNet.instance.GetTime() - TimeSpan.FromSeconds(piggy.GetComponent<Growup>().m_growTime)).Ticks);
        World.Frames("wait 300");
        // The young GameObject has been destroyed, and Unity's == null is true for a destroyed
        // object.
        Assert.True(piggy == null);
        // The grown boar is found as the only Boar whose ZDO holder is this player.
        var grown = All("Boar").Single(b => World.Zdo(b).GetLong(Link.KHolder, 0L) == player.GetPlayerID());
        Assert.True(grown.IsTamed());
        Assert.Equal("Snout", grown.GetComponent<Tameable>().GetText());
        // Size is compared to three decimal places, and coat exactly.
        Assert.Equal(traits.Size, Traits.Read(World.Zdo(grown)).Size, 3);
        Assert.Equal(traits.Coat, Traits.Read(World.Zdo(grown)).Coat);
        // Max health equals base times power, and health is full.
        Assert.Equal(grown.GetMaxHealthBase() * Traits.Power(grown), grown.GetMaxHealth(), 3);
        Assert.Equal(grown.GetMaxHealth(), grown.GetHealth(), 3);
        Assert.True(Traits.Power(grown) > 1f);
        // The player's leash item still holds the grown boar's ZDO id.
        Assert.NotNull(Item.Holding(player, World.Zdo(grown).m_uid));
    }

    [Fact]
    public void TamedYoungLeftHungryGoesWild()
    {
        World.Start();
        var piggy = World.Get<Character>("Boar_piggy");
        piggy.GetComponent<Tameable>().Tame();
        World.Frames("wait 100");
        Assert.True(piggy.IsTamed());
        // Its last meal was long ago: past its fed time and WildAgainSeconds.
        var ago = ZNet.instance.GetTime() - TimeSpan.FromSeconds(piggy.GetComponent<Tameable>().m_fedDuration + Plugin.WildAgainSeconds.Value + 10);
        World.Zdo(piggy).Set(ZDOVars.s_tameLastFeeding, ago.Ticks);
        World.Frames("wait 100");
        Assert.False(piggy.IsTamed());
        // Turning wild is reported in the message log.
        Assert.Contains(MessageHud.Log, m => m.Contains("went hungry and turned wild"));
    }
}

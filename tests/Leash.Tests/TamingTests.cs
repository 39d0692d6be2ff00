/*
 * Checks the changed taming rules by reading the time left to tame frame by frame. Feed walks the
 * player up to a creature and uses food from the hotbar. Steps records each change of the
 * remaining time, so a calmed adult, an uncalmed adult, a young one and the game's own rule each
 * show their own fixed step. Other tests shut an animal in with fences or a pit, restart over a
 * stored species list, and raise the husbandry skill to see hover details and faster taming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class TamingTests
{
    // The hotbar key of the first stack of an item in the bag's top row.
    static string Slot(Player p, string prefab) =>
        "Alpha" + (1 + p.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && i.m_gridPos.y == 0).m_gridPos.x);

    // A walk to a point this far from the creature, on the player's side of it.
    static string Near(Player p, string name, float distance)
    {
        // The target lies on the line from the creature toward the player, distance metres from
        // the creature: a creature at (0, 0) and a player at (10, 0) with distance 2 give walk 2
        // 0. Zeroing y keeps height from shortening the step. Invariant formatting keeps a dot as
        // the decimal mark in any culture.
        Vector3 at = World.Named(name).transform.position, from = p.transform.position - at;
        from.y = 0f;
        at += from.normalized * distance;
        return FormattableString.Invariant($"walk {at.x} {at.z}");
    }

    // Walks up to a creature, aims at it and feeds it from the hotbar.
    static string Feed(Player p, string name, string food)
    {
        // Walks in two stages, to 8 m and then to 2 m, before aiming and pressing the food's
        // hotbar key, and returns the text of those last frames.
        World.Frames(Near(p, name, 8f), "wait 150");
        return World.Frames(Near(p, name, 2f), "wait 40", "look " + name, Slot(p, food), "wait 1");
    }

    // Each change of the time left to tame over these frames.
    static List<float> Steps(string name, int frames)
    {
        Tameable tame = World.Get<Tameable>(name);
        var steps = new List<float>();
        float was = tame.GetRemainingTime();
        for (int i = 0; i < frames; i++)
        {
            World.Frames("wait 1");
            float now = tame.GetRemainingTime();
            // Only frames where the time changed are recorded, as deltas, so a fall of 2 in one
            // step reads -2.
            if (now != was) steps.Add(now - was);
            was = now;
        }
        return steps;
    }

    static float Xp(Player p)
    {
        Skills.Skill s = p.GetSkills().GetSkill(Husbandry.Type);
        float xp = s.m_accumulator;
        // For each level l reached, adds pow(l + 1, 1.5) × 0.5 + 0.5 to the accumulator: level 2
        // with an accumulator of 0 gives 1 + 1.914 = 2.914.
        for (int l = 0; l < (int)s.m_level; l++) xp += Mathf.Pow(l + 1f, 1.5f) * 0.5f + 0.5f;
        return xp;
    }

    // A square of fences (1.2 m high, 2 m long) around a point, half a side out.
    static void Fence(Vector3 at, float half)
    {
        GameObject fence = ZNetScene.instance.GetPrefab("wood_fence");
        // Fences per side is half rounded up. With half 1.5 that is two fences, centred at -0.5
        // and 0.5 along the side, and a single fence sits at the middle of its side.
        int n = Mathf.CeilToInt(half);
        for (int side = 0; side < 4; side++)
        {
            Vector3 dir = Quaternion.Euler(0f, side * 90f, 0f) * Vector3.forward, along = Quaternion.Euler(0f, 90f, 0f) * dir;
            for (int k = 0; k < n; k++)
                UnityEngine.Object.Instantiate(fence, at + dir * half + along * (n == 1 ? 0f : -half + 1f + k * (2f * half - 2f) / (n - 1)), Quaternion.LookRotation(dir));
        }
    }

    // The game started again over settings stored with this Species value.
    static Player Restart(string species)
    {
        // Overwrites the plugin's cfg with only the Species key before restarting, so the restart
        // reads that value.
        File.WriteAllText(Path.Combine(World.ConfigDir, Plugin.Guid + ".cfg"), "[Taming]\nSpecies = " + species + "\n");
        return World.Restart();
    }

    [Fact]
    public void CalmedAdultTamesSlowerUncalmedSlipsYoungTamesFasterAndIsRaised()
    {
        Player p = World.Start();
        Plugin.CalmSeconds.Value = 15;
        Assert.Contains("Lox eats from your hand", Feed(p, "Lox", "WelvotraBaitGrain"));
        List<float> calmed = Steps("Lox", 450);
        Assert.NotEmpty(calmed);
        Assert.All(calmed, d => Assert.Equal(-3f / 1.5f, d));       // AdultSlower 1.5
        Character lox = World.Get<Character>("Lox");
        while (Bait.Calm(lox)) World.Frames("wait 1");               // the calm is over, still fed
        List<float> uncalmed = Steps("Lox", 450);
        Assert.NotEmpty(uncalmed);
        Assert.All(uncalmed, d => Assert.Equal(1f, d));              // SlipBack 1

        Assert.Contains("Piggy eats from your hand", Feed(p, "Boar_piggy", "Carrot"));
        List<float> young = Steps("Boar_piggy", 450);
        Assert.NotEmpty(young);
        Assert.All(young, d => Assert.Equal(-3f * 6f, d));           // YoungFaster 6, no calm
        float xp = Xp(p);
        Character piggy = World.Get<Character>("Boar_piggy");
        // Runs up to 9000 frames and samples xp before each one, so after the loop xp holds the
        // value from just before taming completed, and the gain from that frame must be at least
        // 15.
        for (int i = 0; i < 9000 && !piggy.IsTamed(); i++) { xp = Xp(p); World.Frames("wait 1"); }
        Assert.True(piggy.IsTamed());
        // Herds.KRaised is set on the young one tamed here.
        Assert.True(piggy.GetComponent<ZNetView>().GetZDO().GetBool(Herds.KRaised, false));
        Assert.True(Xp(p) - xp >= 15f);

        Plugin.TamingRules.Value = false;                            // the game's taming: 3 s a step, no calm needed
        Assert.All(Steps("Lox", 450), d => Assert.Equal(-3f, d));
    }

    [Fact]
    public void WildAnimalShutInByFencesPanicsAndStopsTamingUnlessLeashed()
    {
        Player p = World.Start();
        // Fed sweet bait and leashed, so the boar starts calm and held.
        Feed(p, "Boar(wild)", "WelvotraBaitSweet");
        World.Frames("L");
        Character boar = World.Get<Character>("Boar(wild)");
        Assert.True(boar.GetComponent<Link>().Leashed);
        Fence(boar.transform.position, 1.5f);                        // 3 m × 3 m, under MinArea 9
        World.Frames("wait 600");                                    // CheckSeconds 4, twice and more
        // While leashed the boar is not trapped and still tames, at 2 per step.
        Assert.False(Taming.Trapped(boar));
        Assert.Contains(-2f, Steps("Boar(wild)", 200));

        // Unleashing lets the trap check take hold.
        string seen = World.Frames("L", "wait 600");
        Assert.False(boar.GetComponent<Link>().Leashed);
        Assert.True(Taming.Trapped(boar));
        Assert.Contains("frightened: shut in", seen);
        Assert.True(boar.GetComponent<BaseAI>().IsAlerted());
        Assert.False(Bait.Calm(boar));
        // Once trapped, taming makes no progress and no step is negative.
        Assert.DoesNotContain(Steps("Boar(wild)", 450), d => d < 0f);
    }

    [Fact]
    public void WildAnimalInAPitIsAfraid()
    {
        Player p = World.Start();
        Feed(p, "Boar_piggy", "Carrot");
        Vector3 at = World.Named("Boar_piggy").transform.position;
        for (int side = 0; side < 4; side++)                         // ground 3 m up around a 3 m hole
        {
            Vector3 dir = Quaternion.Euler(0f, side * 90f, 0f) * Vector3.forward;
            // Each bank is a 16 × 3 × 8 box on the terrain layer, centred 5.5 m out and 1.5 m up.
            // Its inner face is therefore 1.5 m from the piggy, making a 3 m wide hole with walls
            // from 0 to 3 m.
            GameObject bank = new GameObject("Bank") { layer = LayerMask.NameToLayer("terrain") };
            bank.transform.position = at + dir * 5.5f + Vector3.up * 1.5f;
            bank.transform.rotation = Quaternion.LookRotation(dir);
            bank.AddComponent<BoxCollider>().size = new Vector3(16f, 3f, 8f);
        }
        World.Frames("wait 600");
        Assert.True(Taming.Trapped(World.Get<Character>("Boar_piggy")));
        Assert.DoesNotContain(Steps("Boar_piggy", 450), d => d < 0f);
    }

    [Fact]
    public void ListedSpeciesBecomeTameableAndAnOldStoredListIsReplaced()
    {
        Player p = World.Start();
        Tameable deer = World.Get<Tameable>("Deer");
        Assert.Equal(1500f, deer.m_tamingTime);
        Assert.Contains("Deer eats from your hand", Feed(p, "Deer", "WelvotraBaitSweet"));
        World.Frames("wait 500");
        // Feeding starts taming, so the time left drops below 1500.
        Assert.True(deer.GetRemainingTime() < 1500f);

        Restart("Boar:Carrot:600,Hare:Carrot:900");                  // the game's own tameable stays as it is
        GameObject boar = ZNetScene.instance.GetPrefab("Boar");
        // Boar keeps its own 1800 and six consumed items rather than the listed 600, while Hare
        // takes 900.
        Assert.Equal(1800f, boar.GetComponent<Tameable>().m_tamingTime);
        Assert.Equal(6, boar.GetComponent<MonsterAI>().m_consumeItems.Count);
        Assert.Equal(900f, ZNetScene.instance.GetPrefab("Hare").GetComponent<Tameable>().m_tamingTime);

        // An old stored list is replaced by DefaultSpecies, which makes Seal tameable.
        Restart(LeashMath.OldSpecies[0]);
        Assert.Equal(LeashMath.DefaultSpecies, Plugin.Species.Value);
        Assert.NotNull(ZNetScene.instance.GetPrefab("Seal").GetComponent<Tameable>());
    }

    [Fact]
    public void HusbandrySkillShowsTimersAndDietAndSpeedsTaming()
    {
        Player p = World.Start();
        // With no skill, the hover of a wild boar shows neither a timer nor a diet.
        World.Frames(Near(p, "Boar(wild)", 8f), "wait 150");
        string wild = World.Frames(Near(p, "Boar(wild)", 2f), "wait 40", "look Boar(wild)");
        Assert.DoesNotContain("tamed in", wild);
        Assert.DoesNotContain("eats:", wild);

        // At 25 levels the hover shows the timer and the diet cut short with an ellipsis.
        string at25 = World.Frames("console raiseskill husbandry 25", "wait 1");
        Assert.Contains("Skill increased Animal husbandry: 25", at25);
        Assert.Contains("tamed in", at25);
        Assert.Contains(", …", at25);                                // part of the diet

        // The second name also raises husbandry, to 50, where the diet line ends without an
        // ellipsis.
        string at50 = World.Frames("console raiseskill animal_husbandry 25", "wait 1");
        Assert.Equal(50f, p.GetSkillLevel(Husbandry.Type));
        Assert.Matches("eats: [^…\n]*\n", at50);                     // all of it
        World.Frames("look Boar(wild)", Slot(p, "WelvotraBaitSweet"));
        List<float> steps = Steps("Boar(wild)", 450);
        Assert.NotEmpty(steps);
        // Sweet bait steps -2, and with 10 % more at level 50 the step is -2.2, compared to three
        // decimals.
        Assert.All(steps, d => Assert.Equal(-2f * 1.1f, d, 3));      // HusbandryBonus50 10 %

        // raiseskill all also raises husbandry from 50 to 60, and resetskill all sets it to 0.
        World.Frames("console raiseskill all 10");
        Assert.Equal(60f, p.GetSkillLevel(Husbandry.Type));
        World.Frames("console resetskill all");
        Assert.Equal(0f, p.GetSkillLevel(Husbandry.Type));
    }
}

/*
 * Drives bait and feeding through whole-game scenarios: each test calls World.Start for a fresh
 * world and player, feeds World.Frames a script of walks, keys and waits, and checks the result
 * through inventory counts, the ItemDrop instances left lying about, Bait.Calm and Bait.CalmLeft,
 * and the message and hint text that World.Frames returns. Creatures are found by name through
 * World.Get and World.Named. Several tests set Plugin values before acting. The expected counts
 * rest on the stock World.Start gives, five sweet bait and five carrots, as one use dropping each
 * to 4 shows.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class BaitTests
{
    const string Sweet = "$item_welvotra_bait_sweet";

    /// <summary>
    /// Returns the first drop still present whose object name starts with prefix, or null when
    /// none; destroyed entries fall out through the null test.
    /// </summary>
    static ItemDrop Drop(string prefab) => ItemDrop.s_instances.FirstOrDefault(d => d != null && d.name.StartsWith(prefab));

    // Frames of "wait 10" until the condition holds, at most max of them.
    static void Until(System.Func<bool> done, int max = 100)
    {
        // Gives up silently after max rounds, so every caller asserts the same condition again
        // right after.
        for (int i = 0; i < max && !done(); i++) World.Frames("wait 10");
    }

    [Fact]
    public void CraftedBaitIsThrownEatenAndCalms()
    {
        var player = World.Start();
        var inv = player.GetInventory();
        int raspberries = inv.CountItems("Raspberries");
        inv.AddItem("Blueberries", 3);
        inv.AddItem("Honey", 1);
        var recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_WelvotraBaitSweet");
        // The craft must succeed; the sweet bait count then reads 7, the starting five plus the
        // recipe's output, and exactly 3 raspberries are taken.
        Assert.NotNull(CraftingStation.Craft(player, recipe));
        Assert.Equal(7, inv.CountItems(Sweet));
        Assert.Equal(raspberries - 3, inv.CountItems("Raspberries"));

        var boar = World.Get<Character>("Boar(wild)");
        // Slot 5 (Alpha5) holds the sweet bait; after the two Mouse2 steps the aiming arc is still
        // drawn with more than two points.
        World.Frames("walk -8 8", "wait 80", "look Boar(wild)", "Alpha5", "Mouse2", "Mouse2");
        var arc = GameObject.Find("WelvotraLeashBaitArc").GetComponent<LineRenderer>();
        Assert.True(arc.enabled && arc.positionCount > 2);
        // One more frame throws: the arc is hidden and the stack drops from 7 to 6.
        World.Frames("wait 1");
        Assert.False(arc.enabled);
        Assert.Equal(6, inv.CountItems(Sweet));
        var bait = Drop("WelvotraBaitSweet");
        // A thrown bait must not be picked back up automatically and carries a Landing component.
        Assert.False(bait.m_autoPickup);
        Assert.NotNull(bait.GetComponent<Landing>());
        Until(() => Bait.Calm(boar));
        // Once the boar is calm the eaten drop is gone, so the kept reference compares equal to
        // null.
        Assert.True(bait == null);
        // The calm lasts CalmSeconds scaled by the creature's CalmFactor; the lower bound leaves 5
        // of slack for time passed since eating.
        Assert.InRange(Bait.CalmLeft(boar), Plugin.CalmSeconds.Value * Traits.CalmFactor(boar) - 5, Plugin.CalmSeconds.Value * Traits.CalmFactor(boar));

        // Calm: it stands by the player and does not attack; holding bait, the player does not attack it.
        var p = boar.transform.position;
        // Stands 1.5 along x from the boar so it would be in reach if it attacked.
        World.Frames($"walk {p.x + 1.5f} {p.z}", "wait 150");
        Assert.Equal(player.GetMaxHealth(), player.GetHealth());
        Assert.False(player.StartAttack(null, false));
        // A hit ends the calm.
        World.Hit(boar, player, 1f);
        Assert.False(Bait.Calm(boar));
        // After the hit, 150 of waiting is enough for the boar, no longer calm, to do damage.
        World.Frames("wait 150");
        Assert.True(player.GetHealth() < player.GetMaxHealth());
    }

    [Fact]
    public void LeftButtonSetsBaitDownAndWalkingOverItLeavesIt()
    {
        var player = World.Start();
        // After walking to (0, -10), selecting the bait and pressing Mouse0 sets one down, taking
        // the stack from 5 to 4.
        World.Frames("walk 0 -10", "wait 100", "Alpha5", "wait 1", "Mouse0", "wait 120");
        var bait = Drop("WelvotraBaitSweet");
        Assert.Equal(4, player.GetInventory().CountItems(Sweet));
        // The set-down bait must lie within 0.3 of the point 1.2 ahead of the player.
        Vector3 ahead = player.transform.position + player.transform.forward * 1.2f;
        Assert.InRange(Vector3.Distance(bait.transform.position, ahead), 0f, 0.3f);
        // Standing on it (within 0.5) must neither pick it up nor change the count.
        World.Frames($"walk {ahead.x} {ahead.z}", "wait 50");
        Assert.InRange(Vector3.Distance(player.transform.position, bait.transform.position), 0f, 0.5f);
        Assert.True(bait != null);
        Assert.Equal(4, player.GetInventory().CountItems(Sweet));
    }

    [Fact]
    public void BaitBehindAWallIsOutOfReach()
    {
        World.Start();
        var wall = ZNetScene.instance.GetPrefab("woodwall");
        // Seven walls along z 26, from x -23 to -11, lie between the boar and the spot (-18, 33)
        // where the bait is set down before the player walks off to (5, 33).
        var walls = Enumerable.Range(0, 7).Select(i => Object.Instantiate(wall, new Vector3(-23f + 2f * i, 0f, 26f), Quaternion.identity)).ToList();
        World.Frames("walk 5 33", "wait 300", "walk -18 33", "wait 300", "Alpha5", "wait 1", "Mouse0", "wait 1", "walk 5 33", "wait 300");
        var bait = Drop("WelvotraBaitSweet");
        var boar = World.Named("Boar(wild)").transform;
        // With no way to it (a wall across), the boar does not set off for it but keeps about its place.
        for (int i = 0; i < 10; i++)
        {
            World.Frames("wait 100");
            // Ten checks, 100 apart, keep the boar short of z 22, well before the wall line.
            Assert.True(boar.position.z < 22f);
        }
        // Removing the walls opens the way, and the bait is then eaten.
        foreach (var w in walls) w.GetComponent<WearNTear>().Remove();
        Until(() => bait == null);
        Assert.True(bait == null);
    }

    [Fact]
    public void ThrowKeyPicksAnyFoodAndOrdinaryFoodOnlyLures()
    {
        var player = World.Start();
        // T becomes the throw key, so any food can be chosen instead of a bait slot.
        Plugin.BaitKey.Value = KeyCode.T;
        var boar = World.Get<Character>("Boar(wild)");
        World.Frames("walk -8 8", "wait 80", "look Boar(wild)");
        // Pressing T and turning the wheel down three times lands on Carrot, which the returned
        // text marks as lures only.
        string seen = World.Frames("T", "T wheel -1", "T wheel -1", "T wheel -1");
        Assert.Contains("‹ Carrot › — lures only", seen);
        World.Frames("wait 1");
        // The throw takes one carrot of five.
        Assert.Equal(4, player.GetInventory().CountItems("Carrot"));
        var carrot = Drop("Carrot");
        Assert.False(carrot.m_autoPickup);
        Until(() => carrot == null);
        Assert.True(carrot == null);
        // The carrot is eaten yet gives no calm.
        Assert.False(Bait.Calm(boar));
    }

    [Fact]
    public void HotbarFoodFeedsTheRightAnimalAndSickensTheWrongOne()
    {
        var player = World.Start();
        var boar = World.Get<Tameable>("Boar");
        Assert.True(boar.IsHungry());
        // Slot 8 holds carrots; facing the tame Boar and pressing it feeds by hand, takes one
        // carrot, ends its hunger and raises the Husbandry skill.
        string seen = World.Frames("look Boar", "Alpha8");
        Assert.Contains("msg: Boar eats from your hand", seen);
        Assert.Equal(4, player.GetInventory().CountItems("Carrot"));
        Assert.False(boar.IsHungry());
        Assert.True(player.GetSkillLevel(Husbandry.Type) > 0f);

        // A wrong food: sick at a scare chance of 0, fleeing from the player at 100.
        var wolf = World.Get<Link>("Wolf");
        Plugin.WrongFoodScare.Value = 0;
        seen = World.Frames("look Wolf", "Alpha8");
        Assert.Contains("msg: Wolf does not eat that!", seen);
        // At a scare chance of 0 the wrong food sickens, shown by the vfx_Puke object.
        Assert.NotNull(World.Named("vfx_Puke(Clone)"));
        Plugin.WrongFoodScare.Value = 100;
        float before = Vector3.Distance(player.transform.position, wolf.transform.position);
        // At 100 the next wrong feed scares: two wrong feeds leave 2 carrots and the wolf ends
        // more than 3 further away.
        World.Frames("wait 1", "Alpha8", "wait 100");
        Assert.Equal(2, player.GetInventory().CountItems("Carrot"));
        Assert.True(Vector3.Distance(player.transform.position, wolf.transform.position) > before + 3f);
    }

    [Fact]
    public void BaitFedFromTheHandCalmsLongerUpToTheCap()
    {
        var player = World.Start();
        var boar = World.Get<Character>("Boar(wild)");
        World.Frames("Alpha5", "walk -12 12", "wait 80", "look Boar(wild)", "wait 80");
        float health = boar.GetHealth();
        // Mouse0 and E both feed by hand while facing the boar: four feeds give four messages,
        // take sweet bait from 5 to 1 and do no damage.
        string seen = World.Frames("Mouse0", "wait 1", "E", "wait 1", "Mouse0", "wait 1", "E", "wait 1");
        Assert.Equal(4, Regex.Matches(seen, "msg: Boar eats from your hand").Count);
        Assert.Equal(1, player.GetInventory().CountItems(Sweet));
        Assert.Equal(health, boar.GetHealth());
        float period = Plugin.CalmSeconds.Value * Traits.CalmFactor(boar);
        // The calm from four feeds is held at CalmCapTimes periods; the range allows 1 of slack.
        Assert.InRange(Bait.CalmLeft(boar), Plugin.CalmCapTimes.Value * period - 1, Plugin.CalmCapTimes.Value * period);
    }

    static string Tooltip(Player player, string name)
    {
        // Tooltip text for the first inventory item with that shared name, at its own quality.
        var item = player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);
        return ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 1);
    }

    [Fact]
    public void TooltipsTellWhomAndKeyHintsFollowTheBait()
    {
        var player = World.Start();
        // Set before any tooltip is read, so the creature lists checked below already reflect
        // these values.
        Plugin.CalmMaxHealth.Value = 500;
        Plugin.LassoCreatures.Value = "*";
        string grain = Tooltip(player, "$item_welvotra_bait_grain");
        Assert.Matches("Calms:</color> [^\\n]*Lox calf", grain);
        Assert.Matches("(?m)Only lures \\(too strong\\):</color> [^\\n]*Lox$", grain);
        string rope = Tooltip(player, "$item_welvotra_leash");
        Assert.Matches("Holds without wear:</color> [^\\n]*Boar", rope);
        Assert.Matches("Stronger \\(wears it fast\\):</color> [^\\n]*Lox", rope);
        string lasso = Tooltip(player, "$item_welvotra_lasso");
        Assert.Matches("Catches:</color> [^\\n]*Wolf", lasso);
        Assert.Matches("Upgraded to 3:</color> [^\\n]*Lox", lasso);

        // Selecting the bait replaces the usual key hints with bait ones; the two Mouse2 steps
        // switch them to the release hint.
        Assert.Contains("hints: [Mouse0] Set down in front  [Mouse2] Hold to throw along the arc", World.Frames("Alpha5", "wait 1"));
        Assert.Contains("hints: [Mouse2] Release to throw", World.Frames("Mouse2", "Mouse2"));
        // Another item in the hand gets the game's own words back.
        player.UseItem(player.GetInventory().AddItem("Club", 1));
        Assert.Contains("hints: [Mouse0] Attack  [Mouse2] Secondary attack", World.Frames("wait 1", "wait 1"));
    }
}

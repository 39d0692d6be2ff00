/*
 * Checks the lasso thrown with the leash key at wild creatures: the chance shown on a miss, the
 * catch stored on the creature's ZDO, the durability each throw costs, and upgrades paid in hides
 * that let it take bigger animals. Start resets the throw cooldown through reflection before each
 * test. ThrowUntilCaught then repeats throws until the ZDO names a holder.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace Leash.Tests;

public class LassoTests
{
    const string LassoName = "$item_welvotra_lasso";

    // The throw's cooldown is kept against the game clock, which a new boot starts at 0 again.
    static Player Start()
    {
        var player = World.Start();
        // Reflection reaches the private static field ready, and setting it to 0 lets the first
        // throw go at once.
        typeof(Lasso).GetField("ready", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        return player;
    }

    // Presses the leash key every 80 frames until the creature is held, at most six times.
    static string ThrowUntilCaught(ZDO creature)
    {
        string seen = "";
        // Stops as soon as the holder is not 0, or after six throws, and joins the frame output of
        // each throw.
        for (int i = 0; i < 6 && creature.GetLong(Link.KHolder, 0L) == 0L; i++) seen += World.Frames("L", "wait 80");
        return seen;
    }

    [Fact]
    public void LeashKeyThrowsTheLassoAtAWildCreature()
    {
        var player = Start();
        var lasso = player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == LassoName);
        var boar = World.Get<Link>("Boar(wild)");
        var zdo = boar.nview.GetZDO();
        World.Frames("walk -12 12", "wait 80", "look Boar(wild)");
        string seen = ThrowUntilCaught(zdo);
        // Missed farther off at a lower chance, then caught close by: every throw cost 1.
        Assert.Contains("msg: Missed (41%)", seen);
        Assert.Contains("msg: Missed (72%)", seen);
        Assert.Contains("msg: Caught: Boar!", seen);
        Assert.Equal(player.GetPlayerID(), zdo.GetLong(Link.KHolder, 0L));
        Assert.Equal((int)Kind.Lasso, zdo.GetInt(Link.KKind, -1));
        // From 60, three throws (two misses and the catch) leave 57.
        Assert.Equal(57f, lasso.m_durability);
        // The link still reports the boar as wild after the catch.
        Assert.True(boar.Wild);
    }

    [Fact]
    public void UpgradedLassoPaysItsOwnHidesAndCatchesStronger()
    {
        var player = Start();
        Plugin.LassoCreatures.Value = "*";
        var inv = player.GetInventory();
        var lasso = inv.GetAllItems().First(i => i.m_shared.m_name == LassoName);
        var lox = World.Get<Link>("Lox");
        var zdo = lox.nview.GetZDO();
        World.Frames("walk -16 -11", "wait 100", "look Lox");
        // A refused throw at the lox leaves the durability at 60.
        Assert.Contains("msg: Too big for a lasso", World.Frames("L"));
        Assert.Equal(60f, lasso.m_durability);

        // Ten of each material is enough for all three upgrades.
        foreach (var name in new[] { "TrollHide", "LoxPelt", "ScaleHide", "LeatherScraps", "Resin" }) inv.AddItem(name, 10);
        var recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_WelvotraLasso");
        World.Frames("look", "walk -5 -2", "wait 100");
        string[] hides = { "Troll hide", "Lox pelt", "Scale hide" };
        // Each quality step pays only its own hide: 3 troll hide, then 3 lox pelt, then 4 scale
        // hide. The other two counts stay as they were.
        foreach (var (quality, paid, cost) in new[] { (2, "Troll hide", 3), (3, "Lox pelt", 3), (4, "Scale hide", 4) })
        {
            int[] before = hides.Select(n => inv.CountItems(n)).ToArray();
            // Craft returns the same item instance each time, upgraded in place.
            Assert.Same(lasso, CraftingStation.Craft(player, recipe, quality));
            Assert.Equal(hides.Select((n, i) => n == paid ? before[i] - cost : before[i]), hides.Select(n => inv.CountItems(n)));
        }
        Assert.Equal(4, lasso.m_quality);

        // The level-4 lasso takes the lox, which struggles until the lasso snaps and frees it.
        World.Frames("walk -16 -11", "wait 100", "look Lox");
        Assert.Contains("msg: Caught: Lox!", ThrowUntilCaught(zdo));
        // After 400 frames of struggle the lasso snaps and the holder is cleared.
        string seen = World.Frames("look", "wait 200", "wait 200");
        Assert.Contains("msg: The lasso snapped! Lox is free.", seen);
        Assert.Equal(0L, zdo.GetLong(Link.KHolder, 0L));
    }
}

/*
 * Crafts a deer saddle and checks that it fits only a tamed deer and is taken from the bag once
 * put on. It also checks that the player mounts with E and steers with W toward where they look.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class RidingTests
{
    [Fact]
    public void DeerSaddleIsCraftedPutOnTameDeerAndRidden()
    {
        var player = World.Start();
        var bag = player.GetInventory();
        bag.AddItem("DeerHide", 3);
        bag.AddItem("LeatherScraps", 4);
        var saddle = CraftingStation.Craft(player, ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_WelvotraSaddleDeer"));
        Assert.Equal("$item_welvotra_saddle_deer", saddle.m_shared.m_name);

        World.Frames("look Boar");
        // The first use is aimed at the boar and fails as the wrong creature, and the second, at
        // the still wild deer, asks for taming first.
        player.UseItem(saddle);
        World.Frames("walk 13 9", "wait 150", "look Deer");
        player.UseItem(saddle);
        var deer = World.Named("Deer");
        // Tamed directly, the deer takes the saddle on the third use.
        deer.GetComponent<Character>().SetTamed(true);
        player.UseItem(saddle);
        World.Frames("wait 1");
        Assert.Contains(MessageHud.Log, m => m.Contains("This saddle does not fit this creature"));
        Assert.Contains(MessageHud.Log, m => m.Contains("Tame it first: 0%"));
        Assert.True(deer.GetComponent<Tameable>().HaveSaddle());
        Assert.Equal(0, bag.CountItems("$item_welvotra_saddle_deer"));

        // E mounts it; W rides it where the player looks (towards the lox).
        World.Frames("E", "wait 5", "look Lox");
        var from = deer.transform.position;
        // 25 frames of W must bring the deer over 1 m closer to the lox, with the player still
        // within 2 m of it.
        World.Frames(Enumerable.Repeat("W", 25).ToArray());
        var lox = World.Named("Lox").transform.position;
        Assert.True(Vector3.Distance(deer.transform.position, lox) < Vector3.Distance(from, lox) - 1f);
        Assert.True(Vector3.Distance(player.transform.position, deer.transform.position) < 2f);
    }
}

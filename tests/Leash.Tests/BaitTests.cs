using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Leash.Tests;

public class BaitTests
{
    readonly ITestOutputHelper log;
    public BaitTests(ITestOutputHelper log) { this.log = log; }

    const string Sweet = "$item_welvotra_bait_sweet";

    static ItemDrop Drop(string prefab) => ItemDrop.s_instances.FirstOrDefault(d => d != null && d.name.StartsWith(prefab));

    // Frames of "wait 10" until the condition holds, at most max of them.
    static void Until(System.Func<bool> done, int max = 100)
    {
        for (int i = 0; i < max && !done(); i++) World.Frames("wait 10");
    }

    [Fact]
    public void CraftedBaitIsThrownEatenAndCalms()
    {
        var player = World.Start();
        var inv = player.GetInventory();
        inv.AddItem("Blueberries", 3);
        inv.AddItem("Honey", 1);
        var recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_WelvotraBaitSweet");
        Assert.NotNull(CraftingStation.Craft(player, recipe));
        Assert.Equal(7, inv.CountItems(Sweet));
        Assert.Equal(2, inv.CountItems("Raspberries"));

        var boar = World.Get<Character>("Boar(wild)");
        World.Frames("walk -8 8", "wait 80", "look Boar(wild)", "Alpha5", "Mouse2", "Mouse2");
        var arc = GameObject.Find("WelvotraLeashBaitArc").GetComponent<LineRenderer>();
        Assert.True(arc.enabled && arc.positionCount > 2);
        log.WriteLine(World.Frames("wait 1"));
        Assert.False(arc.enabled);
        Assert.Equal(6, inv.CountItems(Sweet));
        var bait = Drop("WelvotraBaitSweet");
        Assert.False(bait.m_autoPickup);
        Assert.NotNull(bait.GetComponent<Landing>());
        Until(() => Bait.Calm(boar));
        log.WriteLine(boar.transform.position + " calm " + Bait.CalmLeft(boar) + " bait " + (bait == null));
        Assert.True(bait == null);
        Assert.InRange(Bait.CalmLeft(boar), Plugin.CalmSeconds.Value * Traits.CalmFactor(boar) - 5, Plugin.CalmSeconds.Value * Traits.CalmFactor(boar));

        // Calm: it stands by the player and does not attack; holding bait, the player does not attack it.
        var p = boar.transform.position;
        log.WriteLine(World.Frames($"walk {p.x + 1.5f} {p.z}", "wait 150"));
        Assert.Equal(player.GetMaxHealth(), player.GetHealth());
        Assert.False(player.StartAttack(null, false));
        // A hit ends the calm.
        var hit = new HitData();
        hit.m_damage.m_damage = 1f;
        hit.SetAttacker(player);
        boar.Damage(hit);
        Assert.False(Bait.Calm(boar));
        World.Frames("wait 150");
        Assert.True(player.GetHealth() < player.GetMaxHealth());
    }
}

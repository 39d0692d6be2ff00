using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Leash.Tests;

public class LassoTests
{
    readonly ITestOutputHelper log;
    public LassoTests(ITestOutputHelper log) { this.log = log; }

    [Fact]
    public void ExploreLasso()
    {
        var player = World.Start();
        Plugin.LassoCreatures.Value = "*";
        var lox = World.Get<Character>("Lox");
        var link = lox.GetComponent<Link>();
        var inv = player.GetInventory();
        var lasso = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_welvotra_lasso");
        var recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_WelvotraLasso");
        foreach (var r in recipe.m_resources) log.WriteLine(r.m_resItem.name + " " + r.m_amount + " " + r.m_amountPerLevel + " q2 " + r.GetAmount(2) + " q3 " + r.GetAmount(3) + " q4 " + r.GetAmount(4));
        var zdo = lox.GetComponent<ZNetView>().GetZDO();
        log.WriteLine(World.Frames("walk -12 -8", "wait 80", "look Lox", "L", "wait 80"));
        foreach (var n in new[] { "TrollHide", "LeatherScraps", "LoxPelt", "ScaleHide", "Resin" }) inv.AddItem(n, 10);
        World.Frames("walk -5 -2", "wait 100");
        log.WriteLine("q2 " + CraftingStation.Craft(player, recipe, 2)?.m_quality + " " + string.Join(",", inv.GetAllItems().Select(i => i.m_shared.m_name + i.m_stack)));
        log.WriteLine("q3 " + CraftingStation.Craft(player, recipe, 3)?.m_quality + " " + string.Join(",", inv.GetAllItems().Select(i => i.m_shared.m_name + i.m_stack)));
        log.WriteLine("q4 " + CraftingStation.Craft(player, recipe, 4)?.m_quality);
        log.WriteLine(lasso.m_quality + " dur " + lasso.m_durability + " loxhp " + lox.GetMaxHealth());
        World.Frames("walk -16 -11", "wait 100", "look Lox");
        for (int i = 0; i < 6 && zdo.GetLong(Link.KHolder, 0L) == 0L; i++) log.WriteLine(World.Frames("L", "wait 80"));
        log.WriteLine("holder " + zdo.GetLong(Link.KHolder, 0L) + " kind " + zdo.GetInt(Link.KKind, -1) + " dur " + lasso.m_durability);
        World.Frames("look");
        for (int i = 0; i < 30; i++)
        {
            var s = World.Frames("wait 20");
            log.WriteLine(player.transform.position + " " + lox.transform.position + " strain " + link.strain + " holder " + zdo.GetLong(Link.KHolder, 0L) + " dur " + lasso.m_durability + " " + string.Join("|", s.Split('\n').Where(l => l.StartsWith("msg"))));
        }
    }
}

/*
 * Builds troughs with the hammer and checks that they feed tamed animals from their container. The
 * inventory of a built trough is filled directly and frames are run. The asserts then read hunger,
 * what is left in the trough and which fill-level children are shown. The pen test rings a trough
 * with fences and checks that only animals inside the ring are fed, and that removing one fence
 * ends the pen.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class FeederTests
{
    /// <summary>
    /// The hammer's piece table, read from the item prefab's shared data; the troughs must be
    /// registered in it.
    /// </summary>
    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // Builds a piece with the player's hammer, giving them the wood it costs.
    static GameObject Build(Player player, GameObject prefab, Vector3 at, float turn = 0f)
    {
        // Each required resource is added in its full amount, so the player holds what the piece
        // costs before it is built.
        foreach (var r in prefab.GetComponent<Piece>().m_resources)
            player.GetInventory().AddItem(r.m_resItem.gameObject.name, r.m_amount);
        return Piece.Build(player, prefab, at, Quaternion.Euler(0f, turn, 0f));
    }

    [Fact]
    public void TroughFromHammerFeedsHungryTamedAnimalBesideIt()
    {
        var player = World.Start();
        // Feeder.PrefabName must be a network prefab and must appear exactly once in the hammer;
        // the trough itself is built from the Troughs.PrefabName piece.
        Assert.NotNull(ZNetScene.instance.GetPrefab(Feeder.PrefabName));
        Assert.Single(Hammer.m_pieces, p => p.name == Feeder.PrefabName);
        var trough = Hammer.m_pieces.Single(p => p.name == Troughs.PrefabName);
        Assert.NotEmpty(trough.GetComponent<Piece>().m_resources);
        // The trough needs resources and has the workbench as its crafting station.
        Assert.Equal("$piece_workbench", trough.GetComponent<Piece>().m_craftingStation.m_name);

        var wolf = World.Get<Tameable>("Wolf");
        Assert.True(wolf.IsHungry());
        var built = Build(player, trough, new Vector3(-3f, 0f, 1f));
        var food = built.GetComponent<Container>().GetInventory();
        // Three raw meat go in; after the wolf eats, two are left, counted by their shown name.
        food.AddItem("RawMeat", 3);
        World.Frames("wait 150");

        Assert.False(wolf.IsHungry());
        Assert.Equal(2, food.CountItems("Boar meat"));
        // With two pieces left, Fill_1 is shown and Fill_3 is hidden.
        Assert.True(built.transform.Find("Fill_1").gameObject.activeSelf);
        Assert.False(built.transform.Find("Fill_3").gameObject.activeSelf);
    }

    [Fact]
    public void OpenTroughIsLeftAloneAndBaitIsEatenFirst()
    {
        var player = World.Start();
        var trough = Build(player, Hammer.m_pieces.Single(p => p.name == Troughs.PrefabName), new Vector3(-3f, 0f, 1f));
        var food = trough.GetComponent<Container>().GetInventory();
        food.AddItem("RawMeat", 3);
        food.AddItem("WelvotraBaitMeat", 3);
        // The bait's shared name is read from the second stack, because the bait is counted by
        // that name below.
        var bait = food.GetAllItems()[1].m_shared.m_name;
        // Pressing E on the trough opens it, and while it is open the wolf stays hungry and no
        // bait is eaten.
        World.Frames("look welvotra_trough", "E", "wait 200");
        Assert.True(World.Get<Tameable>("Wolf").IsHungry());
        Assert.Equal(3, food.CountItems(bait));

        // A second E closes it, and the wolf then eats one bait before any of the three meat.
        World.Frames("E", "wait 200");
        Assert.False(World.Get<Tameable>("Wolf").IsHungry());
        Assert.Equal(2, food.CountItems(bait));
        Assert.Equal(3, food.CountItems("Boar meat"));
    }

    // A square of fences from (x0, z0), three 2 m fences a side.
    static GameObject[] Fence(Player player, float x0, float z0)
    {
        var fence = ZNetScene.instance.GetPrefab("wood_fence");
        var list = new System.Collections.Generic.List<GameObject>();
        for (int i = 0; i < 3; i++)
        {
            // d takes the values 1, 3 and 5, so each 6 m side is three fences centred on those
            // points, and the side fences are turned 90 degrees. From (0, 0) this gives twelve
            // fences around the square from 0 to 6 on both axes.
            float d = 1f + 2f * i;
            list.Add(Build(player, fence, new Vector3(x0 + d, 0f, z0)));
            list.Add(Build(player, fence, new Vector3(x0 + d, 0f, z0 + 6f)));
            list.Add(Build(player, fence, new Vector3(x0, 0f, z0 + d), 90f));
            list.Add(Build(player, fence, new Vector3(x0 + 6f, 0f, z0 + d), 90f));
        }
        return list.ToArray();
    }

    [Fact]
    public void FenceAroundTroughMakesPenThatFeedsOnlyItsOwn()
    {
        var player = World.Start();
        World.Frames("walk -2 -2", "wait 100");
        // The trough at (3, 1.5) lies inside the 0 to 6 square that Fence(player, 0, 0) encloses,
        // and (3, 3) is checked as inside while (-3, 3) is outside.
        var trough = Build(player, Hammer.m_pieces.Single(p => p.name == Troughs.PrefabName), new Vector3(3f, 0f, 1.5f));
        var fences = Fence(player, 0f, 0f);
        var food = trough.GetComponent<Container>().GetInventory();
        // Carrot for the boar inside the pen and meat for the wolf outside it.
        food.AddItem("Carrot", 3);
        food.AddItem("RawMeat", 3);
        World.Frames("wait 200");

        Assert.True(Api.IsInPen(new Vector3(3f, 0f, 3f)));
        Assert.False(Api.IsInPen(new Vector3(-3f, 0f, 3f)));
        Assert.False(World.Get<Tameable>("Boar").IsHungry());
        // The wolf is outside the fence, though within the trough's radius: its meat stays.
        Assert.True(World.Get<Tameable>("Wolf").IsHungry());
        Assert.Equal(3, food.CountItems("Boar meat"));

        // A fence taken down opens the pen.
        fences[0].GetComponent<WearNTear>().Remove();
        World.Frames("wait 150");
        Assert.False(Api.IsInPen(new Vector3(3f, 0f, 3f)));
    }
}

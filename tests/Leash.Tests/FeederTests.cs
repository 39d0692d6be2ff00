using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class FeederTests
{
    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // Builds a piece with the player's hammer, giving them the wood it costs.
    static GameObject Build(Player player, GameObject prefab, Vector3 at, float turn = 0f)
    {
        foreach (var r in prefab.GetComponent<Piece>().m_resources)
            player.GetInventory().AddItem(r.m_resItem.gameObject.name, r.m_amount);
        return Piece.Build(player, prefab, at, Quaternion.Euler(0f, turn, 0f));
    }

    [Fact]
    public void TroughFromHammerFeedsHungryTamedAnimalBesideIt()
    {
        var player = World.Start();
        Assert.NotNull(ZNetScene.instance.GetPrefab(Feeder.PrefabName));
        Assert.DoesNotContain(Hammer.m_pieces, p => p.name == Feeder.PrefabName);
        var trough = Hammer.m_pieces.Single(p => p.name == Troughs.PrefabName);
        Assert.NotEmpty(trough.GetComponent<Piece>().m_resources);
        Assert.Equal("$piece_workbench", trough.GetComponent<Piece>().m_craftingStation.m_name);

        var boar = World.Get<Tameable>("Boar");
        Assert.True(boar.IsHungry());
        var built = Build(player, trough, new Vector3(1f, 0f, 3f));
        var food = built.GetComponent<Container>().GetInventory();
        food.AddItem("Carrot", 3);
        World.Frames("wait 150");

        Assert.False(boar.IsHungry());
        Assert.Equal(2, food.CountItems("Carrot"));
        Assert.True(built.transform.Find("Fill_1").gameObject.activeSelf);
        Assert.False(built.transform.Find("Fill_3").gameObject.activeSelf);
    }
}

/*
 * Walks a started game through leading a pet. It covers leashing and unleashing with the key or
 * the leash item, stepping leash length, following and being brought back, and a strong pet
 * dragging the player and wearing out the rope. It also covers tying to a post, hitching to a cart
 * and going through portals. State is read from each creature's ZDO keys for holder, kind, length,
 * post and cart, and from the tag on the leash item, which carries the pet's id while it is in
 * use.
 */
using UnityEngine;
using Xunit;

namespace Leash.Tests;

// Leading: leash and unleash, length, holding, tie and tow, carts, portals.
public class LeadingTests
{
    /// <summary>
    /// The network ZDO of the named object, where the leash keys are kept.
    /// </summary>
    static ZDO Zdo(string name) => World.Get<ZNetView>(name).GetZDO();

    static float Apart(string a, string b) => Vector3.Distance(World.Named(a).transform.position, World.Named(b).transform.position);

    /// <summary>
    /// The first bag item whose drop prefab has this name, or null if there is none.
    /// </summary>
    static ItemDrop.ItemData Bag(Player player, string prefab) => player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

    [Fact]
    public void LeashKeyAndLeashItemLeashATamePetButNotAWildOne()
    {
        Player player = World.Start();
        ItemDrop.ItemData rope = Bag(player, "WelvotraLeash");
        string seen = World.Frames("look Boar", "L", "wait 1");
        ZDO boar = Zdo("Boar");
        Assert.Equal(player.GetPlayerID(), boar.GetLong(Link.KHolder, 0L));
        Assert.Equal((int)Kind.Rope, boar.GetInt(Link.KKind, -1));
        // A new rope leash is 6 m long.
        Assert.Equal(6f, boar.GetFloat(Link.KLength, 0f));
        // The leash item is tagged with the boar's id while the boar is on it, and the tag is
        // cleared when it comes off.
        Assert.Equal(Item.Id(boar.m_uid), Item.Tag(rope));
        Assert.Contains("Rope leash, 6 m", seen);
        Assert.Contains("msg: Boar is on the leash: Rope leash, 6 m", seen);

        Assert.Contains("msg: Boar: leash off", World.Frames("L"));
        Assert.Equal(0L, boar.GetLong(Link.KHolder, 0L));
        Assert.Null(Item.Tag(rope));

        // The leash item used on the animal (hotbar slot 1) does the same.
        World.Frames("Alpha1", "wait 1");
        Assert.Equal(player.GetPlayerID(), boar.GetLong(Link.KHolder, 0L));
        World.Frames("Alpha1");
        Assert.Equal(0L, boar.GetLong(Link.KHolder, 0L));

        // A wild boar that is not calmed stays off the leash; its hover says why.
        seen = World.Frames("look Boar(wild)", "walk -13 13", "wait 200", "Alpha1");
        Assert.Equal(0L, Zdo("Boar(wild)").GetLong(Link.KHolder, 0L));
        Assert.Null(Item.Tag(rope));
        Assert.Contains("not calm: taming stands still - it needs a calming bait", seen);
    }

    [Fact]
    public void LengthKeysStepEveryLeashWithinTheLimits()
    {
        World.Start();
        World.Frames("look Boar", "L", "look Wolf", "L", "wait 1");
        // One step up moves both leashes from 6 to 7 m, and the output also names a Strap leash at
        // 7 m.
        string seen = World.Frames("RightBracket");
        Assert.Equal(7f, Zdo("Boar").GetFloat(Link.KLength, 0f));
        Assert.Equal(7f, Zdo("Wolf").GetFloat(Link.KLength, 0f));
        Assert.Contains("msg: Leash: 7 m", seen);
        Assert.Contains("Strap leash, 7 m", seen);

        // Eight steps down from 7 would reach -1, but the length stops at 2.
        for (int i = 0; i < 8; i++) World.Frames("LeftBracket", "wait 1");
        Assert.Equal(2f, Zdo("Boar").GetFloat(Link.KLength, 0f)); // MinLength
        // Fourteen steps up from 2 would reach 16, but the rope stops at 12.
        for (int i = 0; i < 14; i++) World.Frames("RightBracket", "wait 1");
        Assert.Equal(12f, Zdo("Boar").GetFloat(Link.KLength, 0f)); // the rope's MaxLength
        Assert.Contains("Rope leash, 12 m", World.Frames("look Boar"));
    }

    [Fact]
    public void ALedPetFollowsIsBroughtBackWhenStuckAndIsLetGoWithoutItsLeash()
    {
        Player player = World.Start();
        World.Frames("look Boar", "L", "walk 20 0", "wait 300");
        // 6.5 m allows half a metre over the 6 m leash.
        Assert.InRange(Apart("Boar", "Player"), 0f, 6.5f);

        // Stuck far behind: after 1.5 s it stands behind me.
        World.Named("Boar").transform.position = new Vector3(-80f, 0f, 0f);
        World.Frames("wait 90");
        // Put 80 m away, the boar is back within 3 m of the player after 90 frames.
        Assert.InRange(Apart("Boar", "Player"), 0f, 3f);

        // The leash leaves the bag: the boar is let go.
        player.GetInventory().RemoveItem(Bag(player, "WelvotraLeash"));
        // Removing the leash item releases the pet within 60 frames, with a message saying why.
        Assert.Contains("its leash is not in your bag", World.Frames("wait 60"));
        Assert.Equal(0L, Zdo("Boar").GetLong(Link.KHolder, 0L));
    }

    [Fact]
    public void AStrongPetDragsMeAndWearsTheLeashTillItBreaks()
    {
        Player player = World.Start();
        // Calm the wild lox with grain bait from the hand, then put the rope (strength 250) on it.
        World.Frames("walk -13 -9", "wait 200", "look Lox", "wait 1", "Alpha7", "wait 3");
        // The lox was given bait with Alpha7, and Alpha1 then puts the rope on it with a warning
        // that the lox is too strong for it.
        string seen = World.Frames("Alpha1");
        Assert.Contains("Lox is on the leash: Rope leash, 6 m — too strong, the leash will wear out", seen);
        ItemDrop.ItemData rope = Bag(player, "WelvotraLeash");

        // Walking away, the lox (1000 health > PlayerHold 300) holds me back.
        Vector3 from = player.transform.position;
        World.Frames("look", "walk 30 30", "wait 250");
        float walked = Vector3.Distance(from, player.transform.position);
        // The upper bound is the full run over 251 frames of 0.02 s each, less 1.5 m, so the lox
        // must hold the player back by at least that much. The lower bound of 1 m shows the player
        // still moved.
        Assert.InRange(walked, 1f, 251 * 0.02f * player.m_runSpeed - 1.5f);
        // Being dragged wears the rope below 100.
        Assert.True(rope.m_durability < 100f);

        // With durability almost gone, the rope breaks within the next frames, leaves the bag and
        // frees the lox.
        rope.m_durability = 0.05f;
        seen = World.Frames("wait 50");
        Assert.Contains("msg: The Rope leash broke! Lox is free.", seen);
        Assert.Null(Bag(player, "WelvotraLeash"));
        Assert.Equal(0L, Zdo("Lox").GetLong(Link.KHolder, 0L));
    }

    [Fact]
    public void LedPetsAreTiedToAPostTakenBackAndFreedWhenThePostGoes()
    {
        World.Start();
        ZDO boar = Zdo("Boar");
        ZDO pole = Zdo("wood_pole2");
        // Leading the boar near the pole and looking at the pole shows the tie prompt.
        string seen = World.Frames("look Boar", "L", "walk 2 -2", "wait 150", "look wood_pole2", "wait 1");
        Assert.Contains("gui: [L] tie to: Wood pole", seen);
        Assert.Contains("msg: Tied to Wood pole: 1", World.Frames("L"));
        // KPost holds the pole's ZDO id.
        Assert.Equal(pole.m_uid, boar.GetZDOID(Link.KPost));

        World.Frames("walk 15 15", "wait 300");
        // The boar stays within 7 m of the pole while the player walks off.
        Assert.InRange(Apart("Boar", "wood_pole2"), 0f, 7f);

        World.Frames("walk 3 -1", "wait 200");
        // L on the tied boar takes it back and clears KPost.
        Assert.Contains("msg: Boar is back on your leash", World.Frames("look Boar", "L"));
        Assert.True(boar.GetZDOID(Link.KPost).IsNone());

        // The boar is tied again and the pole is destroyed, which frees the boar with no holder.
        World.Frames("look wood_pole2", "wait 1", "L");
        World.Get<WearNTear>("wood_pole2").Destroy();
        World.Frames("wait 60");
        Assert.Equal(0L, boar.GetLong(Link.KHolder, 0L));

        // A ship offers a tow.
        seen = World.Frames("look Boar", "L", "walk 23 -14", "wait 250", "look Karve", "wait 1");
        Assert.Contains("gui: [L] tow behind the ship", seen);
    }

    [Fact]
    public void APetIsHitchedToACartSlowsWithItsLoadAndIsUnhitched()
    {
        Player player = World.Start();
        ZDO boar = Zdo("Boar");
        ZDO cart = Zdo("Cart");
        World.Frames("look Boar", "L", "walk 5 -2", "wait 200");
        string seen = World.Frames("look Cart", "wait 1");
        Assert.Contains("[L] hitch your creature", seen);
        Assert.Contains("msg: Boar is hitched: pulls up to 30 kg", World.Frames("L"));
        Assert.Equal(cart.m_uid, boar.GetZDOID(Link.KCart));
        // The hitch is stored both ways: KCart on the boar and Cart.Horse on the cart.
        Assert.Equal(boar.m_uid, cart.GetZDOID(Cart.Horse));
        Assert.Contains("[L] unhitch the creature", World.Frames("wait 1"));

        Character pig = World.Get<Character>("Boar");
        float run = pig.m_runSpeed;
        // Loading 50 wood lowers the boar's run speed.
        World.Get<Container>("Cart").GetInventory().AddItem("Wood", 50);
        World.Frames("wait 30");
        Assert.True(pig.m_runSpeed < run);

        Assert.Contains("msg: The cart is unhitched", World.Frames("look Cart", "wait 1", "L"));
        Assert.True(boar.GetZDOID(Link.KCart).IsNone());
        // Unhitching restores the exact run speed.
        Assert.Equal(run, pig.m_runSpeed);
    }

    [Fact]
    public void LedPetsGoThroughPortalsUnlessTheSettingIsOff()
    {
        Player player = World.Start();
        ZDO boar = Zdo("Boar");
        World.Frames("look Boar", "L", "look Wolf", "L");
        // The player teleports with the boar and wolf leashed, and both arrive within 4 m.
        player.TeleportTo(new Vector3(300f, 0f, 300f), Quaternion.identity, true);
        World.Frames("wait 150");
        Assert.InRange(Apart("Boar", "Player"), 0f, 4f);
        Assert.InRange(Apart("Wolf", "Player"), 0f, 4f);

        // With ThroughPortals off they stay behind.
        Plugin.Portals.Value = false;
        player.TeleportTo(Vector3.zero, Quaternion.identity, true);
        World.Frames("wait 150");
        // With the setting off, the boar's ZDO stays over 300 m away and its object is no longer
        // loaded near the player.
        Assert.True(Vector3.Distance(boar.GetPosition(), player.transform.position) > 300f);
        Assert.Null(World.Named("Boar"));
    }
}

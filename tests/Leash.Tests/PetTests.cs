using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class PetTests
{
    // A new game session: the plug-in's remembered list is read anew from the player's profile.
    static void NewSession() => typeof(PetMap).GetField("pets", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    public PetTests() => NewSession();

    static Minimap.PinData Pin(string name) => Minimap.instance.m_pins.SingleOrDefault(p => p.m_name == name && p.m_type == Minimap.PinType.Icon3);

    // Leads the boar and names it Bella from the window's Name button, then closes the window.
    static void LeadAndName() =>
        World.Frames("look Boar", "L", "wait 1", "LeftShift L", "click Name", "text Bella", "wait 2", "LeftShift L", "wait 1");

    [Fact]
    public void NameButtonRenamesThePetAndItsNameShowsAboveItNearby()
    {
        World.Start();
        World.Frames("look Boar", "L", "wait 1", "Alpha8", "wait 1", "LeftShift L", "click Name", "text Bella", "wait 2");
        Assert.Equal("Bella", World.Get<Tameable>("Boar").GetText());
        Assert.Contains(GUI.Drawn, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^Bella: health (\d+)/\1; fed for 10 min; grown; \w+ ×"));

        // Led last, in sight and within NameDistance (30 m): the name stands above it; farther, it does not.
        World.Frames("LeftShift L", "wait 1", "L", "wait 1");
        Assert.Equal(new[] { "Bella", "Bella" }, GUI.Drawn);
        World.Frames("walk 40 0", "wait 400", "look Boar", "wait 1");
        Assert.True(Vector3.Distance(World.Named("Player").transform.position, World.Named("Boar").transform.position) > 32f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void PetsGetPinsThatFollowThemAndGoWithThem()
    {
        World.Start();
        World.Frames("look Boar", "L", "wait 60");
        var boar = World.Get<Character>("Boar");
        Assert.True(Vector3.Distance(Pin("Boar").m_pos, boar.transform.position) < 2.5f);

        World.Frames("look", "walk 20 0", "wait 300");
        Assert.True(boar.transform.position.x > 12f);
        Assert.True(Vector3.Distance(Pin("Boar").m_pos, boar.transform.position) < 2.5f);

        // ShowPets off in the window takes the pins away, on brings them back.
        World.Frames("LeftShift L", "click ShowPets", "wait 60");
        Assert.Null(Pin("Boar"));
        World.Frames("click ShowPets", "wait 60", "LeftShift L", "wait 1");
        Assert.NotNull(Pin("Boar"));

        World.Hit(boar, null, 1000f);
        World.Frames("wait 60");
        Assert.Null(Pin("Boar"));
    }

    [Fact]
    public void LedPetsAreRememberedInTheProfileFoundAndForgotten()
    {
        var player = World.Start();
        LeadAndName();
        World.Frames("L", "wait 60");
        Assert.Matches(@"^\d+:\d+\|Bella\|[-\d.]+\|[-\d.]+\|[-\d.]+$", player.m_customData["welvotra_leash_pets"]);
        var profile = new ZPackage();
        player.Save(profile);

        // Another session: a new world whose boar has no name, and the saved profile read back.
        player = World.Start();
        player.Load(new ZPackage(profile.GetArray()));
        NewSession();
        World.Frames("walk -20 0", "wait 300", "LeftShift L", "wait 1");
        Assert.Contains("Bella", GUI.Drawn);

        World.Frames("click Find", "wait 1");
        Assert.Matches(@"^Bella: 2\d m east$", MessageHud.Log.Last());
        Assert.True(Minimap.instance.m_largeMapShown);
        Assert.True(Vector3.Distance(Minimap.instance.m_shownPoint, World.Named("Boar").transform.position) < 2.5f);

        World.Frames("click Forget", "wait 60");
        Assert.DoesNotContain("Bella", GUI.Drawn);
        Assert.Equal("", player.m_customData["welvotra_leash_pets"]);
        Assert.Null(Pin("Bella"));
    }
}

using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class BreedTests
{
    static LeashMath.Traits Of(Component c) => Traits.Read(World.Zdo(c));

    static LeashMath.Traits With(double size, double power, int coat) =>
        new LeashMath.Traits { Size = size, Power = power, Speed = 1, Coat = coat };


    [Fact]
    public void TraitsAreRolledShownAndActOnHealthDamageLootSizeColourAndCarcass()
    {
        var player = World.Start();
        var boar = World.Get<Humanoid>("Boar");
        string seen = World.Frames("look Boar");
        var t = Of(boar);
        Assert.True(World.Zdo(boar).GetBool(Traits.KSet));
        Assert.Contains($"×{t.Size:0.00}", seen);
        Assert.Contains("temper: " + Traits.TemperName(t.Temper), seen);
        World.Frames("wait 30");
        Assert.Equal(t.Size, Of(boar).Size); // rolled once

        Assert.Equal(20f * (float)t.Power, boar.GetMaxHealth(), 3);
        Assert.Equal((float)(t.Power * LeashMath.TemperDamage(t.Temper)), new Attack { m_character = boar }.GetLevelDamageFactor(), 3);
        var prefab = ZNetScene.instance.GetPrefab("Boar");
        Assert.Equal(prefab.transform.localScale.x * (float)t.Size, boar.transform.localScale.x, 3);
        var tint = Traits.Tint(t);
        var block = new MaterialPropertyBlock();
        boar.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Equal(tint.r, block.GetColor("_Color").r, 3);

        // A big boar gives loot by its mass (size³): RawMeat and LeatherScraps, 1-2 each.
        Traits.Write(World.Zdo(boar), With(1.25, t.Power, t.Coat));
        var drop = boar.GetComponent<CharacterDrop>();
        double mean = Enumerable.Range(0, 400).Average(_ => drop.GenerateDropList().Sum(p => p.Value));
        Assert.InRange(mean, 3 * 1.95 - 0.4, 3 * 1.95 + 0.4);

        World.Frames("wait 20");
        float scale = boar.transform.localScale.x;
        World.Hit(boar, player, 1000f);
        var body = UnityEngine.Engine.All<Ragdoll>().Single();
        Assert.Equal(scale, body.transform.localScale.x, 3);

        // A young copy's prefab is already small, but it falls as its adult's body: that is brought to its size too.
        var young = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Deer_welvotra_young"), new Vector3(8f, 0f, 8f), Quaternion.identity).GetComponent<Character>();
        World.Frames("wait 100");
        scale = young.transform.localScale.x;
        World.Hit(young, player, 1000f);
        Assert.Equal(scale, UnityEngine.Engine.All<Ragdoll>().Single().transform.localScale.x, 3);
    }

    // She was made pregnant long enough ago, and gives birth on the game's next breeding step, with the given dice.
    static Character Birth(Character mother, int seed)
    {
        World.Zdo(mother).Set(ZDOVars.s_pregnant, (ZNet.instance.GetTime() - TimeSpan.FromSeconds(mother.GetComponent<Procreation>().m_pregnancyDuration + 1)).Ticks);
        UnityEngine.Random.InitState(seed);
        mother.GetComponent<Procreation>().Procreate();
        return Character.GetAllCharacters().Last();
    }

    [Fact]
    public void BredYoungInheritsFromBothParentsWeakerWhenTheMotherStarvedBetterWhenWellFed()
    {
        World.Start();
        var mother = World.Get<Character>("Boar");
        var father = World.Get<Character>("Boar(wild)");
        father.GetComponent<Tameable>().Tame();

        // Meals and hunger are kept per animal: the hungry mother's hunger grows, and a carrot put
        // down by her is eaten, counted as a tier-2 meal and takes hunger off.
        World.Frames("wait 150");
        Assert.InRange(Traits.Hunger(World.Zdo(mother)), 2f, 4f);
        UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Carrot"), mother.transform.position + mother.transform.forward, Quaternion.identity);
        World.Frames("wait 400");
        Assert.Equal(2f, Traits.MealTierOf(World.Zdo(mother)));
        Assert.Equal(0f, Traits.Hunger(World.Zdo(mother)));
        World.Zdo(mother).Set(Traits.KHunger, 7200f);
        string seen = World.Frames("walk " + mother.transform.position.x + " " + (mother.transform.position.z - 2f), "wait 100", "look Boar");
        Assert.Contains("went hungry: 2.0 h", seen);
        Assert.Contains("fed on: tier 2.0", seen);

        Traits.Write(World.Zdo(mother), With(1.2, 1.2, 0));
        Traits.Write(World.Zdo(father), With(0.9, 0.9, 3));
        father.transform.position = mother.transform.position + Vector3.right * 2f;
        World.Frames("wait 2");

        // Starved for two days and poorly fed: a weak young one; it takes the father's red coat.
        World.Zdo(mother).Set(Traits.KHunger, 172800f);
        World.Zdo(mother).Set(Traits.KMeal, 0f);
        var starved = Of(Birth(mother, 3));
        Assert.Equal(3, starved.Coat);
        Assert.Contains(MessageHud.Log, m => m.Contains("rare coat is born: red"));
        Assert.InRange(starved.Size, 0.85, 1.2);

        // The same dice with a mother fed on her best food and never hungry: a stronger one.
        World.Zdo(mother).Set(Traits.KHunger, 0f);
        World.Zdo(mother).Set(Traits.KMeal, 8f);
        var fed = Of(Birth(mother, 3));
        Assert.True(fed.Size + fed.Power + fed.Speed > starved.Size + starved.Power + starved.Speed);
    }

    [Fact]
    public void BreedKeyNamesTheBreedForTheWorldSavedReadAtStartAndClearedByAnEmptyName()
    {
        World.Start();
        string file = Path.Combine(World.ConfigDir, "worlds", "Meadow.leash_breeds.txt");
        string seen = World.Frames("look Boar", "K", "text Tusker", "look Boar");
        Assert.Contains("Breed named: \"Tusker\"", seen);
        Assert.Contains("Breed: Tusker", seen);
        Assert.Contains("\tTusker\t", File.ReadAllText(file));
        // A key with a line break and tabs would be read back as a forged entry of another owner.
        ZRoutedRpc.instance.InvokeRoutedRPC("WelvotraLeash_BreedName", "Boar:0:1:1:1\nForged\tForged\tvictim", "Tusker2");
        Assert.DoesNotContain("Forged", File.ReadAllText(file));

        // Another boar of the same coat and trait classes is of that breed too; a wolf is not.
        Traits.Write(World.Zdo(World.Get<Character>("Boar(wild)")), Of(World.Get<Character>("Boar")));
        Assert.Contains("Breed: Tusker", World.Frames("walk -12 12", "wait 10", "look Boar(wild)"));
        Assert.DoesNotContain("Breed:", World.Frames("walk 0 0", "wait 10", "look Wolf"));

        var tusker = Of(World.Get<Character>("Boar"));
        World.Restart();
        Traits.Write(World.Zdo(World.Get<Character>("Boar")), tusker);
        seen = World.Frames("look Boar");
        Assert.Contains("Breed: Tusker", seen);
        Assert.Contains("The breed name \"Tusker\" is cleared", World.Frames("K", "text"));
        Assert.DoesNotContain("Breed:", World.Frames("look Boar"));
        Assert.DoesNotContain("Tusker", File.ReadAllText(file));
    }
}

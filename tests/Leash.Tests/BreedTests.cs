using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class BreedTests
{
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    static LeashMath.Traits Of(Component c) => Traits.Read(Zdo(c));

    static LeashMath.Traits With(double size, double power, int coat) =>
        new LeashMath.Traits { Size = size, Power = power, Speed = 1, Coat = coat };

    static Character Hit(Character target, Character by, float damage)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.SetAttacker(by);
        target.Damage(hit);
        return target;
    }

    [Fact]
    public void TraitsAreRolledShownAndActOnHealthDamageLootSizeColourAndCarcass()
    {
        var player = World.Start();
        var boar = World.Get<Humanoid>("Boar");
        string seen = World.Frames("look Boar");
        var t = Of(boar);
        Assert.True(Zdo(boar).GetBool(Traits.KSet));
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
        Traits.Write(Zdo(boar), With(1.25, t.Power, t.Coat));
        var drop = boar.GetComponent<CharacterDrop>();
        double mean = Enumerable.Range(0, 400).Average(_ => drop.GenerateDropList().Sum(p => p.Value));
        Assert.InRange(mean, 3 * 1.95 - 0.4, 3 * 1.95 + 0.4);

        World.Frames("wait 20");
        float scale = boar.transform.localScale.x;
        Hit(boar, player, 1000f);
        var body = UnityEngine.Engine.All<Ragdoll>().Single();
        Assert.Equal(scale, body.transform.localScale.x, 3);
    }
}

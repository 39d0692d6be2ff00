/*
 * Stores breeding traits (size, power, speed, shade, coat, temper), accumulated hunger and a meal
 * tier in a tamed creature's networked ZDO under stable-hash keys, and turns them into damage,
 * calm, loot, description and colour effects. Wild creatures receive random traits through Ensure
 * on the ZDO owner, while Born gives offspring traits mixed from the mother and the closest
 * same-prefab creature within 12 units, shifted by the mother's hunger and meal tier. Born relies
 * on the static born field being assigned before it runs. Food tiers and an item-by-name table are
 * built lazily from ObjectDB and reset by ClearTiers, and spotted materials and textures are
 * cached by their source.
 */
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

namespace Leash;

internal static class Traits
{
    /// <summary>
    /// KSet is the flag that makes Read trust the other keys; without it Read returns Plain,
    /// whatever the other keys hold.
    /// </summary>
    internal static readonly int KSet = "welvotra_leash_traits".GetStableHashCode();
    internal static readonly int KSize = "welvotra_leash_size".GetStableHashCode();
    internal static readonly int KPower = "welvotra_leash_power".GetStableHashCode();
    internal static readonly int KShade = "welvotra_leash_shade".GetStableHashCode();
    internal static readonly int KCoat = "welvotra_leash_coat".GetStableHashCode();
    internal static readonly int KSpeed = "welvotra_leash_speed".GetStableHashCode();
    internal static readonly int KTemper = "welvotra_leash_temper".GetStableHashCode();
    internal static readonly int KHunger = "welvotra_leash_hunger".GetStableHashCode();
    internal static readonly int KMeal = "welvotra_leash_meal".GetStableHashCode();

    internal static Procreation? breeding; // мать, чей приплод сейчас спавнится
    /// <summary>
    /// Born takes and clears this value on every call, even when it returns early, so one birth's
    /// young never carries over to the next.
    /// </summary>
    internal static Character? born;       // детёныш — до вызова Born

    internal static LeashMath.Traits Read(ZDO? zdo)
    {
        // A missing ZDO or unset flag yields Plain; otherwise size, power and speed default to 1
        // and shade, coat and temper to 0.
        if (zdo == null || !zdo.GetBool(KSet)) return LeashMath.Traits.Plain;
        return new LeashMath.Traits
        {
            Size = zdo.GetFloat(KSize, 1f), Power = zdo.GetFloat(KPower, 1f), Speed = zdo.GetFloat(KSpeed, 1f),
            Shade = zdo.GetFloat(KShade), Coat = zdo.GetInt(KCoat), Temper = zdo.GetInt(KTemper)
        };
    }

    internal static void Write(ZDO zdo, LeashMath.Traits t)
    {
        zdo.Set(KSet, true);
        // ZDO stores floats, so the double multipliers are narrowed here.
        zdo.Set(KSize, (float)t.Size); zdo.Set(KPower, (float)t.Power); zdo.Set(KSpeed, (float)t.Speed);
        zdo.Set(KShade, (float)t.Shade); zdo.Set(KCoat, t.Coat); zdo.Set(KTemper, t.Temper);
    }

    private static double[] Rolls()
    {
        // One Random.value in [0,1] per slot, LeashMath.Rolls slots, consumed by Wild and Inherit.
        var a = new double[LeashMath.Rolls];
        for (var i = 0; i < a.Length; i++) a[i] = Random.value;
        return a;
    }

    /// <summary>Зверю без характера — случайный характер (только у владельца ZDO).</summary>
    internal static void Ensure(Link link)
    {
        // Only the ZDO owner writes, and the KSet check below means a creature is rolled once and
        // keeps its traits afterwards.
        if (!Plugin.On(Plugin.TraitsOn) || !link.Owner || link.character == null) return;
        var zdo = link.nview.GetZDO();
        if (zdo.GetBool(KSet)) return;
        // The rare-coat setting is a percentage, so it is divided by 100 into a fraction.
        Write(zdo, LeashMath.Wild(Rolls(), Plugin.TraitSpread.Value, Plugin.WildRareCoat.Value / 100d, Plugin.WildLimit.Value));
        // Max health is rebuilt after the write so it reflects the newly stored traits.
        link.character.SetupMaxHealth();
    }

    internal static void Born(Procreation mother)
    {
        var young = born;
        born = null;
        if (!Plugin.On(Plugin.TraitsOn) || young == null || mother == null) return;
        var youngNv = young.GetComponent<ZNetView>();
        if (youngNv == null || !youngNv.IsValid()) return;

        var motherZdo = mother.GetComponent<ZNetView>()?.GetZDO();
        var motherTraits = Read(motherZdo);
        // Without a partner nearby the father defaults to the mother, so the young inherit from
        // her twice.
        var fatherTraits = motherTraits;
        var kind = Utils.GetPrefabName(mother.gameObject);
        // The loop keeps the closest same-prefab creature, excluding the mother, that is strictly
        // under 12 units away.
        var best = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.gameObject == mother.gameObject) continue;
            if (Utils.GetPrefabName(c.gameObject) != kind) continue;
            var d = Vector3.Distance(c.transform.position, mother.transform.position);
            if (d >= best || d >= 12f) continue;
            best = d;
            fatherTraits = Read(c.GetComponent<ZNetView>()?.GetZDO());
        }

        // слабость: голод матери повышает шанс слабого приплода
        var weak = LeashMath.WeakChance(Plugin.WeakYoung.Value / 100d,
            (motherZdo?.GetFloat(KHunger) ?? 0f) / 3600d,
            Plugin.HungerWeakPerHour.Value / 100d,
            System.Math.Max(Plugin.WeakYoung.Value, Plugin.HungerWeakMax.Value) / 100d);
        // еда: чем лучше корм, которым мать кормили в этот раз, тем крепче приплод (только корм своего зверя)
        var food = FoodBoost(motherZdo, kind) * Plugin.GoodFood.Value / 100d;
        // Food scales the weak chance down by up to half: food 0.6 gives weak × 0.7.
        weak *= 1d - 0.5 * food;

        // The weak chance is doubled and capped at 1 before Inherit, and boost is 80% of the food
        // factor; hunger was passed in hours (seconds / 3600).
        var traits = LeashMath.Inherit(motherTraits, fatherTraits, Rolls(),
            Plugin.TraitSpread.Value, Plugin.RareCoat.Value / 100d, Plugin.CoatInherit.Value / 100d,
            weak: System.Math.Min(1d, weak * 2), temperChange: Plugin.TemperChange.Value / 100d,
            boost: food * 0.8);
        Write(youngNv.GetZDO(), traits);
        young.SetupMaxHealth();
        young.GetComponent<Link>()?.ApplyTraits(true);

        // Only a non-zero coat is announced, to the closest player within 30 units.
        if (traits.Coat != 0)
            Player.GetClosestPlayer(young.transform.position, 30f)?.Message(MessageHud.MessageType.Center,
                Plugin.T("Родился зверёныш редкого окраса: " + CoatName(traits.Coat) + "!",
                    "A young one with a rare coat is born: " + CoatName(traits.Coat) + "!"));
    }

    internal static float Hunger(ZDO? zdo) => zdo?.GetFloat(KHunger) ?? 0f;

    /// <summary>Голод зверя растёт, только пока он голоден (не больше 48 часов).</summary>
    internal static void Hungry(Link link, float seconds)
    {
        // Hunger accrues only while the tame reports hungry, capped at 172800 seconds.
        if (!Plugin.On(Plugin.TraitsOn) || !link.Owner || link.tame == null || !link.tame.IsHungry()) return;
        var zdo = link.nview.GetZDO();
        zdo.Set(KHunger, Mathf.Min(zdo.GetFloat(KHunger) + seconds, 172800f));
    }

    /// <summary>Зверь сыт — накопленный голод убывает (только у Owner).</summary>
    internal static void Ate(Link link, float seconds)
    {
        if (link == null || !link.Owner) return;
        var zdo = link.nview.GetZDO();
        var h = zdo.GetFloat(KHunger);
        // Unlike Hungry, this does not check TraitsOn, so stored hunger still drains with traits
        // off, never below 0.
        if (h > 0f) zdo.Set(KHunger, Mathf.Max(0f, h - seconds));
    }

    // --- уровни пищи: тир предмета – по Food.Tiers (поиск по названию предмета), без тира – по m_food ---

    private static Dictionary<string, int>? tiers;   // имя предмета → тир
    private static Dictionary<string, ItemDrop.ItemData>? items; // имя → пример предмета

    /// <summary>
    /// Dropping both caches makes the next Tier or Item call rebuild them from the current ObjectDB
    /// and FoodTiers setting.
    /// </summary>
    internal static void ClearTiers() { tiers = null; items = null; }

    internal static int Tier(ItemDrop.ItemData? item)
    {
        if (item == null) return 1;
        // If ObjectDB is not ready, tiers stays null and every call falls back to TierByFood until
        // a later call can build the table.
        if (tiers == null && ObjectDB.instance != null)
        {
            tiers = new Dictionary<string, int>();
            foreach (var t in LeashMath.ParseTiers(Plugin.FoodTiers.Value))
            {
                var f = ObjectDB.instance.GetItemPrefab(t.Key)?.GetComponent<ItemDrop>();
                // Config entries name prefabs, but the table is keyed by the shared m_name because
                // that is what items are compared by; unknown prefabs are skipped.
                if (f != null) tiers[f.m_itemData.m_shared.m_name] = t.Value;
            }
        }
        return tiers != null && tiers.TryGetValue(item.m_shared.m_name, out var v) ? v : LeashMath.TierByFood(item.m_shared.m_food);
    }

    /// <summary>Предмет по его названию (m_name); null — предмета нет.</summary>
    internal static ItemDrop.ItemData? Item(string? name)
    {
        if (name == null || ObjectDB.instance == null) return null;
        if (items == null)
        {
            items = new Dictionary<string, ItemDrop.ItemData>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                // The first prefab seen for a given m_name wins.
                if (item != null && !items.ContainsKey(item.m_itemData.m_shared.m_name)) items[item.m_itemData.m_shared.m_name] = item.m_itemData;
            }
        }
        return items.TryGetValue(name, out var example) ? example : null;
    }

    /// <summary>Зверь поел — уровень корма обновляется с учётом съеденного.</summary>
    internal static void Meal(Link link, ItemDrop.ItemData? item)
    {
        if (!Plugin.On(Plugin.TraitsOn) || link == null || !link.Owner || item == null) return;
        var zdo = link.nview.GetZDO();
        // The stored meal tier is combined with this item's tier, so each feeding updates rather
        // than replaces it.
        zdo.Set(KMeal, (float)LeashMath.MealTier(zdo.GetFloat(KMeal), Tier(item)));
    }

    /// <summary>Корм, которым мать сейчас накормлена, для прибавки молодняку – только еда своего зверя,
    /// а не любая «хорошая» еда.</summary>
    private static double FoodBoost(ZDO? mother, string kind)
    {
        var foods = Taming.FoodsOfPrefab(kind);
        if (mother == null || foods == null || foods.Count == 0) return 0;
        // Null foods are skipped, and the min and max tiers of this kind's foods bound how the
        // mother's meal tier is scored.
        var foodTiers = foods.Where(f => f != null).Select(f => Tier(f.m_itemData)).ToList();
        return foodTiers.Count == 0 ? 0 : LeashMath.FoodBoost(mother.GetFloat(KMeal), foodTiers.Min(), foodTiers.Max());
    }

    internal static float MealTierOf(ZDO? zdo) => zdo?.GetFloat(KMeal) ?? 0f;

    /// <summary>Взрослый характер с поправкой на перенесённый голод.</summary>
    internal static LeashMath.Traits GrownUp(ZDO young)
    {
        var t = Read(young);
        // Hunger is converted to hours; with traits off the stored traits are returned unchanged.
        return !Plugin.On(Plugin.TraitsOn) ? t : LeashMath.Starved(t, Hunger(young) / 3600d, Plugin.TraitSpread.Value);
    }

    internal static int Temper(Character? c)
    {
        var nv = c != null ? c.GetComponent<ZNetView>() : null;
        // Temper is 0 when traits are off or unset, which TemperName shows as calm.
        return !Plugin.On(Plugin.TraitsOn) || nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(KSet) ? 0 : nv.GetZDO().GetInt(KTemper);
    }

    /// <summary>Множитель спокойствия по темпераменту; 1 — когда черты выключены.</summary>
    internal static float CalmFactor(Character? c) => Plugin.On(Plugin.TraitsOn) ? (float)LeashMath.TemperCalm(Temper(c)) : 1f;

    /// <summary>
    /// Any value other than 1 or 2 shows as calm.
    /// </summary>
    internal static string TemperName(int temper) => temper switch
    {
        1 => Plugin.T("пугливый", "timid"),
        2 => Plugin.T("задиристый", "feisty"),
        _ => Plugin.T("спокойный", "calm")
    };

    /// <summary>Сила зверя. 1 — игроку/обычному.</summary>
    internal static float Power(Character? c)
    {
        if (!Plugin.On(Plugin.TraitsOn) || c == null || c.IsPlayer()) return 1f;
        var nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(KSet)) return 1f;
        return nv.GetZDO().GetFloat(KPower, 1f);
    }

    /// <summary>Множитель урона зверя: характер (сила) × темперамент. 1 — игроку/обычному.</summary>
    internal static float Damage(Character? c)
    {
        var power = Power(c);
        // Players get only Power (1) with no temper factor; creatures multiply power by the temper
        // damage factor.
        return !Plugin.On(Plugin.TraitsOn) || c == null || c.IsPlayer() ? power : power * (float)LeashMath.TemperDamage(Temper(c));
    }

    internal static void Loot(CharacterDrop? drop, List<KeyValuePair<GameObject, int>>? list)
    {
        // Drop counts are rescaled in place by the creature's stored size.
        if (!Plugin.On(Plugin.TraitsOn) || !Plugin.LootBySize.Value || drop == null || list == null) return;
        var nv = drop.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(KSet)) return;
        var factor = LeashMath.LootFactor(nv.GetZDO().GetFloat(KSize, 1f));
        // A factor within 0.01 of 1 leaves the list untouched.
        if (System.Math.Abs(factor - 1) < 0.01) return;
        // Walking backwards lets RemoveAt drop entries without shifting ones not yet visited.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            // Amount turns a fractional count such as 3 × 0.5 = 1.5 into an integer using a random
            // value; results of 0 or less remove the entry.
            var n = LeashMath.Amount(list[i].Value * factor, Random.value);
            if (n <= 0) list.RemoveAt(i); else list[i] = new KeyValuePair<GameObject, int>(list[i].Key, n);
        }
    }

    internal static string CoatName(int coat) => coat switch
    {
        1 => Plugin.T("белый", "white"),
        2 => Plugin.T("чёрный", "black"),
        3 => Plugin.T("рыжий", "red"),
        4 => Plugin.T("пятнистый", "spotted"),
        _ => Plugin.T("обычный", "common")
    };

    /// <summary>
    /// Class values of -2 or lower, -1, 0, 1 and 2 or higher select the five labels; note the
    /// middle (class 0) label is the third argument in each language.
    /// </summary>
    private static string Pick(int c, string ru2, string ru1, string ru0, string ru3, string ru4,
                               string en2, string en1, string en0, string en3, string en4) =>
        c <= -2 ? Plugin.T(ru2, en2) : c == -1 ? Plugin.T(ru1, en1) : c == 0 ? Plugin.T(ru0, en0) : c == 1 ? Plugin.T(ru3, en3) : Plugin.T(ru4, en4);

    internal static string Describe(LeashMath.Traits t)
    {
        var s = Plugin.BreedStep.Value;
        // A speed of 0 or less is shown as ×1.00.
        return Pick(LeashMath.Class(t.Size, s), "очень мелкий", "мелкий", "средний", "крупный", "очень крупный", "tiny", "small", "medium", "large", "huge") +
            $" ×{t.Size:0.00}, " +
            Pick(LeashMath.Class(t.Power, s), "очень слабый", "слабый", "обычной силы", "сильный", "очень сильный", "very weak", "weak", "average strength", "strong", "very strong") +
            $" ×{t.Power:0.00}, " +
            Pick(LeashMath.Class(t.Speed, s), "очень медленный", "медленный", "обычной прыти", "быстрый", "очень быстрый", "very slow", "slow", "average pace", "fast", "very fast") +
            $" ×{(t.Speed <= 0 ? 1 : t.Speed):0.00}, " + Plugin.T("характер: ", "temper: ") + TemperName(t.Temper) +
            (t.Coat != 0 ? ", " + Plugin.T("окрас: ", "coat: ") + CoatName(t.Coat) : "");
    }

    // --- покраска: один MaterialPropertyBlock задаётся всем мешам зверя ---

    private static readonly Color[] coatTint =
    {
        Color.white, new Color(1.55f, 1.55f, 1.6f), new Color(0.32f, 0.32f, 0.36f),
        new Color(1.3f, 0.72f, 0.5f), Color.white // 4 — пятнистый: множитель белый, пятна рисует текстура
    };
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Both caches are keyed by source; a failed texture is stored as null and a material without a
    /// spotted texture maps to itself, so neither is retried.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D?> spotted = new();
    private static readonly Dictionary<Material, Material?> spottedMaterials = new();
    /// <summary>
    /// One property block is reused for every renderer.
    /// </summary>
    private static MaterialPropertyBlock? block;

    /// <summary>Оттенок шкуры по окрасу и тону.</summary>
    internal static Color Tint(LeashMath.Traits t)
    {
        // Coat is clamped into the table; shade scales brightness by 0.18 per unit, so shade 1
        // gives ×1.18 and shade -1 gives ×0.82.
        var c = coatTint[Mathf.Clamp(t.Coat, 0, coatTint.Length - 1)];
        var shade = 1f + (float)t.Shade * 0.18f;
        return new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
    }

    internal static void Paint(Renderer[] renderers, Color tint)
    {
        block ??= new MaterialPropertyBlock();
        foreach (var r in renderers)
        {
            // Renderers whose material lacks _Color are skipped as well as particles.
            if (r == null || r is ParticleSystemRenderer || r.sharedMaterial == null || !r.sharedMaterial.HasProperty(ColorId)) continue; // партиклы не красим
            // Reading the existing block first keeps other per-renderer properties; the tint
            // multiplies the shared material's base colour, so painting again does not compound.
            r.GetPropertyBlock(block);
            block.SetColor(ColorId, r.sharedMaterial.GetColor(ColorId) * tint);
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>Пятнистый окрас (4): для каждого материала с текстурой — копия с пятнистой текстурой.
    /// Пятнистые материалы и текстуры кешируются по исходным.</summary>
    internal static void Spots(Renderer[] renderers)
    {
        foreach (var r in renderers)
        {
            if (r == null || r is ParticleSystemRenderer) continue; // партиклы пропускаем
            // Assigning the array back is what applies the change, hence the changed flag.
            var mats = r.sharedMaterials; // копия массива: каждый слот свой spotted-материал
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null || m.mainTexture == null) continue;
                if (!spottedMaterials.TryGetValue(m, out var sm))
                {
                    var tex = SpottedTexture(m.mainTexture);
                    // With no spotted texture the material maps to itself and is never replaced.
                    sm = tex != null ? new Material(m) { name = m.name + "_spotted", mainTexture = tex } : m;
                    spottedMaterials[m] = sm;
                }
                if (sm != m) { mats[i] = sm; changed = true; }
            }
            if (changed) r.sharedMaterials = mats;
        }
    }

    private static Texture2D? SpottedTexture(Texture source)
    {
        if (spotted.TryGetValue(source, out var cached)) return cached;
        Texture2D? tex = null;
        try
        {
            // Each side is clamped to 1024 pixels.
            var w = Mathf.Min(source.width, 1024);
            var h = Mathf.Min(source.height, 1024);
            // Blitting into a temporary render target and reading it back works even when the
            // source texture is not CPU-readable; the active target is restored afterwards.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = source.name + "_spotted" };
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = tex.GetPixels32();
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // Noise spans 12 cycles across the texture and only values of 0.62 or more
                    // darken; n 0.7 gives k = 1 − 0.7 × 0.64 = 0.552, with green and blue scaled a
                    // little further for a warmer spot while alpha stays.
                    var n = Mathf.PerlinNoise(x * 12f / w, y * 12f / h);
                    if (n < 0.62f) continue;
                    var k = Mathf.Lerp(1f, 0.3f, Mathf.Clamp01((n - 0.62f) * 8f)); // тёмные пятна
                    var i = y * w + x;
                    var c = px[i];
                    px[i] = new Color32((byte)(c.r * k), (byte)(c.g * k * 0.95f), (byte)(c.b * k * 0.9f), c.a);
                }
            tex.SetPixels32(px);
            // Apply(true) rebuilds the mipmaps the texture was created with.
            tex.Apply(true);
        }
        catch (System.Exception e)
        {
            // On any failure the result is null and is cached below, so that source is not tried
            // again.
            Plugin.Debug("spots: " + e.Message);
            tex = null;
        }
        spotted[source] = tex;
        return tex;
    }
}

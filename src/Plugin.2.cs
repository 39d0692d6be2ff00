/*
 * Acts as the BepInEx entry point. Awake binds every setting, lets Bait, Troughs and Riding bind
 * their own, patches the assembly with Harmony and loads translated words. Each frame after that,
 * Update reads keys through Keys, FixedUpdate advances the leashes, LateUpdate draws every rope
 * against the camera frustum, and OnGUI draws the window, the pet names and the centred hint. The
 * static config entries and the per-kind arrays are shared state that the rest of the mod reads
 * through this class. Keys writes the hint string each frame and OnGUI reads it. Every Unity
 * callback catches its own exceptions and logs them as warnings, so a failure in one frame does
 * not stop the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Leash;

/// <summary>
/// The attribute reuses the Guid and Version constants, and the same Guid names the Harmony
/// instance in Awake.
/// </summary>
[BepInPlugin(Guid, "Leash", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Holds the value type of the RopeQuality setting, so the config file offers Low, Medium and
    /// High by name.
    /// </summary>
    internal enum Quality { Low, Medium, High }

    /// <summary>
    /// Is true only when the given switch is on and LeashOnly is off. For example, TraitsOn = true
    /// with LeashOnly = true gives false, so LeashOnly overrides every switch tested through this
    /// method.
    /// </summary>
    internal static bool On(ConfigEntry<bool> entry) => entry.Value && !LeashOnly.Value;
    public const string Guid = "welvotra.leash";
    public const string Version = "1.1.4";

    /// <summary>
    /// Awake sets this field. Log and Warn use ?., so messages sent before Awake are dropped
    /// without an error.
    /// </summary>
    private static ManualLogSource? log;
    internal static Plugin? Instance;
    /// <summary>
    /// These entries are null until Awake binds them, and the null! only silences the nullable
    /// warning. Any read before Awake throws, which is why Debug checks DebugLog for null first.
    /// </summary>
    internal static ConfigEntry<bool> RavenHints = null!;
    internal static ConfigEntry<bool> LeashOnly = null!;
    internal static ConfigEntry<bool> RidingOn = null!;
    internal static ConfigEntry<bool> TraitsOn = null!;
    internal static ConfigEntry<bool> ShowNames = null!;
    internal static ConfigEntry<bool> PensOn = null!;
    internal static ConfigEntry<bool> HusbandryOn = null!;
    internal static ConfigEntry<float> PenMaxSize = null!;
    internal static ConfigEntry<float> PenCell = null!;
    internal static ConfigEntry<int> NameDistance = null!;
    internal static ConfigEntry<float> TraitSpread = null!;
    internal static ConfigEntry<int> RareCoat = null!;
    internal static ConfigEntry<int> WildRareCoat = null!;
    internal static ConfigEntry<int> CoatInherit = null!;
    internal static ConfigEntry<string> Mounts = null!;
    internal static ConfigEntry<bool> RopePhysics = null!;
    internal static ConfigEntry<bool> ShowCollar = null!;
    internal static ConfigEntry<bool> OrdinaryFoodLures = null!;
    internal static ConfigEntry<bool> CalmBosses = null!;
    internal static ConfigEntry<int> BaitRadius = null!;
    internal static ConfigEntry<int> BaitSpeed = null!;
    internal static ConfigEntry<int> CalmSeconds = null!;
    internal static ConfigEntry<int> CalmMaxHealth = null!;
    internal static ConfigEntry<int> FearCheckSeconds = null!;
    internal static ConfigEntry<int> MinPenArea = null!;
    internal static ConfigEntry<int> PenAreaPerSize = null!;
    internal static ConfigEntry<int> HerdChance = null!;
    internal static ConfigEntry<int> HerdMaxYoung = null!;
    internal static ConfigEntry<int> HerdAreaLimit = null!;
    internal static ConfigEntry<int> GrowSeconds = null!;
    internal static ConfigEntry<int> WildAgainSeconds = null!;
    internal static ConfigEntry<bool> TamingRules = null!;
    internal static ConfigEntry<bool> HardTaming = null!;
    internal static ConfigEntry<bool> Fear = null!;
    internal static ConfigEntry<bool> HerdsOn = null!;
    internal static ConfigEntry<float> AdultSlower = null!;
    internal static ConfigEntry<float> YoungFaster = null!;
    internal static ConfigEntry<float> SlipBack = null!;
    internal static ConfigEntry<float> ScareBack = null!;
    internal static ConfigEntry<float> PitDepth = null!;
    internal static ConfigEntry<string> Species = null!;
    internal static ConfigEntry<string> HerdPairs = null!;
    internal static ConfigEntry<Quality> RopeQuality = null!;
    internal static ConfigEntry<int> RopeDistance = null!;
    internal static ConfigEntry<bool> ShowRope = null!;
    internal static ConfigEntry<bool> HelpInFight = null!;
    internal static ConfigEntry<bool> Portals = null!;
    internal static ConfigEntry<bool> AnyPiece = null!;
    internal static ConfigEntry<bool> ShowOnMap = null!;
    internal static ConfigEntry<bool> RememberPets = null!;
    internal static ConfigEntry<bool> WhistleSound = null!;
    internal static ConfigEntry<bool> DebugLog = null!;
    internal static ConfigEntry<int> DefaultLength = null!;
    internal static ConfigEntry<int> MinLength = null!;
    internal static ConfigEntry<int> PlayerHold = null!;
    /// <summary>
    /// Enumerable.Range(1, 40) gives the 40 values 1 through 40, and all leash length settings are
    /// limited to these.
    /// </summary>
    private static readonly int[] Lengths = Enumerable.Range(1, 40).ToArray();
    private static readonly int[] Levels = { 1, 2, 3, 4, 5 };
    private static readonly int[] Percents = { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
    private static readonly int[] Strengths =
        { 50, 100, 150, 200, 250, 300, 400, 500, 600, 800, 900, 1000, 1500, 2000, 3000, 4000, 6000, 10000 };
    private static readonly int[] Durabilities = { 20, 40, 60, 80, 100, 150, 200, 300, 400, 600, 1000 };
    /// <summary>
    /// Holds the allowed values for PlayerHold, which is compared with a creature's health. The 0
    /// and 100000 ends are the extremes of the list.
    /// </summary>
    private static readonly int[] Holds = { 0, 100, 200, 300, 400, 500, 600, 800, 1000, 100000 };
    private static readonly int[] Radii = { 4, 6, 8, 10, 12, 15, 20, 25, 30 };
    private static readonly int[] Ranges = { 6, 8, 10, 12, 15, 20 };
    /// <summary>
    /// Holds the allowed kilograms of cart load per point of health for CartLoadPerHealth.
    /// </summary>
    private static readonly float[] LoadFactors = { 0.1f, 0.2f, 0.3f, 0.5f, 0.75f, 1f, 1.5f, 2f };
    internal static ConfigEntry<int> PenRadius = null!;
    internal static ConfigEntry<int> LassoRange = null!;
    internal static ConfigEntry<int> LassoChance = null!;
    internal static ConfigEntry<int> LassoMaxHealth = null!;
    internal static ConfigEntry<float> CartLoadPerHealth = null!;
    internal static ConfigEntry<KeyCode> LeashKey = null!;
    internal static ConfigEntry<KeyCode> MenuKey = null!;
    internal static ConfigEntry<KeyCode> MenuModifier = null!;
    internal static ConfigEntry<KeyCode> ShorterKey = null!;
    internal static ConfigEntry<KeyCode> LongerKey = null!;
    internal static ConfigEntry<KeyCode> CommandKey = null!;
    internal static ConfigEntry<KeyCode> BaitKey = null!;
    internal static ConfigEntry<string> LassoCreatures = null!;
    internal static ConfigEntry<string> FeederRecipe = null!;
    /// <summary>
    /// These six arrays have one slot per leash kind, filled by the loop in Awake in the order
    /// Rope, Strap, Chain, Lasso. The accessors below index them with (int)k, so a Kind whose value
    /// lies outside 0–3 throws an IndexOutOfRangeException.
    /// </summary>
    private static readonly ConfigEntry<int>[] maxLength = new ConfigEntry<int>[4];
    private static readonly ConfigEntry<int>[] strength = new ConfigEntry<int>[4];
    private static readonly ConfigEntry<int>[] durability = new ConfigEntry<int>[4];
    private static readonly ConfigEntry<int>[] level = new ConfigEntry<int>[4];
    private static readonly ConfigEntry<string>[] recipe = new ConfigEntry<string>[4];
    private static readonly ConfigEntry<string>[] station = new ConfigEntry<string>[4];

    /// <summary>
    /// Most accessors return the entry itself, so callers can read the current value or subscribe
    /// to changes. Durability returns only the current int.
    /// </summary>
    internal static ConfigEntry<int> MaxLengthOf(Kind k) => maxLength[(int)k];
    internal static ConfigEntry<int> StrengthOf(Kind k) => strength[(int)k];
    internal static int Durability(Kind k) => durability[(int)k].Value;
    internal static ConfigEntry<string> RecipeOf(Kind k) => recipe[(int)k];
    internal static ConfigEntry<string> StationOf(Kind k) => station[(int)k];
    internal static ConfigEntry<int> LevelOf(Kind k) => level[(int)k];

    /// <summary>
    /// The order of steps here matters. The logger and Instance are set first. LeashOnly is bound
    /// before anything that could call On. All settings, including those bound by Bait, Troughs and
    /// Riding, exist before PatchAll, so a patched method never finds an unbound entry.
    /// </summary>
    private void Awake()
    {
        log = Logger;
        Instance = this;
        // This is bound first among the settings because On reads LeashOnly.Value for every
        // feature switch.
        LeashOnly = Config.Bind("General", "LeashOnly", false,
            "Только поводки: поводки, верёвка, команды, привязь, телега, буксир, лассо и окно остаются; приручение мода, приманки, навык, страх, стада и разведение, наследование, новые виды, сёдла, загоны и кормушки выключены (для игры с другими модами на приручение и разведение). Рецепты, корыта, новые виды и разведение: после перезапуска игры.");
        LeashKey = Config.Bind("Keys", "LeashKey", KeyCode.L,
            "Наведи на прирученного зверя: пристегнуть или снять поводок; на привязанного — забрать с привязи; на столб, балку, кормушку или корабль — привязать всех, кого ведёшь; на телегу — запрячь или выпрячь; на дикого зверя с лассо в сумке — набросить лассо.");
        MenuKey = Config.Bind("Keys", "WindowKey", KeyCode.L,
            "Окно поводков (вместе с WindowModifier): длина ‹ ›, команды, звери на карте, галочки.");
        MenuModifier = Config.Bind("Keys", "WindowModifier", KeyCode.LeftShift,
            "Клавиша-модификатор окна (None — без неё).");
        ShorterKey = Config.Bind("Keys", "ShorterKey", KeyCode.LeftBracket, "Укоротить все поводки на 1 м.");
        LongerKey = Config.Bind("Keys", "LongerKey", KeyCode.RightBracket, "Удлинить все поводки на 1 м.");
        CommandKey = Config.Bind("Keys", "CommandKey", KeyCode.G,
            "Команды: держать и крутить колесо — выбрать (рядом, стоять, охраняй место, атакуй цель, ко мне), отпустить — отдать. None — только из окна.");
        // An AcceptableValueList limits the setting to the listed values. For lengths that is any
        // whole metre from 1 to 40.
        DefaultLength = Config.Bind("Leash", "DefaultLength", 6,
            new ConfigDescription("Длина нового поводка, м.", new AcceptableValueList<int>(Lengths)));
        MinLength = Config.Bind("Leash", "MinLength", 2,
            new ConfigDescription("Самый короткий поводок, м.", new AcceptableValueList<int>(Lengths)));
        HelpInFight = Config.Bind("Leash", "HelpInFight", true,
            "Звери на поводке бросаются на того, кого бьёшь ты и кто бьёт тебя (если он в пределах поводка).");
        Portals = Config.Bind("Leash", "ThroughPortals", true, "Звери на поводке проходят через порталы вместе с игроком.");
        AnyPiece = Config.Bind("Leash", "TieToAnyPiece", false, "Привязывать к любой постройке, а не только к столбам и балкам.");
        ShowRope = Config.Bind("Leash", "ShowRope", true, "Показывать верёвку поводка.");
        ShowCollar = Config.Bind("Rope", "Collar", false,
            "Кольцо-ошейник на шее зверя. Выключено (по умолчанию) — верёвка идёт прямо от шеи.");
        RopePhysics = Config.Bind("Rope", "Physics", true,
            "Верёвка лежит на земле и обходит камни и постройки (своя лёгкая физика из 8–16 точек, считается в каждой игре сама). Выключено — простая провисающая кривая.");
        RopeQuality = Config.Bind("Rope", "Quality", Quality.High,
            "Качество верёвки: Low — 8 точек, 4 грани; Medium — 12 и 6; High — 16 и 8.");
        // The description gives the distance bands used when the rope is drawn. The list only
        // restricts what can be chosen here.
        RopeDistance = Config.Bind("Rope", "DrawDistance", 80,
            new ConfigDescription("Дальше этого от камеры верёвка не рисуется и не считается, м. Ближе 25 м — каждый кадр, до 60 м — через кадр, дальше — раз в 4 кадра.", new AcceptableValueList<int>(new[] { 30, 40, 60, 80, 100, 150, 200 })));
        PlayerHold = Config.Bind("Leash", "PlayerHold", 300,
            new ConfigDescription("Насколько крепко игрок стоит на ногах: зверь сильнее этого (по здоровью) тащит игрока за собой. Больше — тащит реже.",
                new AcceptableValueList<int>(Holds)));
        WhistleSound = Config.Bind("Leash", "WhistleSound", true, "Звук свистка у команды «ко мне».");
        BaitKey = Config.Bind("Bait", "ThrowKey", KeyCode.None,
            "Старый способ: держать клавишу — выбрать любую еду колесом и прицелиться, отпустить — бросить (и обычную еду). По умолчанию выключено (None): приманку берут в руку с панели и бросают колёсиком (СКМ), ЛКМ кладёт её перед собой.");
        BaitRadius = Config.Bind("Bait", "Radius", 30,
            new ConfigDescription("С какого расстояния зверь замечает брошенную приманку, м (лежащую еду игра ищет только в 5 м).", new AcceptableValueList<int>(new[] { 10, 15, 20, 25, 30, 40, 50, 60 })));
        BaitSpeed = Config.Bind("Bait", "ThrowSpeed", 18,
            new ConfigDescription("Скорость броска, м/с (18 — около 20 м по ровному при взгляде прямо).", new AcceptableValueList<int>(new[] { 8, 10, 12, 14, 16, 18, 20, 24 })));
        OrdinaryFoodLures = Config.Bind("Bait", "OrdinaryFoodLures", true, "Обычная еда тоже приманивает (без успокоения).");
        CalmSeconds = Config.Bind("Bait", "CalmSeconds", 300,
            new ConfigDescription("Сколько секунд зверь, съевший особую приманку, не нападает, не убегает и не рвётся с поводка.", new AcceptableValueList<int>(new[] { 15, 30, 45, 60, 90, 120, 180, 300 })));
        CalmMaxHealth = Config.Bind("Bait", "CalmMaxHealth", 1500,
            new ConfigDescription("Сила приманки: успокаивает зверей не сильнее этого (макс. здоровье); сильнее — только приманивает.", new AcceptableValueList<int>(Strengths)));
        CalmBosses = Config.Bind("Bait", "CalmBosses", false,
            "Успокаивать и боссов (по умолчанию нет). Неприручаемых — никогда: их приманка только приманивает.");
        // These three classes bind their own sections on the same Config file, so their entries
        // are ready before the Harmony patches are applied below.
        Bait.Bind(Config);
        Troughs.Bind(Config);
        Riding.Bind(Config);
        HusbandryOn = Config.Bind("Taming", "HusbandrySkill", true,
            "Навык «Животноводство»: растёт от приручения; с 25 видно время до приручения и часть еды зверя, с 50 — вся еда и приручение на 10 % быстрее, с 75 — на 25 %.");
        PensOn = Config.Bind("Pens", "Enabled", true,
            "Загон по забору: замкнутые забор или стены из построек вокруг кормушки — загон (без страха взаперти, кормушка кормит только свой загон).");
        PenMaxSize = Config.Bind("Pens", "MaxSize", 24f,
            new ConfigDescription("Самый большой загон в поперечнике, м (больше — не загон).", new AcceptableValueList<float>(new[] { 12f, 16f, 24f, 32f, 48f })));
        PenCell = Config.Bind("Pens", "Cell", 0.5f,
            new ConfigDescription("Шаг проверки забора, м (меньше — точнее, дороже).", new AcceptableValueList<float>(new[] { 0.35f, 0.5f, 0.75f, 1f })));
        ShowNames = Config.Bind("Map", "ShowNames", true,
            "Клички своих зверей над ними (кличка — из окна поводков кнопкой «Имя» или переименованием игры).");
        NameDistance = Config.Bind("Map", "NameDistance", 30,
            new ConfigDescription("С какого расстояния видна кличка над зверем, м.", new AcceptableValueList<int>(new[] { 10, 20, 30, 40, 60 })));
        TraitsOn = Config.Bind("Traits", "Enabled", true,
            "Наследование: размер, сила (здоровье и урон), оттенок и редкий окрас у приручаемых зверей; у детёнышей — от родителей.");
        TraitSpread = Config.Bind("Traits", "Spread", 0.06f,
            new ConfigDescription("Разброс размера и силы от родителей (доля).", new AcceptableValueList<float>(new[] { 0f, 0.03f, 0.06f, 0.1f, 0.15f })));
        RareCoat = Config.Bind("Traits", "RareCoatChance", 2,
            new ConfigDescription("Шанс, % что у детёныша появится редкий окрас (белый, чёрный, рыжий, пятнистый), если у родителей его нет.", new AcceptableValueList<int>(new[] { 0, 1, 2, 3, 5, 10, 20 })));
        WildRareCoat = Config.Bind("Traits", "WildRareCoatChance", 1,
            new ConfigDescription("Шанс редкого окраса у дикого зверя, %.", new AcceptableValueList<int>(new[] { 0, 1, 2, 3, 5, 10 })));
        CoatInherit = Config.Bind("Traits", "CoatInheritChance", 60,
            new ConfigDescription("Шанс, % что редкий окрас родителя передастся (если он у обоих — ещё +35).", new AcceptableValueList<int>(new[] { 25, 40, 50, 60, 75, 90, 100 })));
        RidingOn = Config.Bind("Riding", "Enabled", true,
            "Седло для новых видов (медведи, олень): копия седла локса под размер зверя.");
        Mounts = Config.Bind("Riding", "Mounts", "Bjorn,Unbjorn,Deer",
            "Кого можно оседлать (имена префабов; медведи — медвежье седло, остальные — оленье). Волка можно добавить (Wolf), кабан слишком мал.");
        RavenHints = Config.Bind("Leash", "RavenHints", true,
            "Ворон Хугин один раз объясняет поводок, лассо и приманку, когда они впервые появляются в сумке.");
        TamingRules = Config.Bind("Taming", "Enabled", true,
            "Правила приручения мода (и для приручения без поводка, по правилам игры): взрослые труднее, детёныши легче, страх взаперти. Выключено — как в игре.");
        HardTaming = Config.Bind("Taming", "HardAdults", true,
            "Взрослый зверь приручается только успокоенный особой приманкой; обычная еда кормит, но не успокаивает, и прогресс без спокойствия понемногу откатывается.");
        // These local arrays only supply the allowed choices for the taming multipliers.
        // AdultSlower defaults to 1.5 and YoungFaster to 6.
        float[] times = { 1f, 1.25f, 1.5f, 2f, 3f }, youngTimes = { 1f, 2f, 4f, 6f, 10f };
        AdultSlower = Config.Bind("Taming", "AdultSlower", 1.5f,
            new ConfigDescription("Во сколько раз дольше приручается успокоенный взрослый, чем в игре.", new AcceptableValueList<float>(times)));
        YoungFaster = Config.Bind("Taming", "YoungFaster", 6f,
            new ConfigDescription("Во сколько раз быстрее приручается детёныш (ему спокойствие не нужно).", new AcceptableValueList<float>(youngTimes)));
        float[] slip = { 0f, 0.5f, 1f, 2f, 3f }, scare = { 0f, 3f, 6f, 10f, 20f };
        SlipBack = Config.Bind("Taming", "SlipBack", 1f,
            new ConfigDescription("На сколько секунд откатывается приручение взрослого без спокойствия за шаг игры (3 с).", new AcceptableValueList<float>(slip)));
        ScareBack = Config.Bind("Taming", "ScareBack", 6f,
            new ConfigDescription("На сколько секунд откатывается за 3 с испуга: удар, враг рядом (зверь встревожен), страх взаперти.", new AcceptableValueList<float>(scare)));
        Fear = Config.Bind("Fear", "Enabled", true,
            "Страх взаперти: дикий зверь в яме или в тесной коробке из построек паникует и не приручается (ни едой, ни приманкой). Зверь на поводке не боится.");
        FearCheckSeconds = Config.Bind("Fear", "CheckSeconds", 4,
            new ConfigDescription("Как часто проверять, не заперт ли зверь, с.", new AcceptableValueList<int>(new[] { 2, 3, 4, 6, 8, 10 })));
        MinPenArea = Config.Bind("Fear", "MinArea", 9,
            new ConfigDescription("Меньше этой площади (м²) — заперт для любого зверя.", new AcceptableValueList<int>(new[] { 4, 6, 9, 12, 16, 25, 36 })));
        PenAreaPerSize = Config.Bind("Fear", "AreaPerSize", 6,
            new ConfigDescription("Сколько своих «площадей тела» нужно зверю, чтобы не бояться: локсу (2 м в поперечнике × 1,5) — около 54 м², кабану — минимум MinArea.", new AcceptableValueList<int>(new[] { 2, 3, 4, 6, 8, 10, 15 })));
        float[] pitDepths = { 0f, 1.5f, 2f, 2.5f, 3f, 4f };
        PitDepth = Config.Bind("Fear", "PitDepth", 2.5f,
            new ConfigDescription("Яма: земля вокруг выше ног зверя на столько метров (0 — не проверять).", new AcceptableValueList<float>(pitDepths)));
        // Each species entry has the form Prefab:food|food|…:seconds, and entries are separated by
        // commas. The default string is built from concatenated parts.
        Species = Config.Bind("Taming", "Species",
            "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,"
            + "Bjorn:Honey|Raspberry|Blueberries|Cloudberry|Mushroom|MushroomYellow|RawMeat|DeerMeat|NeckTail|HareMeat|ChickenMeat|WolfMeat|Fish1|Fish2|Fish3|Fish5:2400,"
            + "Unbjorn:Cloudberry|Honey|Blueberries|Raspberry|MushroomYellow|LoxMeat|RawMeat|DeerMeat|WolfMeat|HareMeat|ChickenMeat|BugMeat|NeckTail|Fish1|Fish2|Fish6:3000",
            "Кого ещё можно приручить: «Префаб:еда|еда:секунды» через запятую. Только тем, у кого приручения ещё нет (чужие моды не перебиваются). Враждебных монстров сюда лучше не ставить.");
        // If the stored value is exactly this shorter food list, it is replaced with the current
        // default. Any other value, including any edit by the user, is left as it is.
        if (Species.Value is "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,Bjorn:Honey|Raspberry|Blueberries|RawMeat:2400," + "Unbjorn:Cloudberry|Honey|LoxMeat|RawMeat:3000")
            Species.Value = (string)Species.DefaultValue;
        HerdsOn = Config.Bind("Herds", "Enabled", true, "Дикие стада с детёнышами.");
        // Each pair has the form Adult:Young. The word young marks species that get a scaled copy
        // of the adult instead of their own young prefab.
        HerdPairs = Config.Bind("Herds", "Young", "Boar:Boar_piggy,Wolf:Wolf_cub,Lox:Lox_Calf,Asksvin:Asksvin_hatchling,Hen:Chicken,Deer:young,Hare:young,Neck:young,Bjorn:young,Unbjorn:young",
            "«Взрослый:детёныш» через запятую; young — уменьшенная копия взрослого (если у вида нет своего детёныша).");
        HerdChance = Config.Bind("Herds", "Chance", 25, new ConfigDescription("Шанс, что с появившимся взрослым придут детёныши, %.", new AcceptableValueList<int>(new[] { 0, 5, 10, 15, 25, 35, 50, 75, 100 })));
        HerdMaxYoung = Config.Bind("Herds", "MaxYoung", 2, new ConfigDescription("Сколько детёнышей самое большее при одном взрослом.", new AcceptableValueList<int>(new[] { 1, 2, 3, 4 })));
        HerdAreaLimit = Config.Bind("Herds", "AreaLimit", 4, new ConfigDescription("Больше стольких диких детёнышей в 64 м не появляется (нагрузка).", new AcceptableValueList<int>(new[] { 1, 2, 3, 4, 6, 8, 12 })));
        GrowSeconds = Config.Bind("Herds", "GrowSeconds", 3000, new ConfigDescription("Сколько растёт детёныш-копия до взрослого, с (свои детёныши игры растут как в игре).", new AcceptableValueList<int>(new[] { 600, 1200, 1800, 3000, 4800, 7200 })));
        WildAgainSeconds = Config.Bind("Herds", "WildAgainSeconds", 1200, new ConfigDescription("Выращиваемый детёныш дичает, если голодает дольше этого сверх своего времени сытости, с (0 — никогда).", new AcceptableValueList<int>(new[] { 0, 300, 600, 1200, 1800, 3600 })));
        // These parallel arrays are indexed by leash kind. Each row of defaults holds MaxLength,
        // Strength, Durability and StationLevel in that order. For example, Chain (index 2) gets
        // 24 m, strength 4000, durability 400 and level 1 at the forge, made from Iron:3.
        string[] names = { "Rope", "Strap", "Chain", "Lasso" };
        int[][] defaults =
        {
            new[] { 12, 250, 100, 1 }, new[] { 16, 900, 200, 2 }, new[] { 24, 4000, 400, 1 }, new[] { 14, 150, 60, 1 },
        };
        string[] recipes =
            { "LeatherScraps:5,Resin:1", "TrollHide:3,LeatherScraps:2", "Iron:3", "LeatherScraps:6,Resin:2" };
        string[] stations = { "piece_workbench", "piece_workbench", "forge", "piece_workbench" };
        string[] menuNames = { "верёвка из кожи", "ремень из шкуры тролля", "железная цепь", "лассо" };
        // Each pass binds six entries under a section named after the kind, such as [Chain], and
        // stores them at index k of the per-kind arrays.
        for (var k = 0; k < 4; k++)
        {
            string section = names[k];
            maxLength[k] = Config.Bind(section, "MaxLength", defaults[k][0],
                new ConfigDescription($"Самая большая длина ({menuNames[k]}), м.", new AcceptableValueList<int>(Lengths)));
            strength[k] = Config.Bind(section, "Strength", defaults[k][1],
                new ConfigDescription($"Какого зверя держит без износа ({menuNames[k]}): до этого максимального здоровья. Сильнее — поводок быстро изнашивается и рвётся.",
                    new AcceptableValueList<int>(Strengths)));
            durability[k] = Config.Bind(section, "Durability", defaults[k][2],
                new ConfigDescription($"Прочность предмета ({menuNames[k]}); чинится на станции, где делается. Действует на новые предметы.", new AcceptableValueList<int>(Durabilities)));
            recipe[k] = Config.Bind(section, "Ingredients", recipes[k],
                "Из чего делается: «Предмет:количество» через запятую (имена префабов игры).");
            station[k] = Config.Bind(section, "Station", stations[k],
                "Где делается (имя префаба станции; пусто — руками).");
            level[k] = Config.Bind(section, "StationLevel", defaults[k][3],
                new ConfigDescription("Нужный уровень станции.", new AcceptableValueList<int>(Levels)));
            // Changing the ingredients, the station or the level re-registers the items with the
            // current ObjectDB, so the recipes update without a restart. Changing MaxLength,
            // Strength or Durability does not trigger this.
            recipe[k].SettingChanged += (_, _) => Item.Register(ObjectDB.instance);
            station[k].SettingChanged += (_, _) => Item.Register(ObjectDB.instance);
            level[k].SettingChanged += (_, _) => Item.Register(ObjectDB.instance);
        }
        LassoRange = Config.Bind("Lasso", "Range", 12, new ConfigDescription("Дальность броска, м.", new AcceptableValueList<int>(Ranges)));
        LassoChance = Config.Bind("Lasso", "BestChance", 80, new ConfigDescription("Шанс попасть вплотную, %. Дальше и по бегущему — меньше.", new AcceptableValueList<int>(Percents)));
        LassoMaxHealth = Config.Bind("Lasso", "MaxHealth", 300,
            new ConfigDescription("Самый сильный зверь, которого можно поймать (максимальное здоровье).", new AcceptableValueList<int>(Strengths)));
        LassoCreatures = Config.Bind("Lasso", "Creatures", "Boar,Boar_piggy,Deer,Hen,Chicken,Neck,Wolf_cub,Lox_Calf,Hare,Asksvin_hatchling",
            "Кого ловит лассо: имена префабов через запятую, * — любого (с учётом MaxHealth).");
        CartLoadPerHealth = Config.Bind("Cart", "LoadPerHealth", 0.5f,
            new ConfigDescription("Сколько кг телеги тянет зверь без замедления на единицу его здоровья (плюс 20 кг): локс (1000) — 520 кг, кабан (10) — 25 кг. Втрое больше — стоит.", new AcceptableValueList<float>(LoadFactors)));
        // Changing the feeder ingredients also calls Item.Register, using the same handler as the
        // leash recipes above.
        FeederRecipe = Config.Bind("Feeder", "Ingredients", "Wood:10,LeatherScraps:2", "Из чего строится коновязь с кормушкой (на верстаке).");
        PenRadius = Config.Bind("Feeder", "PenRadius", 10, new ConfigDescription("Радиус загона вокруг кормушки, м: приручённые звери в нём едят из неё сами.", new AcceptableValueList<int>(Radii)));
        FeederRecipe.SettingChanged += (_, _) => Item.Register(ObjectDB.instance);
        ShowOnMap = Config.Bind("Map", "ShowPets", true, "Значки своих зверей на карте и мини-карте.");
        RememberPets = Config.Bind("Map", "RememberPets", true, "Помнить всех, кого ты водил на поводке, и их последнюю известную точку (в профиле персонажа).");
        DebugLog = Config.Bind("Advanced", "DebugLog", false, "Подробности в журнал.");
        // PatchAll applies every Harmony patch class in this assembly, and this happens only after
        // all settings are bound.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        // When the game's Localization already exists, the mod's words are registered for the
        // selected language right away.
        if (Localization.instance != null) Item.Words(Localization.instance, Localization.instance.GetSelectedLanguage());
        Log($"Leash {Version}");
    }

    /// <summary>
    /// Input runs every rendered frame. An exception is logged in full with the "keys:" prefix and
    /// does not stop the next frame.
    /// </summary>
    private void Update()
    {
        try { Keys(); }
        catch (Exception e) { Warn("keys: " + e); }
    }

    /// <summary>
    /// The leash simulation advances with the fixed physics step, so its timing does not depend on
    /// the frame rate.
    /// </summary>
    private void FixedUpdate()
    {
        try { Leash.Tick(Time.fixedDeltaTime); }
        catch (Exception e) { Warn("tick: " + e); }
    }

    /// <summary>
    /// This one buffer is reused every LateUpdate and filled in place by CalculateFrustumPlanes,
    /// and every link receives the same array within a frame.
    /// </summary>
    private static readonly Plane[] planes = new Plane[6];

    /// <summary>
    /// The ropes are drawn after Update and physics, so they follow the positions of the current
    /// frame. Without a main camera, the links get a null frustum and the origin as the camera
    /// position.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            Camera? cam = Camera.main;
            Plane[]? frustum = null;
            if (cam != null) { GeometryUtility.CalculateFrustumPlanes(cam, planes); frustum = planes; }
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            foreach (Link link in Link.All) link.DrawRope(frustum, camPos);
        }
        catch (Exception e) { Warn("rope: " + e); }
    }
    /// <summary>
    /// Caches the PostLike result by prefab name, so the collider measurement runs once for each
    /// kind of piece.
    /// </summary>
    private static readonly Dictionary<string, bool> postLike = new();

    /// <summary>
    /// Window and Names draw on every GUI event. The hint that Keys set in the same frame is drawn
    /// only while the window is closed and a local player exists.
    /// </summary>
    private void OnGUI()
    {
        try
        {
            Window.Draw();
            Names.Draw();
            if (!Window.Open && hint != null && Player.m_localPlayer != null)
            {
                // The style is created lazily here because GUI.skin can only be read inside OnGUI.
                hintStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter, richText = true };
                // The hint box is 700 px wide, centred horizontally, and sits 40 px below the
                // centre of the screen.
                var place = new Rect(Screen.width / 2f - 350f, Screen.height / 2f + 40f, 700f, 30f);
                // A drop shadow is drawn first: a tag-free copy offset by 1 px in 80 % black, then
                // the real text in white on top. The colour tags are stripped from the shadow
                // because rich-text colours would override GUI.color.
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(new Rect(place.x + 1f, place.y + 1f, place.width, place.height), StripColor(hint), hintStyle);
                GUI.color = Color.white;
                GUI.Label(place, hint, hintStyle);
            }
        }
        catch (Exception e) { Warn("gui: " + e.Message); }
    }
    /// <summary>
    /// The non-greedy pattern removes every &lt;…&gt; tag separately. For example,
    /// "[&lt;color=yellow&gt;&lt;b&gt;L&lt;/b&gt;&lt;/color&gt;]" becomes "[L]".
    /// </summary>
    private static string StripColor(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", "");

    private static string? hint;
    private static GUIStyle? hintStyle;

    /// <summary>
    /// Handles input as a priority chain, where the first handler that claims the frame returns.
    /// The order is: window toggle, the command wheel, bait in hand or being aimed, leash length
    /// keys, a hovered creature, a hovered cart, a tie target, and finally the lasso. The hint is
    /// cleared at the start so a stale one never stays on screen.
    /// </summary>
    private void Keys()
    {
        hint = null;
        Player? player = Player.m_localPlayer;
        // Without a local player, for example on the main menu, the window is forced closed.
        if (player == null) { Window.Open = false; return; }
        // While the window is open, every other key is ignored. Only the window shortcut is
        // checked, and only to close it.
        if (Window.Open) { if (Pressed(MenuKey.Value, MenuModifier.Value)) Window.Open = false; return; }
        // When the player cannot take input, such as when typing in chat or with a game menu open,
        // half-finished command and bait actions are reset so they do not fire later.
        if (!player.TakeInput()) { Commands.Reset(); Bait.Reset(); return; }
        if (Pressed(MenuKey.Value, MenuModifier.Value)) { Window.Toggle(); return; }
        // The command wheel has first claim. A non-null hint means it is active, so nothing below
        // runs this frame.
        hint = Commands.Keys(player);
        if (hint != null) return;
        hint = Bait.Hand(player);
        // While aiming bait, the hint from Bait.Hand stays and the rest of the chain is skipped.
        if (Bait.Aiming) return;
        string? baitHint = Bait.Keys(player);
        // A held bait key also claims the frame, even when Bait.Keys returned no hint.
        if (baitHint != null || Bait.Held) { hint = baitHint; return; }
        // The leash key counts only when the window modifier is not held. With the defaults,
        // Shift+L opens the window at the earlier check, while plain L reaches this point as the
        // leash key.
        bool plain = MenuModifier.Value == KeyCode.None || !ZInput.GetKey(MenuModifier.Value, false);
        // The shorter and longer keys are not gated by the modifier, and both can act in the same
        // frame as anything below.
        if (ZInput.GetKeyDown(ShorterKey.Value, false)) Leash.StepAll(-1);
        if (ZInput.GetKeyDown(LongerKey.Value, false)) Leash.StepAll(1);
        bool use = plain && ZInput.GetKeyDown(LeashKey.Value, false);
        Character? hovering = player.GetHoverCreature();
        Link? hoverLink = hovering != null ? hovering.GetComponent<Link>() : null;
        // A hovered creature claims the frame when it can be leashed or is already on this
        // player's leash, even without a key press. This stops a lasso throw at a creature that is
        // already held.
        if (hoverLink != null && (Leash.CanLeash(hoverLink) || hoverLink.Mine))
        {
            if (use) Toggle(player, hoverLink);
            return;
        }
        GameObject? hoverObject = player.GetHoverObject();
        // GetComponentInParent finds the cart even when the hover lands on a child collider of it.
        var vagon = hoverObject != null ? hoverObject.GetComponentInParent<Vagon>() : null;
        if (vagon != null)
        {
            if (use)
            {
                // Looks up the creature currently hitched to this cart. If that creature is on
                // this player's leash, the key unhitches it; in every other case, including no
                // horse found, Hitch is attempted.
                Link? horse = ZNetScene.instance.FindInstance(Cart.HorseOf(vagon))?.GetComponent<Link>();
                if (horse != null && horse.Mine)
                { Cart.Unhitch(horse);
                    player.Message(MessageHud.MessageType.Center, T("Телега выпряжена", "The cart is unhitched")); }
                else Cart.Hitch(player, vagon);
            }
            return;
        }
        // Tie targets are offered only while the player leads at least one link that is not
        // hitched to a cart.
        if (Leash.Mine.Any(l => l.Led && !l.Hitched) && hoverObject != null)
        {
            Ship? ship = hoverObject.GetComponentInParent<Ship>();
            Piece? received = hoverObject.GetComponentInParent<Piece>();
            ZNetView? anchor = null;
            string? anchorName = null;
            // A ship takes precedence over a piece. Among pieces, only feeders and post-like
            // pieces become anchors.
            if (ship != null) { anchor = ship.GetComponent<ZNetView>(); anchorName = T("корме", "the ship"); }
            else if (received != null)
            {
                if (Feeder.Is(received.gameObject) || PostLike(received))
                {
                    anchor = received.GetComponent<ZNetView>();
                    anchorName = Localization.instance.Localize(received.m_name);
                }
            }
            // The tie hint shows whenever a valid anchor is hovered. Whenever an anchor is set,
            // anchorName is set too, which is why the ! below holds.
            if (anchor != null)
            {
                hint = Hint(LeashKey.Value.ToString()) + (ship != null ? T(" взять на буксир", " tow behind the ship") : T(" привязать к: ", " tie to: ") + anchorName);
                if (use && TiePoint(anchor.gameObject, out Vector3 point)) Leash.Tie(player, anchor, point, anchorName!);
                return;
            }
        }
        // A leash key press that nothing above claimed falls through to the lasso.
        if (use) Lasso.Throw(player);
    }

    /// <summary>
    /// A key set to None never fires. A modifier set to None means no modifier is required.
    /// GetKeyDown reacts only on the frame the key goes down, so holding the key does not repeat
    /// the action.
    /// </summary>
    private static bool Pressed(KeyCode key, KeyCode modifier) =>
        key != KeyCode.None && ZInput.GetKeyDown(key, false) && (modifier == KeyCode.None || ZInput.GetKey(modifier, false));

    /// <summary>
    /// Refresh runs first so Mine and Tied reflect the current state. A link that is not this
    /// player's is attached, but only if CanLeash allows it. If it is this player's and tied, it is
    /// untied; if it is this player's and led, it is detached. The optional item is passed through
    /// only to Attach.
    /// </summary>
    internal static void Toggle(Player player, Link link, ItemDrop.ItemData? item = null)
    {
        if (link == null) return;
        link.Refresh();
        if (!link.Mine) { if (Leash.CanLeash(link)) Leash.Attach(player, link, item); }
        else if (link.Tied) Leash.Untie(player, link);
        else
            Leash.Detach(link);
    }

    /// <summary>
    /// Decides whether a piece can serve as a tie post. Pieces without WearNTear are never posts.
    /// With AnyPiece on, every other piece qualifies and nothing is cached, so switching AnyPiece
    /// back off takes effect immediately. Otherwise the piece is measured once per prefab name, and
    /// that first result applies to every piece of the prefab.
    /// </summary>
    internal static bool PostLike(Piece piece)
    {
        if (piece == null || piece.GetComponent<WearNTear>() == null) return false;
        if (AnyPiece.Value) return true;
        string name = Utils.GetPrefabName(piece.gameObject);
        if (postLike.TryGetValue(name, out bool cached)) return cached;
        Vector3 size = Vector3.zero;
        foreach (Collider col in piece.GetComponentsInChildren<Collider>())
        {
            // Trigger colliders are skipped because they do not describe the solid shape of the
            // piece.
            if (col.isTrigger) continue;
            // This computes world-space extents. A capsule's length runs along its direction axis
            // (0 = X, 1 = Y, 2 = Z), so direction 1 with height 2 and radius 0.25 gives (0.5, 2,
            // 0.5) before scaling. A mesh uses its shared mesh bounds. Any other collider type, or
            // a mesh collider without a mesh, counts as zero.
            Vector3 extent = col switch
            {
                BoxCollider b => Vector3.Scale(b.size, col.transform.lossyScale),
                CapsuleCollider c => Vector3.Scale(
                    c.direction == 0 ? new Vector3(c.height, c.radius * 2, c.radius * 2)
                    : c.direction == 1 ? new Vector3(c.radius * 2, c.height, c.radius * 2)
                    : new Vector3(c.radius * 2, c.radius * 2, c.height), col.transform.lossyScale),
                MeshCollider m when m.sharedMesh != null => Vector3.Scale(m.sharedMesh.bounds.size, col.transform.lossyScale),
                _ => Vector3.zero,
            };
            // Keeps the extents of the collider with the largest volume. The zero check lets the
            // first measured extents replace the empty start even when their volume is zero. For
            // example, a 0.2×3×0.2 box (volume 0.12) is later replaced by a 1×1×1 box (volume 1).
            if (extent.x * extent.y * extent.z > size.x * size.y * size.z || size == Vector3.zero) size = extent;
        }
        // The result for the chosen extents is stored under the prefab name before it is returned.
        bool result = LeashMath.Elongated(size.x, size.y, size.z);
        postLike[name] = result;
        return result;
    }

    /// <summary>
    /// Finds where the leash should attach on the anchor. A ray is cast from the game camera along
    /// its view for 60 m on all layers, ignoring triggers. RaycastAll returns hits in no set order,
    /// so they are sorted by distance, and the nearest hit on the target or its children is used.
    /// As shown, the method always returns true.
    /// </summary>
    private static bool TiePoint(GameObject target, out Vector3 point)
    {
        point = target.transform.position;
        Transform? view = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (view != null)
        {
            RaycastHit[] hits = Physics.RaycastAll(view.position, view.forward, 60f, ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits) if (hit.collider.transform.IsChildOf(target.transform)) { point = hit.point; return true; }
        }
        // When the ray misses, the point is the spot on the target's first collider closest to the
        // local player. Without any collider, it stays at the target's position. Keys has already
        // checked that the local player exists.
        Collider? col = target.GetComponentInChildren<Collider>();
        if (col != null) point = col.ClosestPoint(Player.m_localPlayer.transform.position);
        return true;
    }

    /// <summary>
    /// Closes the window when the plugin object is destroyed.
    /// </summary>
    private void OnDestroy() => Window.Open = false;

    /// <summary>
    /// Is true only when Localization exists and the selected language is exactly "Russian". In
    /// every other case the English text is used.
    /// </summary>
    internal static bool Russian =>
        Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";

    /// <summary>
    /// Chooses between the two texts on every call, so changing the language takes effect on the
    /// next message.
    /// </summary>
    internal static string T(string ru, string en) => Russian ? ru : en;
    /// <summary>
    /// Wraps a key name in yellow bold rich text inside brackets. StripColor turns it back into
    /// "[key]" for the shadow.
    /// </summary>
    internal static string Hint(string key) => $"[<color=yellow><b>{key}</b></color>]";
    internal static void Log(string text) => log?.LogInfo(text);
    internal static void Warn(string text) => log?.LogWarning(text);
    /// <summary>
    /// The null check allows Debug to be called before Awake has bound DebugLog, in which case
    /// nothing is written.
    /// </summary>
    internal static void Debug(string text) { if (DebugLog != null && DebugLog.Value) log?.LogInfo(text); }
}

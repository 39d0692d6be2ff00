/*
 * Serves as the BepInEx entry point of a creature leash mod: Awake binds every setting, resets a
 * few stored values that exactly match listed strings to the current defaults, and then applies
 * all Harmony patches in the assembly. The Unity callbacks then split the work by phase. Update
 * turns key presses into leash, cart, tie, bait, command and lasso actions. FixedUpdate advances
 * leash physics through Leash.Tick, and LateUpdate draws every rope against the camera frustum.
 * OnGUI draws the window, pet names and the one-line hint that Keys left in the static hint field.
 * Each callback catches and logs its own exceptions, so one failing phase does not stop the
 * others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Leash;

/// <summary>
/// The attribute strings must stay equal to the Guid and Version constants below, because the
/// constant Guid is also the Harmony instance id used in Awake.
/// </summary>
[BepInPlugin("welvotra.leash", "Leash", "1.4.2")]
public sealed class Plugin : BaseUnityPlugin {
  public const string Guid = "welvotra.leash";
  public const string Version = "1.4.2";
  /// <summary>
  /// Set in Awake. Log, Warn and Debug use the null-conditional operator, so calls made before
  /// Awake write nothing instead of throwing.
  /// </summary>
  static ManualLogSource log;
  /// <summary>
  /// Assigned in Awake to the one plugin component, for code that needs a MonoBehaviour instance.
  /// </summary>
  internal static Plugin Instance;
  internal static ConfigEntry<bool> RavenHints;
  internal static ConfigEntry<bool> RidingOn;
  internal static ConfigEntry<bool> TraitsOn;
  internal static ConfigEntry<bool> ShowNames;
  internal static ConfigEntry<bool> PensOn;
  internal static ConfigEntry<bool> HusbandryOn;
  internal static ConfigEntry<float> PenMaxSize;
  internal static ConfigEntry<float> PenCell;
  internal static ConfigEntry<int> NameDistance;
  internal static ConfigEntry<float> TraitSpread;
  internal static ConfigEntry<int> RareCoat;
  internal static ConfigEntry<int> WildRareCoat;
  internal static ConfigEntry<int> CoatInherit;
  internal static ConfigEntry<int> WeakYoung;
  internal static ConfigEntry<int> HungerWeakPerHour;
  internal static ConfigEntry<int> HungerWeakMax;
  internal static ConfigEntry<int> TemperChange;
  internal static ConfigEntry<int> Husbandry50;
  internal static ConfigEntry<int> Husbandry75;
  internal static ConfigEntry<int> HandFeedHungerCut;
  internal static ConfigEntry<int> WrongFoodScare;
  internal static ConfigEntry<int> ScareSeconds;
  internal static ConfigEntry<bool> HandFeedOn;
  internal static ConfigEntry<bool> BreedsOn;
  internal static ConfigEntry<bool> PickyStrong;
  internal static ConfigEntry<bool> LootBySize;
  internal static ConfigEntry<float> WildLimit;
  internal static ConfigEntry<float> BreedStep;
  internal static ConfigEntry<KeyCode> BreedKey;
  internal static ConfigEntry<string> HandFoods;
  internal static ConfigEntry<string> FoodTiers;
  internal static ConfigEntry<int> GoodFood;
  internal static ConfigEntry<string> Mounts;
  internal static ConfigEntry<bool> RopePhysics;
  internal static ConfigEntry<bool> ShowCollar;
  internal static ConfigEntry<bool> OrdinaryFoodLures;
  internal static ConfigEntry<bool> CalmBosses;
  internal static ConfigEntry<int> BaitRadius;
  internal static ConfigEntry<int> BaitSpeed;
  internal static ConfigEntry<int> CalmSeconds;
  internal static ConfigEntry<int> CalmCapTimes;
  internal static ConfigEntry<int> CalmMaxHealth;
  internal static ConfigEntry<int> FearCheckSeconds;
  internal static ConfigEntry<int> MinPenArea;
  internal static ConfigEntry<int> PenAreaPerSize;
  internal static ConfigEntry<int> HerdChance;
  internal static ConfigEntry<int> HerdMaxYoung;
  internal static ConfigEntry<int> HerdAreaLimit;
  internal static ConfigEntry<int> GrowSeconds;
  internal static ConfigEntry<int> WildAgainSeconds;
  internal static ConfigEntry<bool> TamingRules;
  internal static ConfigEntry<bool> HardTaming;
  internal static ConfigEntry<bool> Fear;
  internal static ConfigEntry<bool> HerdsOn;
  /// <summary>
  /// Master switch read by On(): when true, On returns false for every entry passed to it, whatever
  /// that entry's own value is.
  /// </summary>
  internal static ConfigEntry<bool> LeashOnly;
  internal static ConfigEntry<float> AdultSlower;
  internal static ConfigEntry<float> YoungFaster;
  internal static ConfigEntry<float> SlipBack;
  internal static ConfigEntry<float> ScareBack;
  internal static ConfigEntry<float> PitDepth;
  internal static ConfigEntry<string> Species;
  internal static ConfigEntry<string> HerdPairs;
  internal static ConfigEntry<Quality> RopeQuality;
  internal static ConfigEntry<int> RopeDistance;
  internal static ConfigEntry<bool> ShowRope;
  internal static ConfigEntry<bool> HelpInFight;
  internal static ConfigEntry<bool> Portals;
  internal static ConfigEntry<bool> AnyPiece;
  internal static ConfigEntry<bool> ShowOnMap;
  internal static ConfigEntry<bool> RememberPets;
  internal static ConfigEntry<bool> WhistleSound;
  internal static ConfigEntry<bool> DebugLog;
  internal static ConfigEntry<int> DefaultLength;
  internal static ConfigEntry<int> MinLength;
  internal static ConfigEntry<int> PlayerHold;
  internal static ConfigEntry<int> PenRadius;
  internal static ConfigEntry<int> LassoRange;
  internal static ConfigEntry<int> LassoChance;
  internal static ConfigEntry<int> LassoMaxHealth;
  internal static ConfigEntry<float> CartLoadPerHealth;
  internal static ConfigEntry<KeyCode> LeashKey;
  internal static ConfigEntry<KeyCode> MenuKey;
  internal static ConfigEntry<KeyCode> MenuModifier;
  internal static ConfigEntry<KeyCode> ShorterKey;
  internal static ConfigEntry<KeyCode> LongerKey;
  internal static ConfigEntry<KeyCode> CommandKey;
  internal static ConfigEntry<KeyCode> BaitKey;
  internal static ConfigEntry<string> LassoCreatures;
  internal static ConfigEntry<string> LassoUpgrade;
  internal static ConfigEntry<string> FeederRecipe;
  /// <summary>
  /// Rewritten on every Update by Keys, starting from null, and read in OnGUI. A null value means
  /// no hint is drawn this frame, so a hint lasts only while the condition that set it holds.
  /// </summary>
  static string hint;
  /// <summary>
  /// Built lazily inside OnGUI, because GUI.skin can only be read during a GUI call and not in
  /// Awake.
  /// </summary>
  static GUIStyle hintStyle;

  /// <summary>
  /// Enumerable.Range(1, 40) gives the whole metres 1 through 40 inclusive. These are the lengths
  /// offered by every length entry, including the per-kind MaxLength entries.
  /// </summary>
  static readonly int[] Lengths = Enumerable.Range(1, 40).ToArray();
  /// <summary>
  /// The fixed choices below are shared by several entries as their AcceptableValueList, so editing
  /// one array changes the choices of all entries built from it.
  /// </summary>
  static readonly int[] Levels = { 1, 2, 3, 4, 5 };
  static readonly int[] Percents = { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
  static readonly int[] Strengths = { 50, 100, 150, 200, 250, 300, 400, 500, 600, 800, 900, 1000, 1500, 2000, 3000, 4000, 6000, 10000 };
  static readonly int[] Durabilities = { 20, 40, 60, 80, 100, 150, 200, 300, 400, 600, 1000 };
  /// <summary>
  /// Player hold strengths. 0 is the lowest choice and 100000 the highest, compared against animal
  /// health per the entry's description.
  /// </summary>
  static readonly int[] Holds = { 0, 100, 200, 300, 400, 500, 600, 800, 1000, 100000 };
  static readonly int[] Radii = { 4, 6, 8, 10, 12, 15, 20, 25, 30 };
  static readonly int[] Ranges = { 6, 8, 10, 12, 15, 20 };
  static readonly float[] LoadFactors = { 0.1f, 0.2f, 0.3f, 0.5f, 0.75f, 1f, 1.5f, 2f };
  /// <summary>
  /// These six arrays hold one entry per leash kind. The accessors below index them with (int)
  /// Kind, so each Kind value must be 0–3 and follow the binding order in Awake: Rope, Strap,
  /// Chain, Lasso.
  /// </summary>
  static readonly ConfigEntry<int>[] maxLength = new ConfigEntry<int>[4];
  static readonly ConfigEntry<int>[] strength = new ConfigEntry<int>[4];
  static readonly ConfigEntry<int>[] durability = new ConfigEntry<int>[4];
  static readonly ConfigEntry<int>[] level = new ConfigEntry<int>[4];
  static readonly ConfigEntry<string>[] recipe = new ConfigEntry<string>[4];
  static readonly ConfigEntry<string>[] station = new ConfigEntry<string>[4];
  /// <summary>
  /// Reused buffer of six planes. LateUpdate fills it in place every frame rather than allocating a
  /// new frustum array.
  /// </summary>
  static readonly Plane[] planes = new Plane[6];
  /// <summary>
  /// Cache of PostLike's shape verdict, keyed by prefab name, so collider sizes are measured once
  /// per prefab. It is filled only after the AnyPiece shortcut, so the stored value never depends
  /// on AnyPiece.
  /// </summary>
  static readonly Dictionary<string, bool> postLike = new Dictionary<string, bool>();

  /// <summary>
  /// Rope rendering quality. The numeric values are explicit, so casts to int give 0, 1 and 2.
  /// </summary>
  internal enum Quality {
    Low = 0,
    Medium = 1,
    High = 2,
  }

  /// <summary>
  /// Feature gate. For example, TraitsOn = true with LeashOnly = false gives true, and the same
  /// entry with LeashOnly = true gives false.
  /// </summary>
  internal static bool On(ConfigEntry<bool> entry) { return entry.Value && !LeashOnly.Value; }
  /// <summary>
  /// Each accessor casts the kind to an index into the arrays filled in the Awake loop. For
  /// example, the third kind (index 2) reads the Chain section entries.
  /// </summary>
  internal static ConfigEntry<int> MaxLengthOf(Kind kind) { return maxLength[(int) kind]; }
  internal static ConfigEntry<int> StrengthOf(Kind kind) { return strength[(int) kind]; }
  internal static int Durability(Kind kind) { return durability[(int) kind].Value; }
  internal static ConfigEntry<string> RecipeOf(Kind kind) { return recipe[(int) kind]; }
  internal static ConfigEntry<string> StationOf(Kind kind) { return station[(int) kind]; }
  internal static ConfigEntry<int> LevelOf(Kind kind) { return level[(int) kind]; }

  /// <summary>
  /// Binds all entries before the Harmony patches are applied, so patched game methods that run
  /// afterwards find every static entry set. Bait, Troughs and Riding bind their own sections on
  /// the same ConfigFile partway through.
  /// </summary>
  void Awake() {
    log = Logger;
    Instance = this;
    // Bound first of all.
    LeashOnly = Config.Bind("General", "LeashOnly", false, "Только поводки: поводки, верёвка, команды, привязь, телега, буксир, лассо и окно остаются; приручение мода, приманки, навык, страх, стада и разведение, наследование, новые виды, сёдла, загоны и кормушки выключены (для игры с другими модами на приручение и разведение). Рецепты, корыта, новые виды и разведение: после перезапуска игры.");
    // LeashKey and MenuKey both default to L. Keys tells them apart by the modifier: Shift+L opens
    // the window, and L without Shift acts on the hovered target.
    LeashKey = Config.Bind("Keys", "LeashKey", KeyCode.L, "Наведи на прирученного зверя: пристегнуть или снять поводок; на привязанного — забрать с привязи; на столб, балку, кормушку или корабль — привязать всех, кого ведёшь; на телегу — запрячь или выпрячь; на дикого зверя с лассо в сумке — набросить лассо.");
    MenuKey = Config.Bind("Keys", "WindowKey", KeyCode.L, "Окно поводков (вместе с WindowModifier): длина ‹ ›, команды, звери на карте, галочки.");
    MenuModifier = Config.Bind("Keys", "WindowModifier", KeyCode.LeftShift, "Клавиша-модификатор окна (None — без неё).");
    ShorterKey = Config.Bind("Keys", "ShorterKey", KeyCode.LeftBracket, "Укоротить все поводки на 1 м.");
    LongerKey = Config.Bind("Keys", "LongerKey", KeyCode.RightBracket, "Удлинить все поводки на 1 м.");
    CommandKey = Config.Bind("Keys", "CommandKey", KeyCode.G, "Команды: держать и крутить колесо — выбрать (рядом, стоять, охраняй место, атакуй цель, ко мне), отпустить — отдать. None — только из окна.");
    DefaultLength = Config.Bind("Leash", "DefaultLength", 6, new ConfigDescription("Длина нового поводка, м.", new AcceptableValueList<int>(Lengths)));
    MinLength = Config.Bind("Leash", "MinLength", 2, new ConfigDescription("Самый короткий поводок, м.", new AcceptableValueList<int>(Lengths)));
    HelpInFight = Config.Bind("Leash", "HelpInFight", true, "Звери на поводке бросаются на того, кого бьёшь ты и кто бьёт тебя (если он в пределах поводка).");
    Portals = Config.Bind("Leash", "ThroughPortals", true, "Звери на поводке проходят через порталы вместе с игроком.");
    AnyPiece = Config.Bind("Leash", "TieToAnyPiece", false, "Привязывать к любой постройке, а не только к столбам и балкам.");
    ShowRope = Config.Bind("Leash", "ShowRope", true, "Показывать верёвку поводка.");
    ShowCollar = Config.Bind("Rope", "Collar", false, "Кольцо-ошейник на шее зверя. Выключено (по умолчанию) — верёвка идёт прямо от шеи.");
    RopePhysics = Config.Bind("Rope", "Physics", true, "Верёвка лежит на земле и обходит камни и постройки (своя лёгкая физика из 8–16 точек, считается в каждой игре сама). Выключено — простая провисающая кривая.");
    RopeQuality = Config.Bind("Rope", "Quality", Quality.High, "Качество верёвки: Low — 8 точек, 4 грани; Medium — 12 и 6; High — 16 и 8.");
    RopeDistance = Config.Bind("Rope", "DrawDistance", 80, new ConfigDescription("Дальше этого от камеры верёвка не рисуется и не считается, м. Ближе 25 м — каждый кадр, до 60 м — через кадр, дальше — раз в 4 кадра.", new AcceptableValueList<int>(30, 40, 60, 80, 100, 150, 200)));
    PlayerHold = Config.Bind("Leash", "PlayerHold", 300, new ConfigDescription("Насколько крепко игрок стоит на ногах: зверь сильнее этого (по здоровью) тащит игрока за собой. Больше — тащит реже.", new AcceptableValueList<int>(Holds)));
    WhistleSound = Config.Bind("Leash", "WhistleSound", true, "Звук свистка у команды «ко мне».");
    BaitKey = Config.Bind("Bait", "ThrowKey", KeyCode.None, "Старый способ: держать клавишу — выбрать любую еду колесом и прицелиться, отпустить — бросить (и обычную еду). По умолчанию выключено (None): приманку берут в руку с панели и бросают колёсиком (СКМ), ЛКМ кладёт её перед собой.");
    BaitRadius = Config.Bind("Bait", "Radius", 30, new ConfigDescription("С какого расстояния зверь замечает брошенную приманку, м (лежащую еду игра ищет только в 5 м).", new AcceptableValueList<int>(10, 15, 20, 25, 30, 40, 50, 60)));
    BaitSpeed = Config.Bind("Bait", "ThrowSpeed", 18, new ConfigDescription("Скорость броска, м/с (18 — около 20 м по ровному при взгляде прямо).", new AcceptableValueList<int>(8, 10, 12, 14, 16, 18, 20, 24)));
    OrdinaryFoodLures = Config.Bind("Bait", "OrdinaryFoodLures", true, "Обычная еда тоже приманивает (без успокоения).");
    CalmSeconds = Config.Bind("Bait", "CalmSeconds", 300, new ConfigDescription("Сколько секунд зверь, съевший особую приманку, не нападает, не убегает и не рвётся с поводка.", new AcceptableValueList<int>(15, 30, 45, 60, 90, 120, 180, 300)));
    CalmCapTimes = Config.Bind("Bait", "HandFeedCalmCap", 3, new ConfigDescription("Кормление из рук (приманка в руке, ЛКМ или E по зверю рядом) продлевает успокоение на CalmSeconds, но не дольше, чем на столько CalmSeconds вперёд.", new AcceptableValueList<int>(1, 2, 3, 4, 5, 6, 8, 10)));
    CalmMaxHealth = Config.Bind("Bait", "CalmMaxHealth", 1500, new ConfigDescription("Сила приманки: успокаивает зверей не сильнее этого (макс. здоровье); сильнее — только приманивает.", new AcceptableValueList<int>(Strengths)));
    CalmBosses = Config.Bind("Bait", "CalmBosses", false, "Успокаивать и боссов (по умолчанию нет). Неприручаемых — никогда: их приманка только приманивает.");
    Bait.Bind(Config);
    Troughs.Bind(Config);
    Riding.Bind(Config);
    HusbandryOn = Config.Bind("Taming", "HusbandrySkill", true, "Навык «Животноводство»: растёт от приручения; с 25 видно время до приручения и часть еды зверя, с 50 — вся еда и приручение на 10 % быстрее, с 75 — на 25 %.");
    Husbandry50 = Config.Bind("Taming", "HusbandryBonus50", 10, new ConfigDescription("Навык «Животноводство» с 50: приручение быстрее на столько %.", new AcceptableValueList<int>(0, 5, 10, 15, 20, 25, 30)));
    Husbandry75 = Config.Bind("Taming", "HusbandryBonus75", 25, new ConfigDescription("Навык «Животноводство» с 75: приручение быстрее на столько %.", new AcceptableValueList<int>(0, 10, 15, 20, 25, 30, 40, 50)));
    HandFeedOn = Config.Bind("HandFeed", "Enabled", true, "Кормление с рук: наведи на зверя рядом и нажми цифру ячейки с едой (как подношение на алтарь). Подходящая еда кормит, снижает голод и продлевает успокоение; неподходящая — зверя тошнит или он пугается и отбегает.");
    HandFoods = Config.Bind("HandFeed", "Foods", "Boar:Carrot|Turnip|Onion|Raspberry|Blueberries|Mushroom|Bread|CarrotSoup|TurnipStew,Wolf:CookedMeat|CookedDeerMeat|CookedWolfMeat|CookedChickenMeat|CookedHareMeat|Sausages|BoarJerky,Lox:Cloudberry|Barley|Flax|Carrot|Turnip|Onion|Bread,Hen:Barley|Flax|Carrot|Turnip|Onion|Raspberry|Blueberries|Bread,Asksvin:Vineberry|Fiddleheadfern|MushroomBlue|CookedAsksvinMeat,Deer:Carrot|Turnip|Onion|Barley|Raspberry|Blueberries|Bread,Hare:Carrot|Turnip|Onion|Barley|Raspberry|Bread,Neck:FishCooked|NeckTailGrilled|Mushroom,Bjorn:CookedMeat|CookedDeerMeat|FishCooked|Honey|QueensJam|Sausages|Raspberry|Blueberries|Bread,Unbjorn:CookedMeat|CookedLoxMeat|FishCooked|Honey|QueensJam|Sausages|Cloudberry|Bread,Moose:Barley|Flax|Cloudberry|Carrot|Turnip|Bread,Seal:FishCooked,Wolf:BjornMeat|CookedBjornMeat", "Еда игрока, которую зверь ест с рук сверх своей: «Вид:еда|еда» через запятую (имена префабов; детёныш ест по виду взрослого).");
    // A config still holding exactly this list is overwritten with the default, which is the same
    // list followed by the extra ",Wolf:BjornMeat|CookedBjornMeat" entry. Any other edited value
    // is kept as it is.
    if (HandFoods.Value == "Boar:Carrot|Turnip|Onion|Raspberry|Blueberries|Mushroom|Bread|CarrotSoup|TurnipStew,Wolf:CookedMeat|CookedDeerMeat|CookedWolfMeat|CookedChickenMeat|CookedHareMeat|Sausages|BoarJerky,Lox:Cloudberry|Barley|Flax|Carrot|Turnip|Onion|Bread,Hen:Barley|Flax|Carrot|Turnip|Onion|Raspberry|Blueberries|Bread,Asksvin:Vineberry|Fiddleheadfern|MushroomBlue|CookedAsksvinMeat,Deer:Carrot|Turnip|Onion|Barley|Raspberry|Blueberries|Bread,Hare:Carrot|Turnip|Onion|Barley|Raspberry|Bread,Neck:FishCooked|NeckTailGrilled|Mushroom,Bjorn:CookedMeat|CookedDeerMeat|FishCooked|Honey|QueensJam|Sausages|Raspberry|Blueberries|Bread,Unbjorn:CookedMeat|CookedLoxMeat|FishCooked|Honey|QueensJam|Sausages|Cloudberry|Bread,Moose:Barley|Flax|Cloudberry|Carrot|Turnip|Bread,Seal:FishCooked")
      HandFoods.Value = (string) HandFoods.DefaultValue;
    // Runs only when the value changes while the game is running, not on the first load.
    HandFoods.SettingChanged += (sender, args) => Feeding.Clear();
    HandFeedHungerCut = Config.Bind("HandFeed", "HungerCut", 1800, new ConfigDescription("На сколько секунд кормёжка уменьшает накопленный голод зверя.", new AcceptableValueList<int>(300, 600, 900, 1200, 1800, 3600, 7200)));
    WrongFoodScare = Config.Bind("HandFeed", "WrongFoodScareChance", 50, new ConfigDescription("Неподходящая еда: шанс, % что зверь испугается и отбежит; иначе его стошнит.", new AcceptableValueList<int>(0, 25, 50, 75, 100)));
    ScareSeconds = Config.Bind("HandFeed", "ScareSeconds", 8, new ConfigDescription("Сколько секунд испуганный зверь отбегает.", new AcceptableValueList<int>(3, 5, 8, 12, 20)));
    PensOn = Config.Bind("Pens", "Enabled", true, "Загон по забору: замкнутые забор или стены из построек вокруг кормушки — загон (без страха взаперти, кормушка кормит только свой загон).");
    PenMaxSize = Config.Bind("Pens", "MaxSize", 24f, new ConfigDescription("Самый большой загон в поперечнике, м (больше — не загон).", new AcceptableValueList<float>(12f, 16f, 24f, 32f, 48f)));
    PenCell = Config.Bind("Pens", "Cell", 0.5f, new ConfigDescription("Шаг проверки забора, м (меньше — точнее, дороже).", new AcceptableValueList<float>(0.35f, 0.5f, 0.75f, 1f)));
    ShowNames = Config.Bind("Map", "ShowNames", true, "Клички своих зверей над ними (кличка — из окна поводков кнопкой «Имя» или переименованием игры).");
    NameDistance = Config.Bind("Map", "NameDistance", 30, new ConfigDescription("С какого расстояния видна кличка над зверем, м.", new AcceptableValueList<int>(10, 20, 30, 40, 60)));
    TraitsOn = Config.Bind("Traits", "Enabled", true, "Наследование: размер, сила (здоровье и урон), оттенок и редкий окрас у приручаемых зверей; у детёнышей — от родителей.");
    TraitSpread = Config.Bind("Traits", "Spread", 0.06f, new ConfigDescription("Разброс размера и силы от родителей (доля).", new AcceptableValueList<float>(0f, 0.03f, 0.06f, 0.1f, 0.15f)));
    RareCoat = Config.Bind("Traits", "RareCoatChance", 2, new ConfigDescription("Шанс, % что у детёныша появится редкий окрас (белый, чёрный, рыжий, пятнистый), если у родителей его нет.", new AcceptableValueList<int>(0, 1, 2, 3, 5, 10, 20)));
    WildRareCoat = Config.Bind("Traits", "WildRareCoatChance", 1, new ConfigDescription("Шанс редкого окраса у дикого зверя, %.", new AcceptableValueList<int>(0, 1, 2, 3, 5, 10)));
    CoatInherit = Config.Bind("Traits", "CoatInheritChance", 60, new ConfigDescription("Шанс, % что редкий окрас родителя передастся (если он у обоих — ещё +35).", new AcceptableValueList<int>(25, 40, 50, 60, 75, 90, 100)));
    WeakYoung = Config.Bind("Traits", "WeakYoungChance", 10, new ConfigDescription("Шанс, % что детёныш выйдет слабее родителей (по силе, размеру, скорости отдельно); в остальных случаях он такой же или сильнее.", new AcceptableValueList<int>(0, 5, 10, 15, 20, 25, 35, 50)));
    HungerWeakPerHour = Config.Bind("Traits", "HungerWeakPerHour", 10, new ConfigDescription("На сколько %, растёт шанс слабого детёныша за каждый час, что мать была голодна; детёныш, голодавший пока рос, тоже выходит слабее.", new AcceptableValueList<int>(0, 5, 10, 15, 20, 30)));
    HungerWeakMax = Config.Bind("Traits", "HungerWeakMax", 50, new ConfigDescription("Шанс слабого детёныша от голода не выше этого, %.", new AcceptableValueList<int>(10, 20, 30, 40, 50, 60, 75, 90)));
    TemperChange = Config.Bind("Traits", "TemperChangeChance", 10, new ConfigDescription("Шанс, % что характер детёныша будет не как у родителей (спокойный, пугливый, задиристый).", new AcceptableValueList<int>(0, 5, 10, 15, 20, 30, 50)));
    PickyStrong = Config.Bind("Traits", "PickyStrong", true, "Сильные звери разборчивы: чем сильнее зверь своего вида, тем меньше еды из списка вида он ест (у сильнейших около трети, хотя бы одна); набор свой у каждой породы.");
    WildLimit = Config.Bind("Traits", "WildLimit", 0.1f, new ConfigDescription("Дикие звери не сильнее и не слабее этого от обычного (доля): очень сильных, крупных, быстрых и очень слабых только выводят.", new AcceptableValueList<float>(0.06f, 0.08f, 0.1f, 0.12f, 0.15f)));
    LootBySize = Config.Bind("Traits", "LootBySize", true, "Добыча с убитого зверя по его массе: количество × размер³ (крупный ×1,25 — почти вдвое больше мяса и шкур, мелкий — меньше). Разводи крупных на убой.");
    FoodTiers = Config.Bind("Traits", "FoodTiers", "1:RawMeat|DeerMeat|NeckTail|Raspberry|Mushroom|Dandelion|Honey|Fish1|CookedMeat|CookedDeerMeat|NeckTailGrilled|FishCooked|BoarJerky,2:Blueberries|Carrot|MushroomYellow|Fish2|BjornMeat|CookedBjornMeat|CarrotSoup|QueensJam|Thistle,3:Turnip|Fish5|Entrails|Sausages|TurnipStew|SerpentMeat|Fish3,4:WolfMeat|CookedWolfMeat|Onion|Fish4_cave|FreezeGland,5:LoxMeat|CookedLoxMeat|Barley|Flax|Cloudberry|Bread|ChickenMeat|CookedChickenMeat|Fish6|Fish7|Fish8,6:BugMeat|CookedBugMeat|HareMeat|CookedHareMeat|MushroomMagecap|MushroomJotunPuffs|Fish9|Fish12,7:AsksvinMeat|CookedAsksvinMeat|VoltureMeat|CookedVoltureMeat|Vineberry|Fiddleheadfern|BoneMawSerpentMeat|Fish11|MushroomSmokePuff,8:Fish10", "Уровень еды по биомам (1 Луга … 8 Глубокий север): «уровень:еда|еда» через запятую (имена префабов). Разборчивый сильный зверь оставляет еду высших уровней; не указанная еда считается по сытости для игрока.");
    FoodTiers.SettingChanged += (sender, args) => Traits.ClearTiers();
    GoodFood = Config.Bind("Traits", "GoodFoodBoost", 50, new ConfigDescription("Насколько хороший корм матери (уровень её еды против худшей и лучшей еды вида) делает детёнышей сильнее, % от полной силы: реже слабые, чаще сильнее.", new AcceptableValueList<int>(0, 25, 50, 75, 100)));
    BreedsOn = Config.Bind("Breeds", "Enabled", true, "Названные породы: порода — это вид, окрас и сила, размер, скорость в шаге Step; игрок называет её со зверя (клавиша NameKey при наведении), и все звери с такими признаками, дикие и приручённые, зовутся этой породой. Реестр один на мир, хранит хост.");
    BreedStep = Config.Bind("Breeds", "ClassStep", 0.04f, new ConfigDescription("Классы признаков (сила, размер, прыть): средний — в пределах шага от обычного, низкий / высокий — дальше, очень низкий / очень высокий — от трёх шагов (их только выводят). Порода — вид, окрас и классы.", new AcceptableValueList<float>(0.03f, 0.04f, 0.05f, 0.06f, 0.08f)));
    BreedKey = Config.Bind("Keys", "BreedNameKey", KeyCode.K, "Наведи на зверя: дать имя его породе (окно ввода игры; пустое имя снимает). Переименовать может назвавший или админ.");
    RidingOn = Config.Bind("Riding", "Enabled", true, "Седло для новых видов (медведи, олень): копия седла локса под размер зверя.");
    Mounts = Config.Bind("Riding", "Mounts", "Bjorn,Unbjorn,Deer", "Кого можно оседлать (имена префабов; медведи — медвежье седло, остальные — оленье). Волка можно добавить (Wolf), кабан слишком мал.");
    RavenHints = Config.Bind("Leash", "RavenHints", true, "Ворон Хугин один раз объясняет поводок, лассо и приманку, когда они впервые появляются в сумке.");
    // Choice lists for the float taming and fear entries bound just below. They are local because
    // no other member uses them.
    float[] slower = { 1f, 1.25f, 1.5f, 2f, 3f };
    float[] faster = { 1f, 2f, 4f, 6f, 10f };
    float[] slip = { 0f, 0.5f, 1f, 2f, 3f };
    float[] scare = { 0f, 3f, 6f, 10f, 20f };
    float[] pit = { 0f, 1.5f, 2f, 2.5f, 3f, 4f };
    TamingRules = Config.Bind("Taming", "Enabled", true, "Правила приручения мода (и для приручения без поводка, по правилам игры): взрослые труднее, детёныши легче, страх взаперти. Выключено — как в игре.");
    HardTaming = Config.Bind("Taming", "HardAdults", true, "Взрослый зверь приручается только успокоенный особой приманкой; обычная еда кормит, но не успокаивает, и прогресс без спокойствия понемногу откатывается.");
    AdultSlower = Config.Bind("Taming", "AdultSlower", 1.5f, new ConfigDescription("Во сколько раз дольше приручается успокоенный взрослый, чем в игре.", new AcceptableValueList<float>(slower)));
    YoungFaster = Config.Bind("Taming", "YoungFaster", 6f, new ConfigDescription("Во сколько раз быстрее приручается детёныш (ему спокойствие не нужно).", new AcceptableValueList<float>(faster)));
    SlipBack = Config.Bind("Taming", "SlipBack", 1f, new ConfigDescription("На сколько секунд откатывается приручение взрослого без спокойствия за шаг игры (3 с).", new AcceptableValueList<float>(slip)));
    ScareBack = Config.Bind("Taming", "ScareBack", 6f, new ConfigDescription("На сколько секунд откатывается за 3 с испуга: удар, враг рядом (зверь встревожен), страх взаперти.", new AcceptableValueList<float>(scare)));
    Fear = Config.Bind("Fear", "Enabled", true, "Страх взаперти: дикий зверь в яме или в тесной коробке из построек паникует и не приручается (ни едой, ни приманкой). Зверь на поводке не боится.");
    FearCheckSeconds = Config.Bind("Fear", "CheckSeconds", 4, new ConfigDescription("Как часто проверять, не заперт ли зверь, с.", new AcceptableValueList<int>(2, 3, 4, 6, 8, 10)));
    MinPenArea = Config.Bind("Fear", "MinArea", 9, new ConfigDescription("Меньше этой площади (м²) — заперт для любого зверя.", new AcceptableValueList<int>(4, 6, 9, 12, 16, 25, 36)));
    PenAreaPerSize = Config.Bind("Fear", "AreaPerSize", 6, new ConfigDescription("Сколько своих «площадей тела» нужно зверю, чтобы не бояться: локсу (2 м в поперечнике × 1,5) — около 54 м², кабану — минимум MinArea.", new AcceptableValueList<int>(2, 3, 4, 6, 8, 10, 15)));
    PitDepth = Config.Bind("Fear", "PitDepth", 2.5f, new ConfigDescription("Яма: земля вокруг выше ног зверя на столько метров (0 — не проверять).", new AcceptableValueList<float>(pit)));
    Species = Config.Bind("Taming", "Species", "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,Bjorn:Honey|Raspberry|Blueberries|Cloudberry|Mushroom|MushroomYellow|RawMeat|DeerMeat|NeckTail|HareMeat|ChickenMeat|WolfMeat|Fish1|Fish2|Fish3|Fish5:2400,Unbjorn:Cloudberry|Honey|Blueberries|Raspberry|MushroomYellow|LoxMeat|RawMeat|DeerMeat|WolfMeat|HareMeat|ChickenMeat|BugMeat|NeckTail|Fish1|Fish2|Fish6:3000,Seal:Fish1|Fish2|Fish3|Fish4_cave|Fish5|Fish6|Fish7|Fish8|Fish9|Fish10|Fish11|Fish12|FishRaw|SerpentMeat:1800", "Кого ещё можно приручить: «Префаб:еда|еда:секунды» через запятую. Только тем, у кого приручения ещё нет (чужие моды не перебиваются). Враждебных монстров сюда лучше не ставить.");
    // A stored Species value found in LeashMath.OldSpecies is replaced with the current default.
    // Any value not in that array, including a user's own list, is left alone.
    if (Array.IndexOf(LeashMath.OldSpecies, Species.Value) >= 0)
      Species.Value = (string) Species.DefaultValue;
    HerdsOn = Config.Bind("Herds", "Enabled", true, "Дикие стада с детёнышами.");
    HerdPairs = Config.Bind("Herds", "Young", "Boar:Boar_piggy,Wolf:Wolf_cub,Lox:Lox_Calf,Asksvin:Asksvin_hatchling,Hen:Chicken,Deer:young,Hare:young,Neck:young,Bjorn:young,Unbjorn:young,Moose:Moose_calf,Seal:Seal_Pup", "«Взрослый:детёныш» через запятую; young — уменьшенная копия взрослого (если у вида нет своего детёныша).");
    // Same rule as for Species: only exact matches in LeashMath.OldHerdPairs are reset.
    if (Array.IndexOf(LeashMath.OldHerdPairs, HerdPairs.Value) >= 0)
      HerdPairs.Value = (string) HerdPairs.DefaultValue;
    HerdChance = Config.Bind("Herds", "Chance", 25, new ConfigDescription("Шанс, что с появившимся взрослым придут детёныши, %.", new AcceptableValueList<int>(0, 5, 10, 15, 25, 35, 50, 75, 100)));
    HerdMaxYoung = Config.Bind("Herds", "MaxYoung", 2, new ConfigDescription("Сколько детёнышей самое большее при одном взрослом.", new AcceptableValueList<int>(1, 2, 3, 4)));
    HerdAreaLimit = Config.Bind("Herds", "AreaLimit", 4, new ConfigDescription("Больше стольких диких детёнышей в 64 м не появляется (нагрузка).", new AcceptableValueList<int>(1, 2, 3, 4, 6, 8, 12)));
    GrowSeconds = Config.Bind("Herds", "GrowSeconds", 3000, new ConfigDescription("Сколько растёт детёныш-копия до взрослого, с (свои детёныши игры растут как в игре).", new AcceptableValueList<int>(600, 1200, 1800, 3000, 4800, 7200)));
    WildAgainSeconds = Config.Bind("Herds", "WildAgainSeconds", 1200, new ConfigDescription("Выращиваемый детёныш дичает, если голодает дольше этого сверх своего времени сытости, с (0 — никогда).", new AcceptableValueList<int>(0, 300, 600, 1200, 1800, 3600)));
    // These five parallel arrays are indexed by kind. Each defaults row reads {MaxLength m,
    // Strength health, Durability, StationLevel}. For example, Chain (i = 2) gets 24 m, 4000, 400
    // and level 1 at the forge, built from Iron:3.
    string[] sections = { "Rope", "Strap", "Chain", "Lasso" };
    int[][] defaults = { new[] { 12, 250, 100, 1 }, new[] { 16, 900, 200, 2 }, new[] { 24, 4000, 400, 1 }, new[] { 14, 150, 60, 1 } };
    string[] ingredients = { "LeatherScraps:5,Resin:1", "TrollHide:3,LeatherScraps:2", "Iron:3", "LeatherScraps:6,Resin:2" };
    string[] stations = { "piece_workbench", "piece_workbench", "forge", "piece_workbench" };
    string[] titles = { "верёвка из кожи", "ремень из шкуры тролля", "железная цепь", "лассо" };
    // Fills the per-kind arrays at index i, so the section order here fixes which Kind each
    // accessor returns.
    for (int i = 0; i < 4; i++) {
      string section = sections[i];
      maxLength[i] = Config.Bind(section, "MaxLength", defaults[i][0], new ConfigDescription("Самая большая длина (" + titles[i] + "), м.", new AcceptableValueList<int>(Lengths)));
      strength[i] = Config.Bind(section, "Strength", defaults[i][1], new ConfigDescription("Какого зверя держит без износа (" + titles[i] + "): до этого максимального здоровья. Сильнее — поводок быстро изнашивается и рвётся.", new AcceptableValueList<int>(Strengths)));
      durability[i] = Config.Bind(section, "Durability", defaults[i][2], new ConfigDescription("Прочность предмета (" + titles[i] + "); чинится на станции, где делается. Действует на новые предметы.", new AcceptableValueList<int>(Durabilities)));
      recipe[i] = Config.Bind(section, "Ingredients", ingredients[i], "Из чего делается: «Предмет:количество» через запятую (имена префабов игры).");
      station[i] = Config.Bind(section, "Station", stations[i], "Где делается (имя префаба станции; пусто — руками).");
      level[i] = Config.Bind(section, "StationLevel", defaults[i][3], new ConfigDescription("Нужный уровень станции.", new AcceptableValueList<int>(Levels)));
      // Changes to ingredients, station or station level re-register items through
      // Item.Register(ObjectDB.instance) while the game runs. MaxLength, Strength and Durability
      // have no such handler.
      recipe[i].SettingChanged += (sender, args) => Item.Register(ObjectDB.instance);
      station[i].SettingChanged += (sender, args) => Item.Register(ObjectDB.instance);
      level[i].SettingChanged += (sender, args) => Item.Register(ObjectDB.instance);
    }
    LassoRange = Config.Bind("Lasso", "Range", 12, new ConfigDescription("Дальность броска, м.", new AcceptableValueList<int>(Ranges)));
    LassoChance = Config.Bind("Lasso", "BestChance", 80, new ConfigDescription("Шанс попасть вплотную, %. Дальше и по бегущему — меньше.", new AcceptableValueList<int>(Percents)));
    LassoMaxHealth = Config.Bind("Lasso", "MaxHealth", 300, new ConfigDescription("Самый сильный зверь, которого можно поймать лассо 1-го уровня (максимальное здоровье); улучшенное ловит в 2, 3,5 и 5 раз крупнее.", new AcceptableValueList<int>(Strengths)));
    LassoCreatures = Config.Bind("Lasso", "Creatures", "Boar,Boar_piggy,Deer,Hen,Chicken,Neck,Wolf_cub,Lox_Calf,Hare,Asksvin_hatchling,Moose_calf,Seal_Pup,Seal", "Кого ловит лассо: имена префабов через запятую, * — любого (с учётом MaxHealth).");
    // A stored creature list exactly equal to this shorter string is replaced by the default,
    // which adds Moose_calf, Seal_Pup and Seal. Any other list is kept.
    if (LassoCreatures.Value == "Boar,Boar_piggy,Deer,Hen,Chicken,Neck,Wolf_cub,Lox_Calf,Hare,Asksvin_hatchling")
      LassoCreatures.Value = (string) LassoCreatures.DefaultValue;
    LassoUpgrade = Config.Bind("Lasso", "UpgradeIngredients", "TrollHide:3,LeatherScraps:2|LoxPelt:3|ScaleHide:4", "Улучшение лассо на станции, каждый уровень своими шкурами: «уровень 2 | уровень 3 | уровень 4», в каждом «Предмет:количество» через запятую (последний: чешуйчатая шкура туманного зайца). Уровни 2, 3, 4 держат в 2, 3,5 и 5 раз сильнее и ловят зверя во столько же раз крупнее (MaxHealth), прочность растёт на половину.");
    // Upgrade ingredients, like the recipes above, trigger re-registration of items when edited.
    LassoUpgrade.SettingChanged += (sender, args) => Item.Register(ObjectDB.instance);
    CartLoadPerHealth = Config.Bind("Cart", "LoadPerHealth", 0.5f, new ConfigDescription("Сколько кг телеги тянет зверь без замедления на единицу его здоровья (плюс 20 кг): локс (1000) — 520 кг, кабан (10) — 25 кг. Втрое больше — стоит.", new AcceptableValueList<float>(LoadFactors)));
    FeederRecipe = Config.Bind("Feeder", "Ingredients", "Wood:10,LeatherScraps:2", "Из чего строится коновязь с кормушкой (на верстаке).");
    PenRadius = Config.Bind("Feeder", "PenRadius", 10, new ConfigDescription("Радиус загона вокруг кормушки, м: приручённые звери в нём едят из неё сами.", new AcceptableValueList<int>(Radii)));
    FeederRecipe.SettingChanged += (sender, args) => Item.Register(ObjectDB.instance);
    ShowOnMap = Config.Bind("Map", "ShowPets", true, "Значки своих зверей на карте и мини-карте.");
    RememberPets = Config.Bind("Map", "RememberPets", true, "Помнить всех, кого ты водил на поводке, и их последнюю известную точку (в профиле персонажа).");
    DebugLog = Config.Bind("Advanced", "DebugLog", false, "Подробности в журнал.");
    // Passes null as the language when Localization.instance does not exist yet, because of the
    // null-conditional call.
    ConfigText.Apply(Config, Localization.instance?.GetSelectedLanguage());
    // Patches every Harmony-annotated class in this assembly under the Guid id. Entries are all
    // bound by this point.
    new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    // Item.Words needs a live Localization instance, so it is skipped when there is none yet.
    if (Localization.instance != null)
      Item.Words(Localization.instance, Localization.instance.GetSelectedLanguage());
    Log("Leash 1.4.2");
  }

  /// <summary>
  /// Input is read once per rendered frame. A thrown exception is logged as a warning with its full
  /// text, and the next frame tries again.
  /// </summary>
  void Update() {
    try {
      Keys();
    } catch (Exception e) {
      Warn("keys: " + e);
    }
  }

  /// <summary>
  /// Leash simulation uses the fixed physics step. Time.fixedDeltaTime is passed so Tick works in
  /// seconds per step.
  /// </summary>
  void FixedUpdate() {
    try {
      Leash.Tick(Time.fixedDeltaTime);
    } catch (Exception e) {
      Warn("tick: " + e);
    }
  }

  /// <summary>
  /// Ropes are drawn after every Update for the frame has run, so rope ends follow this frame's
  /// positions.
  /// </summary>
  void LateUpdate() {
    try {
      Camera camera = Camera.main;
      // Without a main camera the frustum stays null and the eye falls back to the world origin.
      // DrawRope still runs for every link with those values.
      Plane[] frustum = null;
      if (camera != null) {
        GeometryUtility.CalculateFrustumPlanes(camera, planes);
        frustum = planes;
      }
      Vector3 eye = camera != null ? camera.transform.position : Vector3.zero;
      // Each link in Link.All draws itself. The shared planes array is passed, not a copy, so it
      // is valid only during this loop.
      foreach (Link link in Link.All) link.DrawRope(frustum, eye);
    } catch (Exception e) {
      Warn("rope: " + e);
    }
  }

  /// <summary>
  /// Window and Names are drawn on every GUI event. The centre hint is shown only while the window
  /// is closed and a local player exists.
  /// </summary>
  void OnGUI() {
    try {
      Window.Draw();
      Names.Draw();
      if (!Window.Open && hint != null && Player.m_localPlayer != null) {
        if (hintStyle == null)
          hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter, richText = true };
        // Centred box 700 px wide, placed 40 px below the screen middle. For example, on 1920×1080
        // it is x = 610, y = 580, with a height of 30.
        Rect rect = new Rect(Screen.width / 2f - 350f, Screen.height / 2f + 40f, 700f, 30f);
        GUI.color = new Color(0f, 0f, 0f, 0.8f);
        // Drop shadow: the same text drawn 1 px down and right in 80 % black. Tags are stripped
        // first, because a color tag in the text would override GUI.color and paint the shadow
        // yellow.
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), StripColor(hint), hintStyle);
        // GUI.color is reset before the main label so the hint, and any later GUI drawing, is not
        // tinted black.
        GUI.color = Color.white;
        GUI.Label(rect, hint, hintStyle);
      }
    } catch (Exception e) {
      // Only the message is logged here, unlike the other callbacks, which log the whole
      // exception.
      Warn("gui: " + e.Message);
    }
  }

  /// <summary>
  /// Non-greedy match removes each &lt;...&gt; tag separately while keeping the text between them.
  /// For example, Hint("L") = "[&lt;color=yellow&gt;&lt;b&gt;L&lt;/b&gt;&lt;/color&gt;]" becomes
  /// "[L]".
  /// </summary>
  static string StripColor(string text) { return Regex.Replace(text, "<.*?>", ""); }

  /// <summary>
  /// Decides once per frame what the keys do, in a fixed order of priority. First come the window,
  /// input focus and the window toggle. Then come commands, bait, and the length keys. Last is the
  /// hover target: a creature, then a cart, then a ship or tie piece, and finally a lasso throw.
  /// Each earlier branch that handles input returns, so later branches never see the same press.
  /// </summary>
  void Keys() {
    hint = null;
    Player player = Player.m_localPlayer;
    // With no local player the window is closed, so it is not left open when a player appears
    // again.
    if (player == null) {
      Window.Open = false;
      return;
    }
    if (Window.Open) {
      // While the window is open, only the window key combination is handled. All other keys,
      // including LeashKey, are ignored.
      if (Pressed(MenuKey.Value, MenuModifier.Value)) Window.Open = false;
      return;
    }
    // When the player does not take input, any command wheel or bait aim in progress is reset, so
    // it does not stay active once input returns.
    if (!player.TakeInput()) {
      Commands.Reset();
      Bait.Reset();
      return;
    }
    if (Pressed(MenuKey.Value, MenuModifier.Value)) {
      Window.Toggle();
      return;
    }
    // A non-null command hint means the command key is in use, and it takes the whole frame.
    hint = Commands.Keys(player);
    if (hint != null) return;
    // The in-hand bait hint is kept as the frame's hint unless a later branch replaces it. While
    // aiming, nothing below runs.
    hint = Bait.Hand(player);
    if (Bait.Aiming) return;
    string baitHint = Bait.Keys(player);
    // If Bait.Keys returns a hint or the throw key is held, that hint (even null) replaces the
    // in-hand hint, and the frame ends there.
    if (baitHint != null || Bait.Held) {
      hint = baitHint;
      return;
    }
    // Read so that a MenuModifier+LeashKey press does not also count as a leash press. With
    // MenuModifier set to None, modifierHeld is always false.
    bool modifierHeld = MenuModifier.Value != KeyCode.None && ZInput.GetKey(MenuModifier.Value, false);
    // The length keys step all of the player's leashes by one metre. They work whatever the hover
    // target is and whether or not the modifier is held.
    if (ZInput.GetKeyDown(ShorterKey.Value, false)) Leash.StepAll(-1);
    if (ZInput.GetKeyDown(LongerKey.Value, false)) Leash.StepAll(1);
    bool pressed = !modifierHeld && ZInput.GetKeyDown(LeashKey.Value, false);
    Character creature = player.GetHoverCreature();
    Link link = creature != null ? creature.GetComponent<Link>() : null;
    // A wild creature held by the player's own lasso is ignored when it is farther than interact
    // reach plus its radius plus 1 m. For example, with reach R and radius 0.5 the cutoff is R +
    // 1.5 m, and beyond that the press falls through to the later branches.
    if (link != null && link.Mine && link.kind == Kind.Lasso && link.Wild && Vector3.Distance(player.transform.position, creature.transform.position) > player.m_maxInteractDistance + creature.GetRadius() + 1f)
      link = null;
    // Breeds.Key gets the first chance at a hovered creature. When it returns true, the leash key
    // is not checked this frame.
    if (link != null && Breeds.Key(player, link)) return;
    // A creature that can be leashed or is already the player's own takes the frame even without a
    // press. Hovering it therefore never reaches the cart, tie or lasso branches.
    if (link != null && (Leash.CanLeash(link) || link.Mine)) {
      if (pressed) Toggle(player, link, null);
      return;
    }
    GameObject hover = player.GetHoverObject();
    Vagon cart = hover != null ? hover.GetComponentInParent<Vagon>() : null;
    if (cart != null) {
      if (pressed) {
        // The hitched animal is found through the cart's stored id. If it is the player's own, the
        // press unhitches it. Otherwise the press hitches, whether no animal was found or it
        // belongs to someone else.
        Link horse = ZNetScene.instance.FindInstance(Cart.HorseOf(cart))?.GetComponent<Link>();
        if (horse != null && horse.Mine) {
          Cart.Unhitch(horse);
          player.Message(MessageHud.MessageType.Center, T("Телега выпряжена", "The cart is unhitched"));
          return;
        }
        Cart.Hitch(player, cart);
      }
      return;
    }
    // Tying is offered only while at least one of the player's leashes is being led and not
    // hitched to a cart.
    if (Leash.Mine.Any(l => l.Led && !l.Hitched) && hover != null) {
      Ship ship = hover.GetComponentInParent<Ship>();
      Piece piece = hover.GetComponentInParent<Piece>();
      ZNetView view = null;
      string name = null;
      // A ship wins over a piece in the same parent chain. It is treated as towing, while pieces
      // qualify only as a feeder or a post-like shape.
      if (ship != null) {
        view = ship.GetComponent<ZNetView>();
        name = T("корме", "the ship");
      } else if (piece != null && (Feeder.Is(piece.gameObject) || PostLike(piece))) {
        view = piece.GetComponent<ZNetView>();
        name = Localization.instance.Localize(piece.m_name);
      }
      if (view != null) {
        hint = Hint(LeashKey.Value.ToString()) + (ship != null ? T(" взять на буксир", " tow behind the ship") : T(" привязать к: ", " tie to: ") + name);
        // The tie point is taken where the camera ray meets the target, or else near the player,
        // and then passed to Leash.Tie with the shown name.
        if (pressed && TiePoint(view.gameObject, out Vector3 point)) Leash.Tie(player, view, point, name);
        return;
      }
    }
    // Reached only when nothing above used the press, so the leash key throws the lasso at
    // whatever lies ahead.
    if (pressed) Lasso.Throw(player);
  }

  /// <summary>
  /// A key set to None never fires. A modifier set to None means no modifier is needed. A set
  /// modifier must be held, but holding extra keys is not rejected.
  /// </summary>
  static bool Pressed(KeyCode key, KeyCode modifier) {
    return key != KeyCode.None && ZInput.GetKeyDown(key, false) && (modifier == KeyCode.None || ZInput.GetKey(modifier, false));
  }

  /// <summary>
  /// Shared by key and menu paths. Refresh runs before Mine and Tied are read. Then the leash is
  /// attached if the link is not the player's own and can be leashed, untied if it is tied to a
  /// post, and detached if it is only led. The item argument reaches only Attach, and Keys passes
  /// null.
  /// </summary>
  internal static void Toggle(Player player, Link link, ItemDrop.ItemData item) {
    if (link == null) return;
    link.Refresh();
    if (!link.Mine) {
      if (Leash.CanLeash(link)) Leash.Attach(player, link, item, true);
      return;
    }
    if (link.Tied) {
      Leash.Untie(player, link);
      return;
    }
    Leash.Detach(link, true);
  }

  internal static bool PostLike(Piece piece) {
    // Pieces without WearNTear are never tie points, even with AnyPiece on.
    if (piece == null || piece.GetComponent<WearNTear>() == null) return false;
    if (AnyPiece.Value) return true;
    string prefab = Utils.GetPrefabName(piece.gameObject);
    if (postLike.TryGetValue(prefab, out bool known)) return known;
    // Measures the largest non-trigger collider in world scale. Box and mesh sizes use their local
    // bounds, and capsule sizes depend on the axis. Sphere and other collider types count as zero
    // size.
    Vector3 largest = Vector3.zero;
    foreach (Collider collider in piece.GetComponentsInChildren<Collider>()) {
      if (collider.isTrigger) continue;
      Vector3 scale = collider.transform.lossyScale;
      Vector3 size;
      if (collider is BoxCollider box)
        size = Vector3.Scale(box.size, scale);
      else if (collider is CapsuleCollider capsule)
        size = Vector3.Scale(capsule.direction == 0 ? new Vector3(capsule.height, capsule.radius * 2f, capsule.radius * 2f) : capsule.direction == 1 ? new Vector3(capsule.radius * 2f, capsule.height, capsule.radius * 2f) : new Vector3(capsule.radius * 2f, capsule.radius * 2f, capsule.height), scale);
      else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
        size = Vector3.Scale(mesh.sharedMesh.bounds.size, scale);
      else
        size = Vector3.zero;
      // Volume decides the largest collider. The zero check lets any collider replace an all-zero
      // start, even a flat one whose volume is 0.
      if (size.x * size.y * size.z > largest.x * largest.y * largest.z || largest == Vector3.zero) largest = size;
    }
    // The verdict of LeashMath.Elongated on the three sides is cached for the prefab.
    bool result = LeashMath.Elongated(largest.x, largest.y, largest.z);
    postLike[prefab] = result;
    return result;
  }

  /// <summary>
  /// Casts up to 60 m from the game camera on all layers, ignoring triggers. RaycastAll returns
  /// hits in no set order, so they are sorted nearest first, and the first hit inside the target's
  /// hierarchy gives the point.
  /// </summary>
  static bool TiePoint(GameObject target, out Vector3 point) {
    point = target.transform.position;
    Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : null;
    if (eye != null) {
      RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, 60f, -1, QueryTriggerInteraction.Ignore);
      Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
      foreach (RaycastHit hit in hits) {
        if (hit.collider.transform.IsChildOf(target.transform)) {
          point = hit.point;
          return true;
        }
      }
    }
    // With no camera or no ray hit on the target, the point nearest the player on the first child
    // collider is used. With no collider at all, the target's own position is used.
    Collider collider = target.GetComponentInChildren<Collider>();
    if (collider != null) point = collider.ClosestPoint(Player.m_localPlayer.transform.position);
    return true;
  }

  /// <summary>
  /// Closes the window when the plugin object is destroyed.
  /// </summary>
  void OnDestroy() { Window.Open = false; }

  internal static bool Russian {
    // Exact match on the game's language name. Any other language, or no Localization instance,
    // counts as not Russian.
    get { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian"; }
  }

  /// <summary>
  /// Chooses between the two given strings, with English as the fallback in every case where
  /// Russian is false.
  /// </summary>
  internal static string T(string ru, string en) { return Russian ? ru : en; }
  /// <summary>
  /// Wraps a key name in yellow bold rich text inside brackets. StripColor undoes it for the shadow
  /// copy.
  /// </summary>
  internal static string Hint(string key) { return "[<color=yellow><b>" + key + "</b></color>]"; }
  internal static void Log(string text) { log?.LogInfo(text); }
  internal static void Warn(string text) { log?.LogWarning(text); }
  /// <summary>
  /// Detailed log lines appear only once DebugLog has been bound and set true. Calls made before
  /// Awake are dropped.
  /// </summary>
  internal static void Debug(string text) {
    if (DebugLog != null && DebugLog.Value) log?.LogInfo(text);
  }
}

/*
 * Adds three one-time raven hints for the plug-in's leash, lasso and bait, and triggers them from
 * the player's inventory. Add puts the entries into the game's Tutorial list under
 * "$tutorial_<name>_label/_topic/_text" keys. Words registers the same keys without the "$", in
 * Russian or English. Tick then calls ShowTutorial for each item kind it finds. The order of Names
 * is what ties all three together.
 */
using System.Linq;
using System.Reflection;

namespace Leash;

// Ворон Хугин один раз объясняет поводок, лассо и приманку, когда они впервые появляются в сумке.
internal static class Tutorials
{
    /// <summary>
    /// The order is fixed: Tick uses index 0 for the leash, 1 for the lasso and 2 for the bait, and
    /// Words pairs index i with row i of its texts.
    /// </summary>
    static readonly string[] Names = { "welvotra_leash", "welvotra_lasso", "welvotra_bait" };
    /// <summary>
    /// Starts at 0, so the first Tick checks at once; after that it counts down one second between
    /// checks.
    /// </summary>
    static float timer;

    // The plug-in's texts join the game's tutorial texts, once.
    internal static void Add(Tutorial tutorial)
    {
        // The name check means calling Add again on the same Tutorial adds no duplicates.
        foreach (var name in Names)
            if (!tutorial.m_texts.Any(t => t.m_name == name))
                tutorial.m_texts.Add(new Tutorial.TutorialText { m_name = name, m_label = "$tutorial_" + name + "_label", m_topic = "$tutorial_" + name + "_topic", m_text = "$tutorial_" + name + "_text" });
    }

    internal static void Words(Localization localization, MethodInfo add, bool ru)
    {
        // Each row holds the Russian title, the Russian text, the English title and the English
        // text; the title also serves as the topic.
        string[][] texts =
        {
            new[] { "Поводок", "Наведи на прирученного зверя и нажми L: он пойдёт за тобой. [ и ] меняют длину, G — команды, Shift+L — окно поводков.",
                    "The leash", "Aim at a tamed animal and press L: it follows you. [ and ] change the length, G gives commands, Shift+L opens the leash window." },
            new[] { "Лассо", "Наведи на дикого зверя и нажми L, чтобы набросить лассо. Ближе и на спокойного — вернее; крупного не удержишь.",
                    "The lasso", "Aim at a wild animal and press L to throw the lasso. Closer and at a calm one is surer; a big one will not hold." },
            new[] { "Приманка", "Возьми приманку в руку: СКМ бросает, ЛКМ кладёт перед собой. Зверь подойдёт, съест и успокоится — тогда его можно взять на поводок.",
                    "Bait", "Take the bait in hand: the middle button throws it, the left sets it down. An animal comes, eats it and calms down; then it can be leashed." },
        };
        for (int i = 0; i < Names.Length; i++)
        {
            string key = "tutorial_" + Names[i];
            add.Invoke(localization, new object[] { key + "_label", ru ? texts[i][0] : texts[i][2] });
            add.Invoke(localization, new object[] { key + "_topic", ru ? texts[i][0] : texts[i][2] });
            add.Invoke(localization, new object[] { key + "_text", ru ? texts[i][1] : texts[i][3] });
        }
    }

    // Once a second: the raven shows a text the first time its item is in the bag; the game
    // remembers per player which texts were seen.
    internal static void Tick(Player player, float dt)
    {
        // With hints off, the timer is not advanced either.
        if (player == null || !Plugin.RavenHints.Value) return;
        timer -= dt;
        // At dt 0.02 a check happens every 50 frames. The timer is reset to a flat 1 rather than
        // carrying over the overshoot, so the checks drift slightly later than once per second.
        if (timer > 0f) return;
        timer = 1f;
        var items = player.GetInventory().GetAllItems();
        // Any plug-in item that is not a lasso triggers the leash hint; lassos get their own hint
        // on the next line.
        if (items.Any(i => Item.Is(i) && Item.Of(i).kind != Kind.Lasso)) player.ShowTutorial(Names[0]);
        if (items.Any(i => Item.Is(i) && Item.Of(i).kind == Kind.Lasso)) player.ShowTutorial(Names[1]);
        // Bait hints are skipped in LeashOnly mode. An item counts as bait when Bait.Of returns
        // non-null.
        if (!Plugin.LeashOnly.Value && items.Any(i => Bait.Of(i) != null)) player.ShowTutorial(Names[2]);
    }
}

/*
 * Draws the leash window with Unity's immediate-mode GUI. Draw is called on every GUI pass and
 * draws nothing unless Open is set, which Toggle flips. A running y coordinate lays out, from top
 * to bottom: one block per leash, a row of command buttons, the list of remembered pets, and the
 * settings checkboxes in two columns. Buttons call straight into Leash, Names, Commands and
 * PetMap, and checkboxes write straight to the Plugin config entries.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Leash;

// Окно поводков (WindowKey с WindowModifier): длина ‹ ›, кличка, команды, звери на карте, галочки.
internal static class Window
{
    internal static bool Open { get; set; }

    internal static void Toggle() => Open = !Open;

    /// <summary>
    /// The labels are shown untranslated and are matched to the entries array in Draw by position
    /// only, so both must keep the same order.
    /// </summary>
    static readonly string[] Checks = { "HelpInFight", "ThroughPortals", "TieToAnyPiece", "ShowRope", "WhistleSound", "RavenHints", "Collar", "Physics", "ShowNames", "ShowPets", "RememberPets" };
    static readonly Command[] Orders = { Command.Heel, Command.Stay, Command.Guard, Command.Attack, Command.Whistle };
    /// <summary>
    /// X is the left edge, W the content width and Row the height of one line, all in pixels.
    /// </summary>
    const float X = 40f, W = 560f, Row = 24f;

    internal static void Draw()
    {
        var player = Player.m_localPlayer;
        if (!Open || player == null) return;
        // The box runs from 40 px below the top of the screen to 40 px above the bottom.
        GUI.Box(new Rect(X - 10f, 40f, W + 20f, Screen.height - 80f), Plugin.T("Поводки", "Leashes"));
        float y = 70f;
        // The loop runs over a copy, so changes to Leash.Mine made by the buttons do not disturb
        // it.
        foreach (var link in Leash.Mine.ToList())
        {
            GUI.Label(new Rect(X, y, W, Row), Leash.Name(link) + ": " + Names.Info(link));
            y += Row;
            // Leash.Step gives the next shorter (-1) or longer (+1) length. The label beside it
            // rounds to whole metres.
            if (GUI.Button(new Rect(X, y, 30f, Row), "‹")) Leash.SetLength(link, Leash.Step(link, -1));
            GUI.Label(new Rect(X + 36f, y, 70f, Row), Plugin.T($"{link.length:0} м", $"{link.length:0} m"));
            if (GUI.Button(new Rect(X + 110f, y, 30f, Row), "›")) Leash.SetLength(link, Leash.Step(link, 1));
            if (GUI.Button(new Rect(X + 150f, y, 80f, Row), Plugin.T("Имя", "Name"))) Names.Rename(link);
            // Each leash uses two rows plus a 6 px gap: 24 + 24 + 6 = 54 px.
            y += Row + 6f;
        }
        float x = X;
        foreach (var command in Orders)
        {
            if (GUI.Button(new Rect(x, y, 108f, Row), Commands.Name(command))) Commands.Give(player, command);
            // Five 108 px buttons spaced 112 px apart take 5 × 112 = 560 px, exactly W.
            x += 112f;
        }
        y += Row + 10f;
        GUI.Label(new Rect(X, y, W, Row), Plugin.T("Звери на карте:", "Pets on the map:"));
        y += Row;
        foreach (var pet in PetMap.List(player).ToList())
        {
            GUI.Label(new Rect(X, y, 300f, Row), pet.Name);
            if (GUI.Button(new Rect(X + 310f, y, 110f, Row), Plugin.T("Найти", "Find"))) PetMap.Find(player, pet);
            if (GUI.Button(new Rect(X + 430f, y, 110f, Row), Plugin.T("Забыть", "Forget"))) PetMap.Forget(pet);
            y += Row;
        }
        y += 10f;
        ConfigEntry<bool>[] entries = { Plugin.HelpInFight, Plugin.Portals, Plugin.AnyPiece, Plugin.ShowRope, Plugin.WhistleSound, Plugin.RavenHints, Plugin.ShowCollar, Plugin.RopePhysics, Plugin.ShowNames, Plugin.ShowOnMap, Plugin.RememberPets };
        for (int i = 0; i < entries.Length; i++)
        {
            // Entry i goes in column i % 2 and row i / 2, so the 11 entries fill 6 rows. For
            // example, i = 5 (RavenHints) lands in the right column at y + 2 × Row.
            var rect = new Rect(X + (i % 2) * (W / 2f), y + (i / 2) * Row, W / 2f, Row);
            bool value = GUI.Toggle(rect, entries[i].Value, Checks[i]);
            // Assigning a value saves the config and fires SettingChanged, so the comparison
            // limits that to real clicks.
            if (value != entries[i].Value) entries[i].Value = value;
        }
    }
}

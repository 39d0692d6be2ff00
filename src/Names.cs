/*
 * Draws floating names above tamed creatures that the local player is holding or last held, and
 * builds a status line of health, feeding time, growth and traits. Rename opens the game's text
 * input on the creature's Tameable, limited to 15 characters. Draw walks Link.All on each call and
 * uses one cached GUIStyle.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Leash;

static class Names
{
    // переименование через стандартное окно ввода текста
    internal static void Rename(Link link)
    {
        // Does nothing without a link, a Tameable or a text input instance.
        if (link?.tame == null || TextInput.instance == null) return;
        TextInput.instance.RequestText(link.tame, "$hud_rename", 15);
    }

    internal static string Name(Link link) => link?.tame != null ? link.tame.GetText() : "";

    internal static void Draw()
    {
        if (!Plugin.ShowNames.Value || Player.m_localPlayer == null) return;
        var cam = Camera.main;
        if (cam == null) return;
        style ??= new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        var me = Player.m_localPlayer.GetPlayerID();
        foreach (var link in Link.All)
        {
            if (link == null || link.character == null || link.character.IsDead() || link.tame == null) continue;
            // A creature counts as an ally when the local player holds it now, or when it is tamed
            // and its stored last holder is the local player.
            var ally = link.Mine || (link.character.IsTamed() && link.nview.IsValid() && link.nview.GetZDO().GetLong(Link.KLastHolder, 0L) == me);
            if (!ally) continue;
            var name = Names.Name(link);
            if (string.IsNullOrEmpty(name)) continue;
            var place = link.transform.position;
            var up = Planet.Up(place);
            var head = link.character.GetTopPoint() + up * 0.45f;
            if (Vector3.Distance(cam.transform.position, head) > Plugin.NameDistance.Value) continue;
            var screen = cam.WorldToScreenPoint(head);
            // A non-positive z means the point is behind the camera.
            if (screen.z <= 0f) continue;
            // A 240×24 box centred on the point. Screen y is flipped because screen coordinates
            // start at the bottom and GUI coordinates at the top. A black copy offset by one pixel
            // is drawn first as a shadow.
            var rect = new Rect(screen.x - 120f, Screen.height - screen.y - 12f, 240f, 24f);
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), name, style);
            GUI.color = link.Mine ? new Color(1f, 0.9f, 0.55f) : Color.white;
            GUI.Label(rect, name, style);
            GUI.color = Color.white;
        }
    }

    // строка состояния: здоровье, сытость, возраст, признаки
    internal static string Info(Link link)
    {
        // Remaining fed time is the fed duration minus the seconds since the last feeding, which
        // is stored as DateTime ticks; a creature never fed shows hungry. Example: fed duration
        // 600, fed 420 s ago, gives 180 s, shown as "fed for 3 min". Growth time left is clamped
        // at 0. Traits are appended only when traits are on and the KSet flag is stored.
        var c = link.character;
        if (c == null) return "";
        var hp = Plugin.T($"здоровье {c.GetHealth():0}/{c.GetMaxHealth():0}", $"health {c.GetHealth():0}/{c.GetMaxHealth():0}");
        var fed = "";
        if (link.tame != null && link.nview.IsValid() && ZNet.instance != null)
        {
            var at = link.nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
            var left = at == 0 ? -1.0 : link.tame.m_fedDuration - (ZNet.instance.GetTime() - new DateTime(at)).TotalSeconds;
            fed = left > 0 ? Plugin.T($"сыт ещё {left / 60:0} мин", $"fed for {left / 60:0} min") : Plugin.T("голоден", "hungry");
        }
        var age = Plugin.T("взрослый", "grown");
        if (link.GetComponent<Growup>() is Growup g && link.ai != null)
        {
            var left = g.m_growTime - link.ai.GetTimeSinceSpawned().TotalSeconds;
            age = Plugin.T($"детёныш, вырастет через {Mathf.Max(0f, (float)left / 60f):0} мин", $"young, grown in {Mathf.Max(0f, (float)left / 60f):0} min");
        }
        var traits = Plugin.On(Plugin.TraitsOn) && link.nview.IsValid() && link.nview.GetZDO().GetBool(Traits.KSet, false) ? "; " + Traits.Describe(Traits.Read(link.nview.GetZDO())) : "";
        return hp + "; " + fed + "; " + age + traits;
    }

    static GUIStyle style; // кешируется: на каждый кадр по надписи - мусор в GC
}

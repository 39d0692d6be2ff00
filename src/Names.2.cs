/*
 * Lets a player rename a pet through the game's text prompt, and reads the name back from the
 * Tameable. Draw renders name labels above pets with GUI calls, so it belongs in an OnGUI pass.
 * Info builds a status line of health, feeding, growth and traits.
 */
using UnityEngine;

namespace Leash
{
    // Pet names; Rename asks the game's own text prompt, the one Tameable already uses.
    internal static class Names
    {
        internal static void Rename(Link link)
        {
            // Does nothing without a Tameable or a text prompt instance; names are limited to 15
            // characters.
            if (link?.tame == null || TextInput.instance == null) return;
            TextInput.instance.RequestText(link.tame, "$hud_rename", 15);
        }
        /// <summary>
        /// Empty when there is no Tameable.
        /// </summary>
        internal static string Name(Link link) { return link?.tame != null ? link.tame.GetText() : ""; }

        private static GUIStyle style;
        internal static void Draw()
        {
            if (!Plugin.ShowNames.Value || Player.m_localPlayer == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // The style is created lazily on first use because GUI.skin is available only during
            // GUI calls.
            if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            long me = Player.m_localPlayer.GetPlayerID();
            // Names show for pets on your leash and for tamed ones you held last.
            float far = Plugin.NameDistance.Value;
            foreach (Link l in Link.All)
            {
                if (l == null || l.character == null || l.character.IsDead() || l.tame == null) continue;
                if (!l.Mine && !(l.character.IsTamed() && l.nview.IsValid() && l.nview.GetZDO().GetLong(Link.KLastHolder) == me)) continue;
                string nm = Name(l);
                if (string.IsNullOrEmpty(nm)) continue;
                Vector3 up = Planet.Up(l.transform.position);
                Vector3 above = l.character.GetTopPoint() + up * 0.45f;
                if (Vector3.Distance(cam.transform.position, above) > far) continue;
                Vector3 p = cam.WorldToScreenPoint(above);
                if (p.z <= 0f) continue;
                // A 240×24 box centred on the point; y is flipped because GUI coordinates start at
                // the top left. A black copy is drawn 1 pixel offset as a shadow.
                Rect r = new Rect(p.x - 120f, Screen.height - p.y - 12f, 240f, 24f);
                GUI.color = new Color(0f, 0f, 0f, 0.75f);
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), nm, style);
                // Pets on your own leash are tinted gold, the others white; the colour is reset
                // afterwards.
                GUI.color = l.Mine ? new Color(1f, 0.9f, 0.55f) : Color.white;
                GUI.Label(r, nm, style);
                GUI.color = Color.white;
            }
        }

        internal static string Info(Link link)
        {
            Character c = link.character;
            if (c == null) return "";
            // Each text is given to Plugin.T in two languages.
            string health = Plugin.T(string.Format("здоровье {0:0}/{1:0}", c.GetHealth(), c.GetMaxHealth()), string.Format("health {0:0}/{1:0}", c.GetHealth(), c.GetMaxHealth()));
            string fed = "";
            if (link.tame != null && link.nview.IsValid() && ZNet.instance != null)
            {
                long last = link.nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
                // Last feeding is stored as DateTime ticks. Fed 600 s ago with an 1800 s duration
                // leaves 1200 s, shown as 20 min; a zero stamp gives -1, shown as hungry.
                double left = last == 0 ? -1 : link.tame.m_fedDuration - (ZNet.instance.GetTime() - new System.DateTime(last)).TotalSeconds;
                fed = left > 0 ? Plugin.T(string.Format("сыт ещё {0:0} мин", left / 60), string.Format("fed for {0:0} min", left / 60)) : Plugin.T("голоден", "hungry");
            }
            string grow = Plugin.T("взрослый", "grown");
            Growup grows = link.GetComponent<Growup>();
            if (grows != null && link.ai != null)
            {
                // Remaining growth time is the grow time minus the time since spawning, shown as 0
                // once passed.
                double left = grows.m_growTime - link.ai.GetTimeSinceSpawned().TotalSeconds;
                grow = Plugin.T(string.Format("детёныш, вырастет через {0:0} мин", Mathf.Max(0f, (float)left / 60f)), string.Format("young, grown in {0:0} min", Mathf.Max(0f, (float)left / 60f)));
            }
            // Traits only once they have been set.
            string trait = Plugin.On(Plugin.TraitsOn) && link.nview.IsValid() && link.nview.GetZDO().GetBool(Traits.KSet)
                ? "; " + Traits.Describe(Traits.Read(link.nview.GetZDO())) : "";
            return health + "; " + fed + "; " + grow + trait;
        }
    }
}

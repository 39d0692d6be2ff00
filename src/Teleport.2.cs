using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Leash
{
    // When the local player teleports, the creatures they lead on a rope go along
    // and are set down behind the player at the other end.
    internal static class Teleport
    {
        private sealed class Pending { internal ZDOID id; internal int index; }
        private static readonly List<Pending> pending = new List<Pending>();
        private static Vector3 target;
        private static Quaternion rotation;
        private static float started;


        internal static void Started(Player player, Vector3 pos, Quaternion rot)
        {
            // Only the local player's teleports are handled, since only their own roped creatures
            // are taken along.
            if (!Plugin.Portals.Value || player != Player.m_localPlayer) return;
            pending.Clear();
            target = pos;
            rotation = rot;
            started = Time.time;
            int index = 0;
            foreach (var link in Leash.Mine.Where(l => l.Led && !l.Hitched && l.nview.IsValid()).ToList())
            {
                // A rope far over its reach is an error, not a creature worth dragging through a portal.
                if (Vector3.Distance(link.transform.position, player.transform.position) > link.length * 3f + 20f) continue;
                // Take ownership so the new position can be written.
                if (!link.Owner) link.nview.ClaimOwnership();
                // The index gives each creature its own place in the line behind the player.
                pending.Add(new Pending { id = link.nview.GetZDO().m_uid, index = index++ });
            }
            if (pending.Count > 0) Plugin.Debug($"teleport: {pending.Count} creature(s) go along to {pos}");
        }


        internal static bool Pinned(Link link) => pending.Count > 0 && link.nview.IsValid() && pending.Any(p => p.id == link.nview.GetZDO().m_uid);

        internal static void Tick(float dt)
        {
            if (pending.Count == 0) return;
            var player = Player.m_localPlayer;
            // After 60 s the pending list is given up, so a teleport that never finishes does not
            // keep them pinned.
            if (player == null || Time.time - started > 60f) { pending.Clear(); return; }
            // Nothing moves until the player is within 3 m of the target, so creatures are not set
            // down ahead of the player.
            if (Vector3.Distance(player.transform.position, target) >= 3f) return;
            // While the teleport is still running the target is used; once it is done, the player's own position and facing.
            bool done = !player.IsTeleporting();
            var pos = done ? player.transform.position : target;
            Vector3 ahead = done ? player.transform.forward : rotation * Vector3.forward;
            Vector3 up = Planet.Up(pos);
            foreach (var p in pending)
            {
                var go = ZNetScene.instance.FindInstance(p.id);
                var link = go != null ? go.GetComponent<Link>() : null;
                float len = link != null ? link.length : Plugin.DefaultLength.Value;
                Vector3 spot = Planet.ToU(LeashMath.Behind(Planet.ToV(pos), Planet.ToV(ahead), Planet.ToV(up), len, p.index));
                if (link != null) Leash.Warp(link, spot);
                else { var z = ZDOMan.instance.GetZDO(p.id); if (z != null && z.IsOwner()) z.SetPosition(spot); }
            }
            // The list is kept until the teleport ends, so the creatures are set down again at the
            // player's final position.
            if (done) { Plugin.Debug("teleport: creatures set down"); pending.Clear(); }
        }
    }
}

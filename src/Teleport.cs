using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Leash
{
    /// <summary>
    /// Leashed creatures follow the player through a portal - only those close enough
    /// to the player when the teleport starts.
    /// </summary>
    internal static class Teleport
    {
        /// <summary>
        /// Holds the network id rather than the Link, so a creature whose instance unloads can
        /// still be moved.
        /// </summary>
        private sealed class Pending
        {
            internal ZDOID id;
            internal int index; // place behind the player
        }

        private static readonly List<Pending> pending = new List<Pending>();
        private static Vector3 target;
        private static Quaternion rotation;
        private static float started;

        internal static void Started(Player player, Vector3 pos, Quaternion rot)
        {
            // Only the local player's teleport gathers creatures. A new teleport drops any earlier
            // list.
            if (!Plugin.Portals.Value || player != Player.m_localPlayer)
            {
                return;
            }
            pending.Clear();
            target = pos;
            rotation = rot;
            started = Time.time;

            int index = 0;
            foreach (Link link in Leash.Mine
                         .Where(l => l.Led && !l.Hitched && l.nview.IsValid()).ToList())
            {
                if (Vector3.Distance(link.transform.position, player.transform.position)
                    > link.length * 3f + 20f)
                {
                    continue; // one that had walked off somewhere is not swept along
                }
                if (!link.Owner)
                {
                    // Taking ownership lets this client set the position down later.
                    link.nview.ClaimOwnership();
                }
                // The slot only counts creatures that are taken, so slots have no gaps.
                pending.Add(new Pending { id = link.nview.GetZDO().m_uid, index = index++ });
            }
            if (pending.Count > 0)
            {
                Plugin.Debug($"teleport: {pending.Count} creature(s) go along to {pos}");
            }
        }

        /// <summary>
        /// Whether a creature is waiting to be set down after a teleport.
        /// </summary>
        internal static bool Pinned(Link link)
        {
            return pending.Count > 0 && link.nview.IsValid()
                && pending.Any(p => p.id == link.nview.GetZDO().m_uid);
        }

        /// <summary>
        /// Setting the creatures down behind the player once the player has arrived.
        /// Waiting creatures are dropped after a minute.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (pending.Count == 0)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // After 60 s, or without a player, the creatures are left where they are.
            if (player == null || Time.time - started > 60f)
            {
                pending.Clear();
                return;
            }
            // Nothing happens until the player is within 3 m of the destination.
            if (Vector3.Distance(player.transform.position, target) >= 3f)
            {
                return;
            }

            // Until arrival they are placed from the destination and its rotation. Then they are
            // placed again from the player's real position and facing, and the list is cleared
            // only after that.
            bool arrived = !player.IsTeleporting();
            // Behind: against the direction of travel, taken about the local vertical
            Vector3 origin = arrived ? player.transform.position : target;
            Vector3 ahead = arrived ? player.transform.forward : rotation * Vector3.forward;
            Vector3 up = Planet.Up(origin);
            foreach (Pending p in pending)
            {
                GameObject instance = ZNetScene.instance.FindInstance(p.id);
                Link link = instance != null ? instance.GetComponent<Link>() : null;
                // An unloaded creature is spaced with the default leash length.
                float spread = link != null ? link.length : Plugin.DefaultLength.Value;

                Vector3 put = Planet.ToU(LeashMath.Behind(Planet.ToV(origin),
                    Planet.ToV(ahead), Planet.ToV(up), spread, p.index));
                if (link != null)
                {
                    Leash.Warp(link, put);
                }
                else
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(p.id);
                    // Without a loaded instance, only an owned record is moved.
                    if (zdo != null && zdo.IsOwner())
                    {
                        zdo.SetPosition(put);
                    }
                }
            }
            if (arrived)
            {
                Plugin.Debug("teleport: creatures set down");
                pending.Clear();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Leash
{
    // Hitching a led animal to a cart.
    //
    // The pull is a spring (ConfigurableJoint) between the cart's attach point and the
    // animal's body.  The cart is paced by the ANIMAL'S strength, not the holder's:
    // the animal's speed is scaled to what it can pull for the cart's load.
    internal static class Cart
    {
        // The hitched animal, stored on the cart's ZDO.
        internal static readonly KeyValuePair<int, int> Horse = ZDO.GetHashZDOID("welvotra_leash_horse");

        /// <summary>
        /// Shared by all hitches: Tick works on every hitched link at most once per 0.5 s.
        /// </summary>
        private static float timer;

        // TRAILS hook, found by reflection rather than a reference to the mod.
        // A cart on a road is lighter - it rolls.
        private static Func<Vagon, float> roadFactor;
        /// <summary>
        /// The lookup is tried only once per session; a failure leaves roadFactor null, and carts
        /// then keep their full mass.
        /// </summary>
        private static bool roadLooked;

        internal static ZDOID HorseOf(Vagon vagon)
        {
            ZNetView z = vagon != null ? vagon.GetComponent<ZNetView>() : null;
            // An invalid or missing view reads as not hitched.
            return z != null && z.IsValid() ? z.GetZDO().GetZDOID(Horse) : ZDOID.None;
        }

        // The strap's end in the animal's LOCAL space - which is what the joint's
        // connected anchor is expressed in.  The offset is divided by the animal's
        // scale, because the anchor is local.
        private static Vector3 BackLocal(Link link, Vagon vagon)
        {
            Character c = link.character;
            Vector3 scale = link.transform.lossyScale;
            // The minimum of 0.01 keeps a zero-scale animal from dividing by zero.
            return new Vector3(0f, vagon.m_attachOffset.y / Mathf.Max(scale.y, 0.01f),
                -c.GetRadius() * 0.9f / Mathf.Max(scale.z, 0.01f));
        }

        // Hitch the nearest led animal within reach of the vagon.
        internal static bool Hitch(Player player, Vagon vagon)
        {
            ZNetView vz = vagon.GetComponent<ZNetView>();
            if (vz == null || !vz.IsValid()) return false;
            if (!HorseOf(vagon).IsNone())
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T(
                    "Телега уже запряжена", "The cart is already hitched")); return false;
            }
            if (vagon.IsAttached())
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T(
                    "Телегу кто-то тянет", "Someone is pulling the cart")); return false;
            }
            // The nearest unhitched, led, not-wild animal
            Link link = Leash.Mine.Where(l => l.Led && !l.Hitched && !l.Wild)
                .OrderBy(l => Vector3.Distance(l.transform.position, vagon.transform.position)).FirstOrDefault();
            if (link == null)
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T(
                    "Сначала возьми зверя на поводок", "Leash a creature first")); return false;
            }
            // Reach is the strap length plus 12 m, since the animal gets warped into place next.
            if (Vector3.Distance(link.transform.position, vagon.transform.position) > link.length + 12f)
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T(
                    "Зверь слишком далеко от телеги", "The creature is too far from the cart")); return false;
            }
            // The ZDO writes below must come from the owner, or they would not stick.
            if (!vz.IsOwner()) vz.ClaimOwnership();

            ZDO zdo = Leash.Claim(link);
            zdo.Set(Link.KCart, vz.GetZDO().m_uid);
            vz.GetZDO().Set(Horse, zdo.m_uid);
            link.Refresh();

            // The direction from the vagon to its attach point, flattened to the
            // local horizontal plane.
            Vector3 di = vagon.m_attachPoint.position - vagon.transform.position;
            Vector3 up = Planet.Up(vagon.m_attachPoint.position);
            // The vertical part is removed along the local up, so the result also holds on a
            // curved Planet surface.
            di -= up * Vector3.Dot(di, up);
            if (di.sqrMagnitude < 0.01f) di = vagon.transform.forward; // straight below it
            di.Normalize();
            // The animal is set in front by 0.9 of its radius, matching BackLocal, so the joint
            // starts almost slack.
            Vector3 at = vagon.m_attachPoint.position + di * (link.character.GetRadius() * 0.9f) - up * (vagon.m_attachOffset.y - 0.05f);

            // Put it at the attach point, then face it away from the cart.
            Leash.Warp(link, at);
            link.transform.rotation = Quaternion.LookRotation(di, up);
            // The rigidbody is turned as well; otherwise physics would put the old facing back on
            // the next step.
            if (link.character.m_body != null) link.character.m_body.rotation = link.transform.rotation;

            Join(vagon, link);
            double pull = LeashMath.Capacity(link.Pull, Plugin.CartLoadPerHealth.Value);
            player.Message(MessageHud.MessageType.Center,
                Plugin.T($"{Leash.Name(link)} запряжён: тянет до {pull:0} кг",
                         $"{Leash.Name(link)} is hitched: pulls up to {pull:0} kg"));
            return true;
        }

        private static void Join(Vagon vagon, Link link)
        {
            // Any joint from the previous puller goes first, so the cart never has two joints.
            if (vagon.m_attachJoin != null) UnityEngine.Object.Destroy(vagon.m_attachJoin);
            ConfigurableJoint j = vagon.gameObject.AddComponent<ConfigurableJoint>();
            j.autoConfigureConnectedAnchor = false;
            j.anchor = vagon.m_attachPoint.localPosition;
            j.connectedAnchor = BackLocal(link, vagon);
            // Break force scaled with the animal, so it does not snap first.
            j.breakForce = vagon.m_breakForce * Mathf.Max(1f, link.Pull / 100f);
            j.xMotion = ConfigurableJointMotion.Limited;
            j.yMotion = ConfigurableJointMotion.Limited;
            j.zMotion = ConfigurableJointMotion.Locked;
            // x and y are allowed only a tiny limit with a spring, so the hitch gives a little
            // instead of being rigid; z is locked.
            j.linearLimit = new SoftJointLimit { limit = 0.001f };
            j.linearLimitSpring = new SoftJointLimitSpring { spring = vagon.m_spring, damper = vagon.m_springDamping };
            j.connectedBody = link.character.m_body;
            vagon.m_attachJoin = j;
            vagon.m_attachedObject = link.gameObject;
            // Sets the game's own attach flag on the cart, marking it attached for others.
            vagon.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_attachJointHash, true);
        }

        // Releases the cart and gives the animal back its own speed.
        internal static void Unhitch(Link link)
        {
            GameObject cartObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(link.cart) : null;
            Vagon vagon = cartObj != null ? cartObj.GetComponent<Vagon>() : null;
            if (vagon != null)
            {
                ZNetView vz = vagon.GetComponent<ZNetView>();
                if (!vz.IsOwner()) vz.ClaimOwnership();
                // Only release if we are still the one holding it.
                if (vagon.m_attachedObject == link.gameObject) vagon.Detach();
                vz.GetZDO().Set(Horse, ZDOID.None);
            }
            else ZDOMan.instance?.GetZDO(link.cart)?.Set(Horse, ZDOID.None);
            Leash.Claim(link)?.Set(Link.KCart, ZDOID.None);
            Restore(link);
            link.Refresh();
        }

        // Owner-only. Puts back a lost joint and paces the animal to the cart's load.
        internal static void Tick(float dt)
        {
            timer -= dt;
            if (timer > 0f) return;
            // Work runs twice a second, not every frame, since reading inventory weight costs
            // time.
            timer = 0.5f;

            // ToList copies the links first, because Unhitch paths inside the loop change Hitched.
            foreach (Link link in Link.All.Where(l => l != null && l.Hitched && l.Owner).ToList())
            {
                GameObject cartObj = ZNetScene.instance.FindInstance(link.cart);
                Vagon vagon = cartObj != null ? cartObj.GetComponent<Vagon>() : null;
                if (vagon == null)
                {
                    // The ZDO may not have streamed in yet; give it a moment before
                    // treating the cart as gone. Never unhitch something that is still there.
                    if (Time.time - link.bornAt > 10f && ZDOMan.instance.GetZDO(link.cart) == null)
                    {
                        Leash.Claim(link)?.Set(Link.KCart, ZDOID.None);
                        Restore(link);
                        link.Refresh();
                    }
                    continue;
                }

                ZNetView vz = vagon.GetComponent<ZNetView>();
                // Joints and attach flags are only kept by the owner, so ownership is taken before
                // any of them is touched.
                if (!vz.IsOwner()) vz.ClaimOwnership();

                if (vagon.m_attachJoin == null || vagon.m_attachedObject != link.gameObject)
                {
                    // The joint was lost. Put it back only if the animal is still close
                    // to the attach point.
                    if (Vector3.Distance(vagon.m_attachPoint.position, link.transform.TransformPoint(BackLocal(link, vagon))) < 4f)
                        Join(vagon, link);
                    else continue;
                }

                float mass = vagon.m_baseMass + (vagon.m_container != null ? vagon.m_container.GetInventory().GetTotalWeight() * vagon.m_itemWeightMassFactor : 0f);
                // The road factor only lightens the cart, down to as little as a tenth of its
                // mass.
                mass *= RoadFactor(vagon);

                // The pull is paced by the ANIMAL: its capacity decides how fast it can
                // move this load.
                Speed(link, (float)LeashMath.CartSpeed(mass, LeashMath.Capacity(link.Pull, Plugin.CartLoadPerHealth.Value)));
            }
        }

        private static float RoadFactor(Vagon vagon)
        {
            if (!roadLooked)
            {
                roadLooked = true;
                try
                {
                    MethodInfo m = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("Trails.Api", false)).FirstOrDefault(t => t != null)
                        ?.GetMethod("CartFactor", BindingFlags.Public | BindingFlags.Static,
                                    null, new[] { typeof(Vagon) }, null);
                    if (m != null && m.ReturnType == typeof(float))
                    {
                        roadFactor = (Func<Vagon, float>)Delegate.CreateDelegate(typeof(Func<Vagon, float>), m);
                        Plugin.Log("Trails found: carts are lighter on roads");
                    }
                }
                catch (Exception e) { Plugin.Debug("Trails: " + e.Message); }
            }
            if (roadFactor == null) return 1f;
            // The outside call is clamped to 0.1..1 and any exception counts as no road.
            try { return Mathf.Clamp(roadFactor(vagon), 0.1f, 1f); } catch { return 1f; }
        }

        private static void Speed(Link link, float factor)
        {
            Character c = link.character;
            // A baseWalk below zero means the base speeds are not saved yet; they are taken once
            // so the factors do not compound.
            if (link.baseWalk < 0f)
            {
                link.baseWalk = c.m_walkSpeed;
                link.baseRun = c.m_runSpeed;
                link.baseSpeed = c.m_speed;
            }
            c.m_walkSpeed = link.baseWalk * factor;
            c.m_runSpeed = link.baseRun * factor;
            c.m_speed = link.baseSpeed * factor;
        }

        internal static void Restore(Link link)
        {
            if (link.baseWalk < 0f || link.character == null) return;
            link.character.m_walkSpeed = link.baseWalk;
            link.character.m_runSpeed = link.baseRun;
            link.character.m_speed = link.baseSpeed;
            // -1 marks the base as unsaved, so the next hitch takes fresh speeds.
            link.baseWalk = -1f;
        }

        // Does this game object belong to the animal hitched to this vagon?
        internal static bool Fits(Vagon vagon, GameObject go, ref bool result)
        {
            Link link = go != null ? go.GetComponent<Link>() : null;
            // False means this is not our animal, so the caller's own check applies; true means
            // result holds the answer.
            if (link == null || !link.Hitched) return false;
            ZNetView vz = vagon.GetComponent<ZNetView>();
            if (vz == null || !vz.IsValid() || link.cart != vz.GetZDO().m_uid) return false;
            // A tipped cart (up.y < 0.1) counts as detached, except on a Planet, where "up" is not
            // world y.
            result = vagon.transform.up.y >= 0.1f || Planet.On;
            if (result)
                result = Vector3.Distance(vagon.m_attachPoint.position, link.transform.TransformPoint(BackLocal(link, vagon))) < 3f + link.character.GetRadius() * 0.5f;
            return true;
        }

        // Is the cart being dragged by a led creature right now?
        internal static bool PulledByCreature(Vagon vagon)
        {
            return vagon.m_attachedObject != null && vagon.m_attachedObject.GetComponent<Link>() != null;
        }
    }
}

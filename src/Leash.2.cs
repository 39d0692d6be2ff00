/*
 * Runs leashing for the local client: attaching and removing a leash item, tying creatures to a
 * post, setting the lead length, switching between follow and guard, and enforcing the lead every
 * frame. Leash state lives in each creature's ZDO, which is written only after Claim asks for
 * network ownership; Link reads that state back in Refresh, so most writers call Refresh
 * afterwards. Tick is the frame entry point. It refreshes every link four times a second, and once
 * a second it lets go of creatures whose tagged item left the bag or whose post vanished. Every
 * frame it calls Hold on owned, leashed creatures, which pins them within reach, shares the pull
 * with a holder on foot and wears down the item until Break detaches it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Leash
{
    /// <summary>High-level leash operations. All of them run locally under the leash's owner.</summary>
    internal static class Leash
    {
        /// <summary>
        /// Countdown to the next Refresh pass over every link; Tick resets it to 0.25 s.
        /// </summary>
        private static float refreshTimer;
        /// <summary>
        /// Countdown to the once-a-second bag, post and pet-map checks in Tick.
        /// </summary>
        private static float countTimer;

        /// <summary>
        /// Links that report Mine; null entries in Link.All are skipped.
        /// </summary>
        internal static IEnumerable<Link> Mine => Link.All.Where(l => l != null && l.Mine);

        /// <summary>
        /// A creature can be leashed only if it is alive and either tamed, or not a boss and calmed
        /// by Bait. A missing tame or character component refuses it outright.
        /// </summary>
        internal static bool CanLeash(Link link)
            => link != null && link.tame != null && link.character != null && !link.character.IsDead()
               && (link.character.IsTamed() || (!link.character.IsBoss() && Bait.Calm(link.character)));

        // ------------------------------------------------------------------ attach / detach

        /// <summary>Picks a leash for the creature: preferred item first, otherwise the weakest one free.</summary>
        private static ItemDrop.ItemData Choose(Player player, Link link, ItemDrop.ItemData preferred)
        {
            // The preferred item is used only if it is a leash item, is free for this player and
            // is not a lasso, so this path never picks a lasso.
            if (preferred != null && Item.Is(preferred) && Item.Free(preferred, player) && Item.Of(preferred).kind != Kind.Lasso)
            {
                return preferred;
            }
            // Free ropes, straps and chains in ascending Kind order; the search below walks them
            // in that order.
            var free = Item.FreeOf(player, Kind.Rope, Kind.Strap, Kind.Chain).OrderBy(i => (int)Item.Of(i).kind).ToList();
            if (free.Count == 0)
            {
                return null;
            }
            float need = link.Pull;
            // Takes the first item whose configured strength covers the creature's pull, otherwise
            // the last one in the list. Example: pull 150 against strengths 100, 200, 400 picks
            // the 200 item. If no item reaches the pull, Attach warns that the leash will wear
            // out.
            return free.FirstOrDefault(i => Plugin.StrengthOf(Item.Of(i).kind).Value >= need) ?? free.Last();
        }

        internal static bool Attach(Player player, Link link, ItemDrop.ItemData preferred = null, bool message = true)
        {
            if (player == null || !CanLeash(link))
            {
                return false;
            }
            // Refreshes first, so that Leashed and Mine reflect the current ZDO before they are
            // checked.
            link.Refresh();
            if (link.Leashed && !link.Mine)
            {
                if (message)
                {
                    player.Message(MessageHud.MessageType.Center, Plugin.T("Этот зверь уже на чужом поводке",
                        "Someone else holds this creature's leash"));
                }
                return false;
            }
            // Already on this player's leash: counts as success without tagging a second item.
            if (link.Mine)
            {
                return true;
            }
            ItemDrop.ItemData item = Choose(player, link, preferred);
            if (item == null)
            {
                if (message)
                {
                    player.Message(MessageHud.MessageType.Center, Item.Count(player) == 0
                        ? Plugin.T("Нужен поводок: делается на верстаке", "You need a leash: craft one at the workbench")
                        : Plugin.T("Все поводки заняты", "All your leashes are in use"));
                }
                return false;
            }

            // Hook writes the ZDO state and tags the item; Follow then points the AI at the
            // player.
            Hook(player, link, item);
            Follow(link, player);
            Kind kind = Item.Of(item).kind;
            if (message)
            {
                string text = Plugin.T($"{Name(link)} на поводке: {Local(item)}, {link.length:0} м",
                    $"{Name(link)} is on the leash: {Local(item)}, {link.length:0} m");
                // This is the same strength-versus-pull test Choose uses, so it is true when
                // Choose fell back to the last item.
                if (link.Pull > Plugin.StrengthOf(kind).Value)
                {
                    text += Plugin.T(" — слишком сильный, поводок будет рваться", " — too strong, the leash will wear out");
                }
                player.Message(MessageHud.MessageType.Center, text);
            }
            return true;
        }

        /// <summary>Writes the holder, the leash kind and the lead length into the creature's ZDO and tags the item.</summary>
        internal static void Hook(Player player, Link link, ItemDrop.ItemData item)
        {
            // Claim returns null when the network view is missing or invalid, and then nothing is
            // written.
            ZDO zdo = Claim(link);
            if (zdo == null)
            {
                return;
            }
            Kind kind = Item.Of(item).kind;
            zdo.Set(Link.KHolder, player.GetPlayerID());
            // The last holder is written next to the holder, and Detach clears only the holder.
            zdo.Set(Link.KLastHolder, player.GetPlayerID());
            zdo.Set(Link.KKind, (int)kind, false);
            zdo.Set(Link.KCommand, (int)Command.Follow, false);
            zdo.Set(Link.KPost, ZDOID.None);
            int max = Plugin.MaxLengthOf(kind).Value;
            // The length stays in the ZDO after Detach, so a re-leashed creature keeps its old
            // lead. A value of 0 or less means none is stored, and the default is used, capped at
            // this kind's maximum.
            float length = zdo.GetFloat(Link.KLength, 0f);
            if (length <= 0f)
            {
                length = Mathf.Min(Plugin.DefaultLength.Value, max);
            }
            // Clamping also trims a length stored under a longer leash kind. Example: stored 20 m
            // with a kind maximum of 12 m becomes 12 m.
            zdo.Set(Link.KLength, Mathf.Clamp(length, Plugin.MinLength.Value, max));
            // The tag links the item to this creature's ZDO id. Item.Holding finds the item by
            // this tag, and FitToLeashes lets the creature go when no tagged item is left.
            Item.SetTag(item, Item.Id(zdo.m_uid));
            // Each new attachment starts with no strain.
            link.strain = 0f;
            link.Refresh();
            PetMap.Remember(link);
            Husbandry.Gain(link.transform.position, 1f);
            // Wild creatures, the ones that passed CanLeash through Bait, are also reported to
            // Herds.
            if (link.Wild)
            {
                Herds.Taken(link, player);
            }
            Plugin.Debug("hook " + Name(link) + " with " + Item.Of(item).prefab);
        }

        internal static void Detach(Link link, bool message = true)
        {
            ZDO zdo = Claim(link);
            if (zdo == null)
            {
                return;
            }
            // A creature hitched to a cart is unhitched before its leash is cleared.
            if (link.Hitched)
            {
                Cart.Unhitch(link);
            }
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Only the local player's bag is searched for the tagged item, so a tag held
                // elsewhere is left as it is.
                ItemDrop.ItemData item = Item.Holding(player, zdo.m_uid);
                if (item != null)
                {
                    Item.SetTag(item, null);
                }
            }
            // Clearing the holder, the post and the command puts the ZDO back into its unleashed
            // follow state, while Stay below parks the AI.
            zdo.Set(Link.KHolder, 0L);
            zdo.Set(Link.KPost, ZDOID.None);
            zdo.Set(Link.KCommand, (int)Command.Follow);
            // Stays where it stood instead of running off to an abstract anchor point.
            Stay(link, link.transform.position);
            link.Refresh();
            if (message && player != null)
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T($"{Name(link)}: поводок снят", $"{Name(link)}: leash off"));
            }
        }

        // ------------------------------------------------------------------ tether

        internal static int Tie(Player player, ZNetView target, Vector3 point, string what)
        {
            // Returns how many creatures were tied; an invalid target ties none.
            if (target == null || !target.IsValid())
            {
                return 0;
            }
            int count = 0;
            // Only creatures that are led (not already tied) and not hitched. The list is copied
            // because each tie changes link state.
            foreach (Link link in Mine.Where(l => l.Led && !l.Hitched).ToList())
            {
                // Skips creatures farther from the player than their lead plus 10 m. Example: with
                // an 8 m lead, a creature 20 m away is skipped because the limit is 18 m.
                if (Vector3.Distance(link.transform.position, player.transform.position) > link.length + 10f)
                {
                    continue;
                }
                ZDO zdo = Claim(link);
                if (zdo == null)
                {
                    continue;
                }
                zdo.Set(Link.KPost, target.GetZDO().m_uid);
                zdo.Set(Link.KAnchor, point);
                // Saves the tie point in the post's local space as well as in world space.
                zdo.Set(Link.KAnchorLocal, target.transform.InverseTransformPoint(point));
                // Parks the AI at the tie point instead of following the player.
                Stay(link, point);
                link.Refresh();
                count++;
            }
            if (count > 0)
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T($"Привязано к {what}: {count}", $"Tied to {what}: {count}"));
            }
            return count;
        }

        internal static void Untie(Player player, Link link)
        {
            ZDO zdo = Claim(link);
            if (zdo == null)
            {
                return;
            }
            // Clearing the post turns a tied creature back into a led one.
            zdo.Set(Link.KPost, ZDOID.None);
            zdo.Set(Link.KCommand, (int)Command.Follow);
            Follow(link, player);
            link.Refresh();
            player.Message(MessageHud.MessageType.Center, Plugin.T($"{Name(link)} снова у тебя на поводке", $"{Name(link)} is back on your leash"));
        }

        // ------------------------------------------------------------------ length

        internal static void SetLength(Link link, int length)
        {
            ZDO zdo = Claim(link);
            if (zdo == null)
            {
                return;
            }
            // The integer length is clamped to the range from MinLength to the maximum for this
            // kind, then stored as a float.
            zdo.Set(Link.KLength, (float)Mathf.Clamp(length, Plugin.MinLength.Value, Plugin.MaxLengthOf(link.kind).Value));
            link.Refresh();
        }

        /// <summary>
        /// Only computes the next length from the rounded current one, bounded by the minimum and
        /// the kind's maximum; nothing is written.
        /// </summary>
        internal static int Step(Link link, int delta)
            => LeashMath.Step(Mathf.RoundToInt(link.length), delta, Plugin.MinLength.Value, Plugin.MaxLengthOf(link.kind).Value);

        internal static void StepAll(int delta)
        {
            // Copies the list so that every link gets the same target even as SetLength refreshes
            // them.
            List<Link> all = Mine.ToList();
            if (all.Count == 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Plugin.T("Никого на поводке", "No one on the leash"));
                return;
            }
            // Every leash gets the first link's rounded length plus delta, so differing leads
            // become one length, each clamped to its own kind. Example: first lead 7.6 m and delta
            // +1 give 9 m, and a leash with an 8 m maximum stays at 8 m.
            int length = Mathf.RoundToInt(all[0].length) + delta;
            foreach (Link link in all)
            {
                SetLength(link, length);
            }
            // Reports the first link's length after its own clamp.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Plugin.T($"Поводок: {all[0].length:0} м", $"Leash: {all[0].length:0} m"));
        }

        // ------------------------------------------------------------------ commands

        internal static void SetCommand(Link link, Command command, Player player)
        {
            // Commands whose value is above Guard are ignored here.
            if ((int)command > (int)Command.Guard)
            {
                return;
            }
            ZDO zdo = Claim(link);
            if (zdo == null)
            {
                return;
            }
            // Any command given here unties the creature from its post first.
            if (link.Tied)
            {
                zdo.Set(Link.KPost, ZDOID.None);
            }
            zdo.Set(Link.KCommand, (int)command);
            if (command == Command.Follow)
            {
                Follow(link, player);
            }
            else
            {
                // Every command other than Follow stores the current position as the guard point
                // and keeps the creature there.
                zdo.Set(Link.KGuard, link.transform.position);
                Stay(link, link.transform.position);
            }
            link.Refresh();
        }

        // ------------------------------------------------------------------ helpers

        internal static string Name(Link link)
            => link.tame != null ? link.tame.GetHoverName() : (link.character != null ? Localization.instance.Localize(link.character.m_name) : link.name);

        internal static string Local(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

        /// <summary>Takes ownership of the leash's ZDO so that the movement drive can write to it.</summary>
        internal static ZDO Claim(Link link)
        {
            // Returns null for a missing link or an invalid view, and every caller stops there.
            if (link == null || link.nview == null || !link.nview.IsValid())
            {
                return null;
            }
            // Ownership is requested only when this client is not already the owner; the ZDO is
            // returned right after the request.
            if (!link.nview.IsOwner())
            {
                link.nview.ClaimOwnership();
            }
            return link.nview.GetZDO();
        }

        private static void Follow(Link link, Player player)
        {
            // Wild creatures and creatures without a monster AI are not given a follow target.
            if (link.monster == null || link.Wild)
            {
                return;
            }
            link.monster.ResetPatrolPoint();
            link.monster.SetFollowTarget(player.gameObject);
            // The follow value is written as the player's name.
            link.nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
        }

        /// <summary>
        /// Clears the follow target and sets a patrol point at the given position. For wild
        /// creatures the stored follow value is left untouched.
        /// </summary>
        private static void Stay(Link link, Vector3 point)
        {
            if (link.monster != null)
            {
                link.monster.SetFollowTarget(null);
                if (!link.Wild)
                {
                    link.nview.GetZDO().Set(ZDOVars.s_follow, "");
                }
            }
            // Creatures without a base AI only have their follow target cleared.
            link.ai?.SetPatrolPoint(point);
        }

        // ------------------------------------------------------------------ frame

        internal static void Tick(float dt)
        {
            refreshTimer -= dt;
            if (refreshTimer <= 0f)
            {
                refreshTimer = 0.25f;
                // Every link is refreshed, owned or not.
                foreach (Link link in Link.All)
                {
                    link.Refresh();
                }
            }

            Player player = Player.m_localPlayer;
            countTimer -= dt;
            // The bag and post checks run only while a local player exists.
            if (countTimer <= 0f && player != null)
            {
                countTimer = 1f;
                FitToLeashes(player);
                FreeFromGonePosts();
                PetMap.Update(player);
            }
            Teleport.Tick(dt);
            Cart.Tick(dt);
            Taming.Tick(dt);
            Pens.Tick();
            Tutorials.Tick(player, dt);
            Breeds.Tick();

            // Works on a copy, because Hold can detach links and change Link.All.
            foreach (Link link in Link.All.ToList())
            {
                if (link == null || !link.Leashed)
                {
                    continue;
                }
                // Leashed creatures of this player that are not tied and are within 64 m of the
                // player are claimed, so that this client can move them; creatures tied to a post
                // are not claimed.
                if (link.Mine && !link.Owner && !link.Tied && link.nview.IsValid() &&
                    Vector3.Distance(link.transform.position, player.transform.position) < 64f)
                {
                    link.nview.ClaimOwnership();
                }
                // Only the owner moves a creature. Dead, ridden or teleport-pinned creatures are
                // left alone.
                if (!link.Owner || link.character == null || link.character.IsDead() || link.Ridden ||
                    Teleport.Pinned(link))
                {
                    continue;
                }
                Hold(link, dt);
            }
        }

        private static void FitToLeashes(Player player)
        {
            foreach (Link link in Mine.ToList())
            {
                // A creature stays on the leash only while the player carries an item tagged with
                // its ZDO id.
                if (!link.nview.IsValid() || Item.Holding(player, link.nview.GetZDO().m_uid) != null)
                {
                    continue;
                }
                Detach(link, false);
                player.Message(MessageHud.MessageType.TopLeft, Plugin.T($"{Name(link)}: поводка нет в сумке — отпущен", $"{Name(link)}: its leash is not in your bag — let go"));
            }
        }

        /// <summary>Lets go of creatures tied to a post that no longer exists.</summary>
        private static void FreeFromGonePosts()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }
            // Only owned, tied creatures whose bornAt is more than 10 s in the past are checked.
            foreach (Link link in Link.All.Where(l => l != null && l.Tied && l.Owner && Time.time - l.bornAt > 10f).ToList())
            {
                // The post counts as gone when ZDOMan has no ZDO for its id.
                if (ZDOMan.instance.GetZDO(link.post) == null)
                {
                    Plugin.Debug("post gone: " + Name(link));
                    Detach(link, false);
                }
            }
        }

        // ------------------------------------------------------------------ the lead

        private static void Hold(Link link, float dt)
        {
            if (link.Hitched)
            {
                return; // it rides in the wagon's frame: leashing it to a ground point tears it loose
            }
            Vector3 anchor;
            if (!link.GroundAnchor(out anchor))
            {
                // Without a ground anchor there is nothing to enforce this frame.
                return;
            }
            Rigidbody body = link.character.m_body;
            // The rigidbody position is preferred over the transform when a body exists.
            Vector3 cpos = body != null ? body.position : link.transform.position;
            Vector3 up = Planet.Up(anchor);
            float reach = link.Reach;
            // Taut is judged on the straight 3D distance to the anchor against the reach.
            bool taut = LeashMath.TooFar(Vector3.Distance(cpos, anchor), reach);

            // Clamp reports whether it produced a pinned position inside reach and slack, and sets
            // high; both are used below.
            bool clamped = LeashMath.Clamp(Planet.ToV(cpos), Planet.ToV(anchor), Planet.ToV(up), reach,
                LeashMath.Slack(reach), out V3 pinned, out bool high);
            // The two timers grow while their condition holds and drop to zero on the first frame
            // it does not.
            link.highTime = high ? link.highTime + dt : 0f;
            link.stuckTime = taut ? link.stuckTime + dt : 0f;

            // A creature stuck too far or too high for too long is put back behind its holder.
            bool sea = link.OnShip;
            // Because && binds before ||, this means: a led creature with a holder stuck longer
            // than 1.5 s or high longer than 4 s, or a creature at sea stuck longer than 1.5 s.
            if (link.Led && link.holderPlayer != null && (link.stuckTime > 1.5f || link.highTime > 4f) ||
                sea && link.stuckTime > 1.5f)
            {
                // Both timers restart, so another warp needs a fresh run of frames.
                link.stuckTime = link.highTime = 0f;
                // At sea it goes behind the anchor, facing the way the ship faces.
                Vector3 apos = sea ? anchor : link.holderPlayer.transform.position;
                // At sea the facing comes from the post's scene instance, otherwise from the
                // holder.
                Vector3 fwd = sea ? ZNetScene.instance.FindInstance(link.post).transform.forward : link.holderPlayer.transform.forward;
                // Places the creature behind that point at the reach distance, along the local up,
                // with an offset of 0.
                Warp(link, Planet.ToU(LeashMath.Behind(Planet.ToV(apos), Planet.ToV(fwd), Planet.ToV(Planet.Up(apos)), reach, 0)));
                return;
            }

            if (sea)
            {
                Float(link); // up and down over the swell while it is at the rail
            }
            // The struggle runs every frame, and its jerk flag makes Wear below take more off the
            // item.
            bool jerk = Lasso.Struggle(link, anchor, dt);
            // With no pinned position, or while still too far, nothing is moved; only a lasso's
            // strain is updated, with both flags false.
            if (!clamped || taut)
            {
                if (link.kind == Kind.Lasso)
                {
                    link.strain = (float)LeashMath.Strain(link.strain, link.Pull, Plugin.StrengthOf(Kind.Lasso).Value, dt, false, false);
                }
                return;
            }

            // Wear can call Break, which detaches the creature, so Leashed is checked again
            // afterwards.
            Wear(link, dt, jerk);
            if (!link.Leashed)
            {
                return; // it broke
            }

            // Taut: whatever is on the far end pays part of the pull.
            Vector3 target = Planet.ToU(pinned);

            // The holder on foot takes his share of the pull.
            float carry = 0f;
            Player leader = link.holderPlayer;
            // The pull is shared only when the holder is the local player, is leading the creature
            // and is not attached to anything.
            if (link.Led && leader != null && leader == Player.m_localPlayer && !leader.IsAttached())
            {
                // The holder's share comes from PlayerShare, using the pull and the PlayerHold
                // setting.
                carry = (float)LeashMath.PlayerShare(link.Pull, Plugin.PlayerHold.Value);
                if (carry > 0f && leader.m_body != null)
                {
                    Vector3 drag = target - cpos;
                    // Subtracting the correction moves the holder toward the creature. Example: a
                    // 1 m correction with carry 0.25 moves the holder 0.25 m.
                    leader.m_body.position -= drag * carry; // my own ZDO, I drag him along
                }
            }

            // The creature keeps only 1 − carry of the correction. Example: a 1 m correction with
            // carry 0.25 moves it 0.75 m.
            target = Vector3.Lerp(cpos, target, 1f - carry);

            if (body != null)
            {
                body.position = target;
                // Moving away from the anchor is left to the leash, but the radial velocity
                // is cut off: otherwise rubber banding.
                Vector3 away = cpos - target;
                // Removes the part along up, so only the sideways direction away from the anchor
                // is handled.
                away -= up * Vector3.Dot(away, up);
                // Skips corrections that are almost zero, so a near-zero vector is never
                // normalized.
                if (away.sqrMagnitude > 1e-6f)
                {
                    away.Normalize();
                    Vector3 velocity = body.linearVelocity;
                    float outward = Vector3.Dot(velocity, away);
                    // Only outward velocity is reduced, scaled by 1 − carry; inward and sideways
                    // motion are kept.
                    if (outward > 0f)
                    {
                        body.linearVelocity = velocity - away * outward * (1f - carry);
                    }
                }
            }
            else
            {
                // A creature without a rigidbody is moved by its transform.
                link.transform.position = target;
            }
        }

        private static void Wear(Link link, float dt, bool jerk)
        {
            Player player = link.holderPlayer;
            if (player == null || player != Player.m_localPlayer)
            {
                return; // the leash wears down where it belongs: in its holder's bag
            }
            // The item is found by its ZDO-id tag; without a tagged item nothing wears.
            ItemDrop.ItemData item = Item.Holding(player, link.nview.GetZDO().m_uid);
            if (item == null)
            {
                return;
            }
            // A lasso's strength is scaled by LassoLevel of the item's quality; the other kinds
            // use the configured strength as it is.
            float strength = Plugin.StrengthOf(link.kind).Value * (link.kind == Kind.Lasso ? (float)LeashMath.LassoLevel(item.m_quality) : 1f);
            // Durability drops every frame by the wear that LeashMath computes from pull,
            // strength, dt and jerk.
            item.m_durability -= (float)LeashMath.Wear(link.Pull, strength, dt, jerk);

            // A wild creature on a lasso builds up strain: once it is full the lasso snaps and the creature is set free.
            if (link.kind == Kind.Lasso && link.Wild)
            {
                link.strain = (float)LeashMath.Strain(link.strain, link.Pull, strength, dt, true, jerk);
                // Full strain also takes 30% of the maximum durability. Example: maximum 100 and
                // durability 50 leave 20, so Break only removes the tag; from 25 it drops to −5
                // and the item is removed.
                if (link.strain >= 1f)
                {
                    item.m_durability -= item.m_shared.m_maxDurability * 0.3f;
                    Break(link, item, Plugin.T("Лассо лопнуло!", "The lasso snapped!"));
                    return;
                }
            }

            if (item.m_durability <= 0f)
            {
                Break(link, item, Plugin.T(Local(item) + " порвался!", "The " + Local(item) + " broke!"));
            }
        }

        private static void Break(Link link, ItemDrop.ItemData item, string text)
        {
            Player player = Player.m_localPlayer;
            // A worn-out item is removed from the local inventory; otherwise it stays in the bag
            // and only loses its tag.
            if (item.m_durability <= 0f)
            {
                player?.GetInventory().RemoveItem(item);
            }
            else
            {
                Item.SetTag(item, null);
            }
            // Detach runs without its own message because Break shows one.
            Detach(link, false);
            player?.Message(MessageHud.MessageType.Center, text + " " + Name(link) + Plugin.T(" свободен.", " is free."));
            Plugin.Debug("broke: " + Name(link));
        }

        /// <summary>At the surface of the sea on the end of the rope: keeps it afloat instead of sinking with the leash.</summary>
        private static void Float(Link link)
        {
            Character c = link.character;
            // Does nothing when Planet.On is set, when the creature can swim, when it is out of
            // water or when it has no body.
            if (Planet.On || c.m_canSwim || !c.InWater() || c.m_body == null)
            {
                return;
            }
            // Keeps the body no lower than 0.4 m below the liquid level, and zeroes only downward
            // velocity when it lifts it.
            float level = c.m_liquidLevel - 0.4f;
            Vector3 p = c.m_body.position;
            if (p.y < level)
            {
                p.y = level;
                c.m_body.position = p;
                Vector3 velocity = c.m_body.linearVelocity;
                if (velocity.y < 0f)
                {
                    velocity.y = 0f;
                    c.m_body.linearVelocity = velocity;
                }
            }
        }

        internal static void Warp(Link link, Vector3 pos)
        {
            // The transform and the body are both moved and the velocity is zeroed; the ZDO
            // position is also written when this client owns it.
            Rigidbody body = link.character != null ? link.character.m_body : null;
            link.transform.position = pos;
            if (body != null)
            {
                body.position = pos;
                body.linearVelocity = Vector3.zero;
            }
            if (link.Owner)
            {
                link.nview.GetZDO().SetPosition(pos);
            }
            Plugin.Debug($"warp {Name(link)} to {pos}");
        }

        /// <summary>Distance from the anchor measured across its up direction.</summary>
        internal static float Across(Link link, Vector3 anchor)
        {
            // Offset from the anchor; its part along up is removed below.
            Vector3 d = link.transform.position - anchor;
            Vector3 up = Planet.Up(anchor);
            // Example: an offset of (3, 4, 0) with up (0, 1, 0) gives 3.
            return (d - up * Vector3.Dot(d, up)).magnitude;
        }

        /// <summary>Sends leashed pets within reach against an enemy; returns how many joined.</summary>
        internal static int Assist(Character enemy, bool force = false)
        {
            // Since && binds before ||, help that is switched off stops here unless forced. A
            // null, dead or player enemy always gives 0.
            if (!Plugin.HelpInFight.Value && !force || enemy == null || enemy.IsDead() || enemy.IsPlayer())
            {
                return 0;
            }
            int count = 0;
            foreach (Link link in Mine)
            {
                if (link.monster == null || link.character == null || link.Wild)
                {
                    continue;
                }
                // Without force, a pet joins only if the game counts the enemy as its enemy.
                if (!force && !BaseAI.IsEnemy(link.character, enemy))
                {
                    continue;
                }
                Vector3 anchor;
                // The enemy must be inside the pet's reach from the anchor, widened by Strike.
                if (link.GroundAnchor(out anchor) && LeashMath.InReach(Planet.ToV(enemy.transform.position),
                        Planet.ToV(anchor), link.Reach, Strike(link, enemy)))
                {
                    link.assist = enemy;
                    // A forced assist lasts 20 s, an ordinary one 10 s.
                    link.assistUntil = Time.time + (force ? 20 : 10);
                    count++;
                }
            }
            return count;
        }

        /// <summary>A pet's weapon may reach further than its body.</summary>
        internal static float Strike(Link link, Character enemy)
        {
            // Arm is at least 2 m, or the AI attack range of the current weapon if that is larger.
            float arm = 2f;
            Humanoid h = link.character as Humanoid;
            var weapon = h != null ? h.GetCurrentWeapon() : null;
            if (weapon != null && weapon.m_shared != null)
            {
                arm = Mathf.Max(arm, weapon.m_shared.m_aiAttackRange);
            }
            // Example: pet radius 0.5, arm 2 and enemy radius 1 give 3.5 m.
            return link.character.GetRadius() + arm + (enemy != null ? enemy.GetRadius() : 0f);
        }
    }
}

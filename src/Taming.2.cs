/*
 * Decides how fast an untamed animal's taming time runs down, and adds time back when the animal
 * is frightened or boxed in. Tick runs about once a second over every owned link. Tamed animals
 * are fed and sent after food. Untamed ones are checked at jittered intervals for being shut in or
 * alarmed. Animals without a MonsterAI are tamed by AnimalStep, SeekFood and WalkToFood. Augment
 * must run first, because it builds the extra species table and clears the caches that FoodsOf and
 * OwnFoods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Leash
{
    /// <summary>
    /// Making an animal tame.
    ///
    /// Taming time only falls while the animal is calm and fed. An animal that is alarmed,
    /// scared or shut in too small a space loses progress instead.
    /// </summary>
    internal static class Taming
    {
        /// <summary>
        /// These two keys are hashed from fixed strings so that every peer reads the same ZDO
        /// entries for the trapped flag and the scare deadline.
        /// </summary>
        internal static readonly int KTrapped = "welvotra_leash_trapped".GetStableHashCode();
        internal static readonly int KScared = "welvotra_leash_scared".GetStableHashCode();

        // added prefabs and the recipes worked out for them
        private static readonly Dictionary<string, LeashMath.Species> extra = new Dictionary<string, LeashMath.Species>();
        /// <summary>
        /// Shared scratch buffers that ShutIn refills on each call; the length of reach sets the
        /// number of rays cast.
        /// </summary>
        private static readonly double[] reach = new double[16];
        private static readonly List<double> rim = new List<double>();
        /// <summary>
        /// This set is never cleared, so a prefab given a Tameable on an earlier Augment run keeps
        /// receiving the worked-out foods on later runs.
        /// </summary>
        private static readonly HashSet<string> ours = new HashSet<string>();

        // what an animal's food recipe comes to, by animal name; cleared when the list changes
        private static readonly Dictionary<string, List<ItemDrop>> foodsByName = new Dictionary<string, List<ItemDrop>>();

        // set while progress is added back, so the clamp does not bring it straight up again
        private static bool bypass;
        /// <summary>
        /// Starts at zero, so the first call to Tick does its work at once.
        /// </summary>
        private static float timer;

        /// <summary>
        /// Reads the networked flag, so non-owners see the state the owner wrote; a null character,
        /// or one with no valid view, counts as not trapped.
        /// </summary>
        internal static bool Trapped(Character c)
        {
            ZNetView n = c == null ? null : c.GetComponent<ZNetView>();
            return n != null && n.IsValid() && n.GetZDO().GetBool(KTrapped, false);
        }

        /// <summary>
        /// The ZDO holds a game-time deadline, and the animal counts as scared only until ZNet time
        /// passes it.
        /// </summary>
        private static bool Scared(Character c)
        {
            ZNetView n = c.GetComponent<ZNetView>();
            return n != null && n.IsValid() && ZNet.instance != null
                && n.GetZDO().GetFloat(KScared, 0f) > ZNet.instance.GetTimeSeconds();
        }

        /// <summary>
        /// Only the owner writes, and each call overwrites the deadline; at time 1000 with 20
        /// seconds it becomes 1020, even if an earlier deadline was later.
        /// </summary>
        internal static void Frighten(Character c, float seconds)
        {
            ZNetView n = c == null ? null : c.GetComponent<ZNetView>();
            if (n != null && n.IsValid() && n.IsOwner() && ZNet.instance != null)
            {
                n.GetZDO().Set(KScared, (float)(ZNet.instance.GetTimeSeconds() + seconds));
            }
        }

        /// <summary>
        /// Adjusts the amount about to come off the taming time. It leaves the amount untouched
        /// while Add is putting time back, or when the animal is already tamed.
        /// </summary>
        internal static void Step(Tameable tame, ref float time)
        {
            if (bypass)
            {
                return;
            }
            Character c = tame.GetComponent<Character>();
            if (c == null || c.IsTamed())
            {
                return;
            }

            if (Plugin.On(Plugin.TamingRules))
            {
                // Any animal that carries a Growup component is treated as young.
                bool young = tame.GetComponent<Growup>() != null;
                // Fear counts only for an animal that is trapped and not held on a leash.
                bool fear = Plugin.On(Plugin.Fear) && Trapped(c) && c.GetComponent<Link>()?.Leashed != true;
                time = (float)LeashMath.TameStep(time, young, Bait.Calm(c), fear,
                    Plugin.On(Plugin.HardTaming), Plugin.AdultSlower.Value, Plugin.YoungFaster.Value,
                    Plugin.SlipBack.Value, Plugin.ScareBack.Value);
            }
            // Only a positive decrease is scaled by the husbandry factor for the spot, and only
            // then is husbandry gain credited.
            if (time > 0f)
            {
                time *= Husbandry.Speed(c.transform.position);

                Husbandry.Gain(c.transform.position, 0.5f);
            }
        }

        /// <summary>
        /// Caps the stored remaining time at the full taming time. A missing value is read as the
        /// full time, so it is left alone. Non-owners never write.
        /// </summary>
        internal static void Clamp(Tameable tame)
        {
            ZNetView n = tame.GetComponent<ZNetView>();
            if (n == null || !n.IsValid() || !n.IsOwner())
            {
                return;
            }
            float left = n.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            if (left > tame.m_tamingTime)
            {
                n.GetZDO().Set(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            }
        }

        // add taming time back, for a scare or for being shut in
        private static void Add(Tameable tame, float seconds)
        {
            // The flag is raised so that Step, if it is reached during this call, does not rescale
            // the negative amount. The finally block clears it even when the call throws.
            bypass = true;
            try
            {
                tame.DecreaseRemainingTime(-seconds);
                Clamp(tame);
            }
            finally
            {
                bypass = false;
            }
        }

        /// <summary>
        /// True once at least a second of progress exists. With a taming time of 1800, a stored
        /// 1799.5 does not count, while 1798 does.
        /// </summary>
        private static bool Started(Tameable tame)
        {
            ZNetView n = tame.GetComponent<ZNetView>();
            return n != null && n.IsValid() && n.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime)
                < tame.m_tamingTime - 1f;
        }

        internal static void Tick(float dt)
        {
            // Throttles the whole pass to about once a second, whatever the frame rate.
            timer -= dt;
            if (timer > 0f)
            {
                return;
            }
            timer = 1f;

            float now = Time.time;
            // Iterates over a snapshot, so links that are added or removed during the pass do not
            // disturb the loop.
            foreach (Link link in Link.All.ToList())
            {
                // The Owner check keeps every ZDO write below on the machine that owns the
                // creature.
                if (link == null || link.character == null || link.tame == null || !link.Owner
                    || link.character.IsDead())
                {
                    continue;
                }

                // a herd that is kept fed does not get hungry
                if (link.character.IsTamed())
                {
                    // Feeding and hunger for tamed animals run on every pass, ahead of the
                    // fear-check gate.
                    Herds.KeepFed(link);
                    Traits.Hungry(link, 1f);
                }

                if (now < link.fearCheckAt)
                {
                    continue;
                }
                // The random factor spreads the checks out. With FearCheckSeconds at 3, the next
                // check falls 2.4 to 3.6 seconds later.
                link.fearCheckAt = now + Plugin.FearCheckSeconds.Value * UnityEngine.Random.Range(0.8f, 1.2f);

                // Tamed animals only look for food at a check. None of the fear or progress logic
                // below applies to them.
                if (link.character.IsTamed())
                {
                    if (link.monster == null && FoodsOf(link) != null)
                    {
                        SeekFood(link);
                    }
                    continue;
                }

                // Only an animal that is being tamed, fed or calm can count as shut in. A hungry
                // wild animal that has no progress yet is never flagged.
                bool busy = Started(link.tame) || !link.tame.IsHungry() || Bait.Calm(link.character);
                bool shut = Plugin.On(Plugin.Fear) && !link.Leashed && busy && ShutIn(link);
                // The flag is rewritten when either the local copy or the networked one disagrees,
                // which brings the ZDO back in line with what this check found.
                if (shut != link.trapped || shut != Trapped(link.character))
                {
                    link.trapped = shut;
                    link.nview.GetZDO().Set(KTrapped, shut);
                    if (shut)
                    {
                        // Remembers the spot where it was found shut in, as the centre that Panic
                        // wanders around.
                        link.panicAt = link.transform.position;

                        Bait.Disturbed(link.character);
                        Plugin.Debug("shut in: " + link.character.m_name);
                    }
                }

                // one that is still being tamed and has been frightened: progress goes back
                if (Plugin.On(Plugin.TamingRules) && Plugin.On(Plugin.HardTaming) && !shut
                    && link.ai != null && Started(link.tame) && !link.Young
                    && (link.ai.IsAlerted() || Scared(link.character)))
                {
                    // The time added is ScareBack × FearCheckSeconds ÷ 3 per check. With 10 and 3,
                    // that is 10 seconds each time. Young animals are exempt.
                    Add(link.tame, Plugin.ScareBack.Value * Plugin.FearCheckSeconds.Value / 3f);
                }
                else if (shut && Started(link.tame))
                {
                    // Being shut in costs progress even with the taming rules off, but never in
                    // the same check as the fright branch above.
                    Add(link.tame, Plugin.ScareBack.Value * Plugin.FearCheckSeconds.Value / 3f);
                }

                // Only animals with no MonsterAI are tamed by this class's own eating and taming
                // step.
                if (link.monster == null && FoodsOf(link) != null)
                {
                    AnimalStep(link);
                }
            }
        }

        /// <summary>
        /// Whether the animal is shut in: its pen is smaller than it needs, it stands in a pit,
        /// or the ground it can walk on around it is smaller than the area it needs.
        /// </summary>
        private static bool ShutIn(Link link)
        {
            // Checks run from cheapest to most costly: a large enough pen clears the animal at
            // once, a pit flags it, and only then is the navmesh probed.
            float radius = link.character.GetRadius();
            double need = LeashMath.NeededArea(radius,
                Plugin.MinPenArea.Value, Plugin.PenAreaPerSize.Value);
            Pens.Pen pen = Pens.At(link.transform.position);
            if (pen != null && pen.area >= need)
            {
                return false;
            }

            // ground heights in a ring around the animal
            Vector3 at = link.transform.position;
            // a and b span the plane at right angles to the local up. When up lies nearly along
            // forward the first cross product is tiny, so right is used instead.
            Vector3 n = Planet.Up(at);
            rim.Clear();
            Vector3 a = Vector3.Cross(n, Vector3.forward);
            if (a.sqrMagnitude < 0.01f)
            {
                a = Vector3.Cross(n, Vector3.right);
            }
            a.Normalize();
            Vector3 b = Vector3.Cross(n, a);
            // The ring sits 2.5 units beyond the animal's radius. The casts start 10 units above
            // it, and heights are measured along up relative to the animal.
            float step = radius + 2.5f;
            for (int i = 0; i < 8; i++)
            {
                float ang = i * Mathf.PI / 4f;
                Vector3 d = a * Mathf.Cos(ang) + b * Mathf.Sin(ang);
                if (Planet.Ground(at + d * step + n * 10f, out Vector3 h))
                {
                    rim.Add(Vector3.Dot(h - at, n));
                }
            }

            // The pit test needs at least 6 of the 8 ground hits; with fewer hits it is skipped.
            if (rim.Count >= 6 && LeashMath.Pit(rim, Plugin.PitDepth.Value))
            {
                return true;
            }

            // the ground it is actually free to walk on
            if (Pathfinding.instance == null || link.ai == null)
            {
                return false;
            }
            var filter = new NavMeshQueryFilter
            {
                agentTypeID = Pathfinding.instance.GetAgentID(link.ai.m_pathAgentType),
                areaMask = ~0
            };
            // Finding no navmesh within 2 units also means not shut in.
            if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 2f, filter))
            {
                return false;
            }

            // out a little further than the side of the area it needs
            float far = (float)Math.Sqrt(need) * 1.5f + radius;
            for (int i = 0; i < reach.Length; i++)
            {
                float ang = i * Mathf.PI * 2f / reach.Length;
                Vector3 d = a * Mathf.Cos(ang) + b * Mathf.Sin(ang);
                Vector3 way = hit.position + d * far;

                // out to where it stops - a wall, a cliff, water
                reach[i] = NavMesh.Raycast(hit.position, way, out NavMeshHit edge, filter)
                    ? edge.distance : far;
            }
            // Each of the 16 ray lengths is how far open ground runs that way, or the full reach
            // when nothing stops it. Their star-shaped area is compared with the needed area.
            return LeashMath.StarArea(reach) < need;
        }

        internal static void Augment(ZNetScene scene)
        {
            // Caches are cleared before the LeashOnly return, so switching to leash-only leaves no
            // added species behind.
            extra.Clear();
            foodsByName.Clear();
            Guide.Clear();

            if (Plugin.LeashOnly.Value)
            {
                return;
            }
            foreach (LeashMath.Species s in LeashMath.ParseSpecies(Plugin.Species.Value))
            {
                GameObject g = scene.GetPrefab(s.Prefab);
                // A prefab must exist and have both a Character and a BaseAI.
                if (g == null || g.GetComponent<Character>() == null || g.GetComponent<BaseAI>() == null)
                {
                    continue; // not an animal, or not there
                }

                // the recipe the animal wants
                List<ItemDrop> foods = s.Foods.Select(f => scene.GetPrefab(f)?.GetComponent<ItemDrop>())
                    .Where(d => d != null).ToList();
                // A species none of whose foods resolve to an ItemDrop is skipped entirely: no
                // Tameable is added and no entry goes into extra.
                if (foods.Count == 0)
                {
                    continue;
                }

                // Prefabs that are already tameable keep their own settings. Only new Tameables
                // get the worked-out time, a 600-second fed duration and command support.
                if (g.GetComponent<Tameable>() == null)
                {
                    // taming, at the time that was worked out
                    Tameable tame = g.AddComponent<Tameable>();
                    ours.Add(s.Prefab);
                    tame.m_tamingTime = (float)s.Seconds;
                    tame.m_fedDuration = 600f;
                    tame.m_commandable = true;
                    Plugin.Log($"tameable: {s.Prefab} ({s.Seconds:0} s)");
                }

                MonsterAI monster = g.GetComponent<MonsterAI>();
                // Foods are merged only into prefabs this class made tameable, or into ones with
                // no food list of their own. Items already listed are not added twice.
                if (monster != null && (ours.Contains(s.Prefab) || monster.m_consumeItems == null
                        || monster.m_consumeItems.Count == 0))
                {
                    // things that came with the game keep the food they came with;
                    // only ours get what was worked out
                    monster.m_consumeItems ??= new List<ItemDrop>();
                    foreach (ItemDrop f in foods)
                    {
                        if (!monster.m_consumeItems.Contains(f))
                        {
                            monster.m_consumeItems.Add(f);
                        }
                    }
                }

                // A later entry for the same prefab replaces an earlier one.
                extra[s.Prefab] = s;
            }
        }

        /// <summary>What an animal eats: its own diet, or else what its adult form eats.</summary>
        internal static List<ItemDrop> FoodsOf(Link link)
        {
            // Lookup order: the link's own diet, then a non-empty MonsterAI list, then the cached
            // result for the prefab name.
            if (link.diet != null)
            {
                return link.diet;
            }
            if (link.monster != null && link.monster.m_consumeItems != null && link.monster.m_consumeItems.Count > 0)
            {
                return link.monster.m_consumeItems;
            }
            if (ZNetScene.instance == null)
            {
                return null;
            }
            string name = Utils.GetPrefabName(link.gameObject);
            // A null result is cached too, so a failed lookup is not repeated until Augment clears
            // the cache.
            if (!foodsByName.TryGetValue(name, out List<ItemDrop> known))
            {
                // The name mapper sends only this animal's own name to its adult's name; any other
                // name maps to null.
                foodsByName[name] = known = LeashMath.FoodsFor<List<ItemDrop>>(name,
                    n => n == name ? Herds.AdultName(link) : null, OwnFoods);
            }
            return known;
        }

        /// <summary>
        /// Unlike FoodsOf, this lookup is not cached.
        /// </summary>
        internal static List<ItemDrop> FoodsOfPrefab(string prefab)
        {
            return ZNetScene.instance == null ? null
                : LeashMath.FoodsFor<List<ItemDrop>>(prefab, Herds.AdultOf, OwnFoods);
        }

        // what an animal of this name eats, whether the game gave it a diet or we did
        private static List<ItemDrop> OwnFoods(string prefab)
        {
            // Foods from the extra table come first and are resolved again from their names on
            // each call. An empty result is returned as null.
            if (extra.TryGetValue(prefab, out LeashMath.Species s))
            {
                List<ItemDrop> drops = s.Foods.Select(f => ZNetScene.instance.GetPrefab(f))
                    .Where(p => p != null).Select(p => p.GetComponent<ItemDrop>())
                    .Where(d => d != null).ToList();
                return drops.Count > 0 ? drops : null;
            }
            GameObject animal = ZNetScene.instance.GetPrefab(prefab);
            MonsterAI m = animal != null ? animal.GetComponent<MonsterAI>() : null;
            return m != null && m.m_consumeItems != null && m.m_consumeItems.Count > 0
                ? m.m_consumeItems : null;
        }

        /// <summary>Whether an item is something this animal will take as food.</summary>
        private static bool EatsItem(Link link, ItemDrop drop)
        {
            // An item matches on the food's shared name. It also matches when it is bait whose
            // foods list contains the name of something the animal eats.
            List<ItemDrop> foods = FoodsOf(link);
            if (foods == null || drop == null || drop.m_itemData == null)
            {
                return false;
            }
            string name = drop.m_itemData.m_shared.m_name;
            Bait.Spec bait = Bait.Of(drop.m_itemData);
            return foods.Any(f => f.m_itemData.m_shared.m_name == name
                || (bait != null && bait.foods.Contains(f.m_itemData.m_shared.m_name)));
        }

        private static void AnimalStep(Link link)
        {
            Tameable tame = link.tame;
            // Looks for food on every step, before the fed test below.
            SeekFood(link);

            // a fed animal that is not alarmed comes closer to being tame
            if (!tame.IsHungry() && !link.ai.IsAlerted())
            {
                // The decrease works out to FearCheckSeconds. With 3, each check takes 3 seconds
                // off.
                tame.DecreaseRemainingTime(3f * Plugin.FearCheckSeconds.Value / 3f);
                Clamp(tame);
                // When no time remains the animal is tamed; otherwise the soothe effect shows the
                // progress.
                if (tame.GetRemainingTime() <= 0f)
                {
                    MakeTame(link);
                }
                else
                {
                    tame.m_sootheEffect.Create(link.transform.position, link.transform.rotation);
                }
            }
        }

        private static void SeekFood(Link link)
        {
            // Does nothing while the animal is fed or already has a target.
            if (!link.tame.IsHungry() || link.foodTarget != null)
            {
                return;
            }
            // An alerted animal ignores food unless it is calm or leashed.
            if (link.ai.IsAlerted() && !Bait.Calm(link.character) && !link.Leashed)
            {
                return;
            }
            // Starts at the bait radius and shrinks as nearer items are found, so the nearest
            // eligible item wins.
            float best = Plugin.BaitRadius.Value;
            foreach (ItemDrop item in ItemDrop.s_instances)
            {
                if (item == null)
                {
                    continue;
                }

                float dist = Vector3.Distance(item.transform.position, link.transform.position);
                bool sweet = item.GetComponent<ZNetView>()?.GetZDO()?.GetLong(Bait.KBait, 0L) != 0L;
                // Plain items count only within 6 units, and baited items (non-zero KBait) within
                // the bait radius. With a radius of 10, a plain item at 7 is passed over and a
                // baited one at 7 is taken.
                if (dist >= best || (!sweet && dist > 6f))
                {
                    continue;
                }
                if (!EatsItem(link, item))
                {
                    continue;
                }
                // only things in the same pen count - food across the wall is not food
                if (Pens.At(item.transform.position) != Pens.At(link.transform.position))
                {
                    // Pens are compared by reference, so two items outside any pen also match.
                    continue;
                }
                best = dist;
                link.foodTarget = item;
            }
        }

        internal static void MakeTame(Link link)
        {
            // Calling this again on a tamed animal does nothing.
            if (link.character.IsTamed())
            {
                return;
            }
            // A creature with a MonsterAI goes through the game's own taming. One without gets
            // flagged as tamed, calmed and credited with husbandry.
            if (link.monster != null)
            {
                link.monster.MakeTame(); // their own becoming tame, and what it does
            }
            else
            {
                link.character.SetTamed(true);
                link.ai.SetAlerted(false);

                Husbandry.Gain(link.transform.position, 15f);
            }
            link.tame.m_tamedEffect.Create(link.transform.position, link.transform.rotation);
            // The message goes only to the closest player within 30 units, if there is one.
            Player near = Player.GetClosestPlayer(link.transform.position, 30f);
            near?.Message(MessageHud.MessageType.Center, link.character.m_name + " $hud_tamedone");

            Herds.Raised(link);
        }

        internal static void WalkToFood(BaseAI ai, Link link, float dt)
        {
            ItemDrop food = link.foodTarget;
            // A target that is destroyed or whose network view has gone invalid is dropped.
            if (food == null || !food.GetComponent<ZNetView>().IsValid())
            {
                link.foodTarget = null;
                return;
            }
            if (link.ai.IsAlerted() && !Bait.Calm(link.character) && !link.Leashed)
            {
                link.foodTarget = null;
                return;
            }

            // creature's own radius, not a fixed number
            if (Vector3.Distance(food.transform.position, link.transform.position)
                > 1.6f + link.character.GetRadius())
            {
                // The reach grows with the creature's radius: 1.6 + 0.5 = 2.1 for a radius of 0.5.
                ai.MoveTo(dt, food.transform.position, 1f, false);
            }
            else
            {
                ai.StopMoving();
                // If no item could be taken, the target is kept and eating is tried again on the
                // next call.
                if (!food.RemoveOne())
                {
                    return;
                }
                // The taming component and the bait handling both see the meal before the target
                // is cleared.
                link.tame.OnConsumedItem(food);
                Bait.Ate(link.tame, food);
                link.foodTarget = null;
            }
        }

        /// <summary>
        /// An animal that is shut in wanders about the spot where it was found shut in,
        /// and stays alarmed.
        /// </summary>
        internal static void Panic(BaseAI ai, Link link, float dt)
        {
            // Also forces the alert back on each call, so a panicking animal never settles while
            // this runs.
            ai.RandomMovement(dt, link.panicAt, false);
            if (!ai.IsAlerted())
            {
                ai.SetAlerted(true);
            }
        }
    }
}

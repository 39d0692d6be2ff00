using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Leash
{
    // Taming rules: a creature shut in a pen or pit loses taming progress, an alarmed or scared one slips back,
    // and one calmed with bait gets ahead. Animals from the species list become tameable with their listed foods.
    internal static class Taming
    {
        /// <summary>
        /// Both keys are stored on the creature's ZDO, so every peer reads the same trapped flag
        /// and scare deadline.
        /// </summary>
        internal static readonly int KTrapped = "welvotra_leash_trapped".GetStableHashCode();
        internal static readonly int KScared = "welvotra_leash_scared".GetStableHashCode();
        private static readonly Dictionary<string, LeashMath.Species> extra = new Dictionary<string, LeashMath.Species>();
        /// <summary>
        /// Sixteen navmesh rays around the creature, reused on every check so the pen test
        /// allocates nothing.
        /// </summary>
        private static readonly double[] reach = new double[16];
        private static readonly List<double> rim = new List<double>();
        private static readonly HashSet<string> ours = new HashSet<string>();
        /// <summary>
        /// Set while Add moves the meter itself, so Step does not scale that change a second time.
        /// </summary>
        private static bool bypass;
        private static float timer;


        /// <summary>
        /// False for a null creature or an invalid view, so callers need no checks of their own.
        /// </summary>
        internal static bool Trapped(Character c)
        {
            var z = c != null ? c.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() && z.GetZDO().GetBool(KTrapped, false);
        }


        /// <summary>
        /// Scared holds until the stored network time has passed; a creature never frightened reads
        /// 0 and is not scared.
        /// </summary>
        private static bool Scared(Character c)
        {
            var z = c.GetComponent<ZNetView>();
            return z != null && z.IsValid() && ZNet.instance != null && z.GetZDO().GetFloat(KScared, 0f) > ZNet.instance.GetTimeSeconds();
        }

        // Scares the creature for the given number of seconds; while it is scared, hard taming moves its meter back.
        internal static void Frighten(Character c, float seconds)
        {
            var z = c != null ? c.GetComponent<ZNetView>() : null;
            // Only the owner writes, so a peer that does not own the creature cannot overwrite the
            // deadline.
            if (z != null && z.IsValid() && z.IsOwner() && ZNet.instance != null)
                z.GetZDO().Set(KScared, (float)(ZNet.instance.GetTimeSeconds() + seconds));
        }


        /// <summary>
        /// Adjusts the taming time of one feeding step: the taming rules first, then the husbandry
        /// speed of the place.
        /// </summary>
        internal static void Step(Tameable tame, ref float time)
        {
            // Skipped while Add is running, or the time Add puts back would be reshaped again
            // here.
            if (bypass) return;
            var c = tame.GetComponent<Character>();
            if (c == null || c.IsTamed()) return;
            if (Plugin.On(Plugin.TamingRules))
            {
                bool young = tame.GetComponent<Growup>() != null;
                // A creature held on the rope counts as led, not trapped, even if the trapped flag
                // is still set.
                bool trapped = Plugin.On(Plugin.Fear) && Trapped(c) && !(c.GetComponent<Link>()?.Leashed ?? false);
                // A beast that came along of its own will, with food for it, is already past the first steps.
                time = (float)LeashMath.TameStep(time, young, Bait.Calm(c), trapped, Plugin.On(Plugin.HardTaming), Plugin.AdultSlower.Value,
                    Plugin.YoungFaster.Value, Plugin.SlipBack.Value, Plugin.ScareBack.Value);
            }
            // Only time that still moves the meter forward is scaled; zero or negative steps are
            // left as they are.
            if (time > 0f)
            {
                time *= Husbandry.Speed(c.transform.position);
                Husbandry.Gain(c.transform.position, 0.5f);
            }
        }

        // The remaining taming time never goes above the full taming time.
        internal static void Clamp(Tameable tame)
        {
            var view = tame.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            float left = view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            if (left > tame.m_tamingTime) view.GetZDO().Set(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
        }

        /// <summary>
        /// Passing a negative decrease puts time back on the meter, and Clamp keeps it at or below
        /// the full taming time.
        /// </summary>
        private static void Add(Tameable tame, float seconds)
        {
            bypass = true;
            try { tame.DecreaseRemainingTime(-seconds);
                Clamp(tame); }
            finally { bypass = false; }
        }


        private static bool Started(Tameable tame)
        {
            var z = tame.GetComponent<ZNetView>();
            // The one-second margin keeps rounding or a tiny tick from counting as started.
            return z != null && z.IsValid() && z.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) < tame.m_tamingTime - 1f;
        }


        /// <summary>
        /// Runs once a second at most; each creature has its own fear check time on top of that.
        /// </summary>
        internal static void Tick(float dt)
        {
            timer -= dt;
            if (timer > 0f) return;
            timer = 1f;
            float now = Time.time;
            // Copied to a list so links can come or go while the loop runs.
            foreach (var link in Link.All.ToList())
            {
                // Only the owner of a creature changes its state, so two peers never step the same
                // creature.
                if (link == null || link.character == null || link.tame == null || !link.Owner || link.character.IsDead()) continue;
                if (link.character.IsTamed())
                {
                    Herds.KeepFed(link);
                    continue;
                }
                if (now < link.fearCheckAt) continue;
                // Up to a fifth of random spread, so checks on many creatures do not all fall on
                // the same frame; with 6 s that is 4.8 to 7.2 s.
                link.fearCheckAt = now + Plugin.FearCheckSeconds.Value + UnityEngine.Random.Range(-0.2f, 0.2f) * Plugin.FearCheckSeconds.Value;
                // The meter only stands once the creature has eaten the first feed of hay or it is being brought along with a handful in the hand:
                // before that there is nothing in it to be shut in and so nothing taken away either, or every bird would be frightened into tame by the pen.
                bool started = Started(link.tame) || !link.tame.IsHungry() || Bait.Calm(link.character);
                // Not while it is being held on the rope: that is not a trap but bringing it along, and it goes the other way.
                bool shut = Plugin.On(Plugin.Fear) && !link.Leashed && started && ShutIn(link);
                // Also written when the stored flag differs from the local one, so a flag left by
                // another owner gets corrected.
                if (shut != link.trapped || shut != Trapped(link.character))
                {
                    link.trapped = shut;
                    link.nview.GetZDO().Set(KTrapped, shut);
                    if (shut)
                    {
                        // The place where it was shut in is kept as the centre for the panic
                        // movement.
                        link.panicAt = link.transform.position;
                        Bait.Disturbed(link.character);
                        Plugin.Debug("shut in: " + link.character.m_name);
                    }
                }
                // With hard taming, an adult whose taming has started loses progress while it is alarmed or scared;
                // one that is shut in loses progress as well.
                if (Plugin.On(Plugin.TamingRules) && Plugin.On(Plugin.HardTaming) && !shut && link.ai != null && Started(link.tame) && !link.Young &&
                    (link.ai.IsAlerted() || Scared(link.character))) Add(link.tame, Plugin.ScareBack.Value * Plugin.FearCheckSeconds.Value / 3f);
                else if (shut && Started(link.tame)) Add(link.tame, Plugin.ScareBack.Value * Plugin.FearCheckSeconds.Value / 3f);
                // Only animals without a MonsterAI that come from the species list get the animal
                // step.
                if (link.monster == null && extra.ContainsKey(Utils.GetPrefabName(link.gameObject))) AnimalStep(link);
            }
        }

        // Shut in: standing in a pit, or with too little walkable ground around it for its size.
        private static bool ShutIn(Link link)
        {
            // The pit test uses 8 ground probes at radius plus 2.5 m; the reach test uses 16
            // navmesh rays.
            float radius = link.character.GetRadius();
            const int nsectors = 8;
            double need = LeashMath.NeededArea(radius, Plugin.MinPenArea.Value, Plugin.PenAreaPerSize.Value);
            // A fenced pen with enough area for the creature is not a trap.
            var fenced = Pens.At(link.transform.position);
            if (fenced != null && fenced.area >= need) return false;
            Vector3 here = link.transform.position, up = Planet.Up(here);
            rim.Clear();
            // a and b span the plane at right angles to up; forward falls back to right when up
            // points almost along it.
            Vector3 a = Vector3.Cross(up, Vector3.forward); if (a.sqrMagnitude < 0.01f) a = Vector3.Cross(up, Vector3.right); a.Normalize();
            Vector3 b = Vector3.Cross(up, a);
            float run = radius + 2.5f;
            for (int s = 0; s < nsectors; s++)
            {
                float angle = s * Mathf.PI * 2f / nsectors;
                // Each probe starts 10 m above the ring so the ground cast finds the surface below
                // it.
                Vector3 foot, from = here + (a * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * run + up * 10f;
                if (Planet.Ground(from, out foot)) rim.Add(Vector3.Dot(foot - here, up));
            }
            // At least 6 of the 8 probes must hit ground, or there is too little to call it a pit.
            if (rim.Count >= 6 && LeashMath.Pit(rim, Plugin.PitDepth.Value)) return true;
            if (Pathfinding.instance == null || link.ai == null) return false;
            int agent = Pathfinding.instance.GetAgentID(link.ai.m_pathAgentType);
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 };
            // A creature more than 2 m from the navmesh is not judged, so it is not counted as
            // shut in.
            if (!UnityEngine.AI.NavMesh.SamplePosition(here, out UnityEngine.AI.NavMeshHit spot, 2f, filter)) return false;
            // Rays reach one and a half times the side of a square of the needed area; with need
            // 16 and radius 1 that is 7 m.
            float far = (float)Math.Sqrt(need) * 1.5f + radius;
            for (int s = 0; s < reach.Length; s++)
            {
                float angle = s * Mathf.PI * 2f / reach.Length;
                Vector3 to = spot.position + (a * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * far;
                reach[s] = UnityEngine.AI.NavMesh.Raycast(spot.position, to, out UnityEngine.AI.NavMeshHit hit, filter) ? hit.distance : far;
            }
            // The area the rays reach, taken as a star shape, is compared with the area the
            // creature needs.
            return LeashMath.StarArea(reach) < need;
        }

        // Species from the configured list get a Tameable (if they lack one) and their listed foods; extra remembers them.
        internal static void Augment(ZNetScene scene)
        {
            // Cleared first, so a second run after a config change builds the list again from
            // scratch.
            extra.Clear();
            if (Plugin.LeashOnly.Value) return;
            foreach (var s in LeashMath.ParseSpecies(Plugin.Species.Value))
            {
                var prefab = scene.GetPrefab(s.Prefab);
                if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<BaseAI>() == null) continue;
                var drops = s.Foods.Select(f => scene.GetPrefab(f)?.GetComponent<ItemDrop>()).Where(d => d != null).ToList();
                // A species none of whose foods resolve to an item is skipped, so it never becomes
                // tameable.
                if (drops.Count == 0) continue;
                if (prefab.GetComponent<Tameable>() == null)
                {
                    var tame = prefab.AddComponent<Tameable>();
                    // Remembered as ours, told apart from a taming the creature already had.
                    ours.Add(s.Prefab);
                    tame.m_tamingTime = (float)s.Seconds;
                    // Ten minutes a meal.
                    tame.m_fedDuration = 600f;
                    tame.m_commandable = true;
                    Plugin.Log($"tameable: {s.Prefab} ({s.Seconds:0} s)");
                }
                var monster = prefab.GetComponent<MonsterAI>();
                // Foods are added to a creature the mod made tameable, or to one with no foods of
                // its own; an existing diet is left alone.
                if (monster != null && (ours.Contains(s.Prefab) || monster.m_consumeItems == null || monster.m_consumeItems.Count == 0))
                {
                    monster.m_consumeItems ??= new List<ItemDrop>();
                    foreach (var d in drops)
                        if (!monster.m_consumeItems.Contains(d)) monster.m_consumeItems.Add(d);
                }
                extra[s.Prefab] = s;
            }
        }

        // What a creature takes as food: one of its own list, or the list Augment put on an animal; null for the ones the mod does not follow.
        internal static List<ItemDrop> FoodsOf(Link link)
        {
            if (link.monster != null) return link.monster.m_consumeItems;
            // Null when the scene is gone, as well as for creatures the mod does not follow.
            if (!extra.TryGetValue(Utils.GetPrefabName(link.gameObject), out var s) || ZNetScene.instance == null) return null;
            return s.Foods.Select(f => ZNetScene.instance.GetPrefab(f)?.GetComponent<ItemDrop>()).Where(d => d != null).ToList();
        }

        // Whether an item is food for a creature's kind: by its name, or by the foods listed in the item's bait spec.
        private static bool EatsItem(Link link, ItemDrop drop)
        {
            var foods = FoodsOf(link);
            if (foods == null || drop == null || drop.m_itemData == null) return false;
            string name = drop.m_itemData.m_shared.m_name;
            var spec = Bait.Of(drop.m_itemData);
            // Items match by their shared name, so every stack of the same item counts.
            return foods.Any(f => f.m_itemData.m_shared.m_name == name || (spec != null && spec.foods.Contains(f.m_itemData.m_shared.m_name)));
        }


        // One check for an animal the mod made tameable: a hungry one looks for food, a fed and calm one gets closer to tame.
        private static void AnimalStep(Link link)
        {
            var tame = link.tame;

            // A hungry creature that is calm, baited or leashed picks the nearest food it eats, in the same pen as itself.
            if (tame.IsHungry() && link.foodTarget == null && (!link.ai.IsAlerted() || Bait.Calm(link.character) || link.Leashed))
            {
                float best = Plugin.BaitRadius.Value;
                foreach (var drop in ItemDrop.s_instances)
                {
                    if (drop == null) continue;
                    float dist = Vector3.Distance(drop.transform.position, link.transform.position);
                    // A drop with no bait owner reads 0; a drop without a view or ZDO gives null,
                    // so it does not count as free.
                    bool free = drop.GetComponent<ZNetView>()?.GetZDO()?.GetLong(Bait.KBait) == 0L;
                    if (dist >= best) continue;
                    // Bait that someone placed is only taken from within 6 m; free food is taken
                    // from anywhere within the bait radius.
                    if (!free && dist > 6f) continue;
                    // The food must lie in the same pen as the creature, and outside any pen when
                    // the creature is, so it does not walk through fences.
                    if (EatsItem(link, drop) && Pens.At(drop.transform.position) == Pens.At(link.transform.position))
                    {
                        best = dist;
                        link.foodTarget = drop;
                    }
                }
            }

            if (tame.IsHungry()) return;
            if (link.ai.IsAlerted()) return;
            // Fed and calm: the meter moves on, and the creature turns tame when it runs out.
            tame.DecreaseRemainingTime(3f * Plugin.FearCheckSeconds.Value / 3f);
            Clamp(tame);
            if (tame.GetRemainingTime() <= 0f) MakeTame(link);
            else tame.m_sootheEffect.Create(link.transform.position, link.transform.rotation);
        }

        // Finishes taming: tames the creature, plays the effect, tells the nearest player and hands it to its herd.
        internal static void MakeTame(Link link)
        {
            if (link.character.IsTamed()) return;
            // Animals without a MonsterAI are tamed directly and have their alarm cleared by hand.
            if (link.monster != null) link.monster.MakeTame(); else { link.character.SetTamed(true); link.ai.SetAlerted(false); Husbandry.Gain(link.transform.position, 15f); }
            link.tame.m_tamedEffect.Create(link.transform.position, link.transform.rotation);
            Player.GetClosestPlayer(link.transform.position, 30f)?.Message(MessageHud.MessageType.Center, link.character.m_name + " $hud_tamedone");
            Herds.Raised(link);
        }


        internal static void WalkToFood(BaseAI ai, Link link, float dt)
        {
            ItemDrop drop = link.foodTarget;
            // A drop that was picked up or destroyed clears the target, so a new one is chosen on
            // the next check.
            if (drop == null || !drop.GetComponent<ZNetView>().IsValid()) { link.foodTarget = null; return; }
            if (link.ai.IsAlerted() && !Bait.Calm(link.character) && !link.Leashed) { link.foodTarget = null; return; }
            // Close enough means within 1.6 m of the creature's edge, so larger creatures stop
            // farther off.
            if (Vector3.Distance(drop.transform.position, link.transform.position) > 1.6f + link.character.GetRadius())
            { ai.MoveTo(dt, drop.transform.position, 1f, false); return; }
            ai.StopMoving();
            if (!drop.RemoveOne()) return; // could not take it this time
            link.tame.OnConsumedItem(drop);
            Bait.Ate(link.tame, drop);
            link.foodTarget = null;
        }


        internal static void Panic(BaseAI ai, Link link, float dt)
        {
            ai.RandomMovement(dt, link.panicAt);
            if (!ai.IsAlerted()) ai.SetAlerted(true);
        }
    }
}

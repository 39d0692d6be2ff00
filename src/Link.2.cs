/*
 * Leashes a creature by mirroring leash state stored in its ZDO and drawing the rope and collar
 * from it. Each Link registers itself in a shared list and an AI-to-link map on Awake, and removes
 * itself on destroy, so static code can reach a creature's leash from its AI. Refresh copies the
 * ZDO values into fields, and it must run before the position helpers or drawing read them.
 * PostPoint, HandPoint and GroundAnchor turn those fields into world points. DrawRope runs each
 * frame to show the collar and to cull, rebuild and shape the rope, either along a curve or
 * through a Verlet simulation that raycasts for ground under each interior point.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Leash
{
    // Per-creature leash state, read from the ZDO: who holds it, where it is anchored, how long the leash is,
    // what kind it is and which command it follows. Also draws the rope and the collar.
    internal sealed class Link : MonoBehaviour
    {
        /// <summary>
        /// Awake adds every link here and OnDestroy removes it, so loops over All see only live
        /// components.
        /// </summary>
        internal static readonly List<Link> All = new List<Link>();

        internal ZNetView nview;
        internal Character character;
        internal BaseAI ai;
        internal MonsterAI monster;
        internal Tameable tame;

        /// <summary>
        /// Refresh reads these hashed keys from the creature's ZDO into the fields below.
        /// </summary>
        internal static readonly int KHolder = "welvotra_leash_holder".GetStableHashCode();
        // Who held it last.
        internal static readonly int KLastHolder = "welvotra_leash_last".GetStableHashCode();
        internal static readonly int KAnchor = "welvotra_leash_anchor".GetStableHashCode();
        internal static readonly int KAnchorLocal = "welvotra_leash_anchor_local".GetStableHashCode();
        internal static readonly int KLength = "welvotra_leash_length".GetStableHashCode();
        internal static readonly int KKind = "welvotra_leash_kind".GetStableHashCode();
        internal static readonly int KCommand = "welvotra_leash_command".GetStableHashCode();
        internal static readonly int KGuard = "welvotra_leash_guard".GetStableHashCode();
        /// <summary>
        /// These two keys hold ZDOIDs; a None post means not tied and a None cart means not
        /// hitched.
        /// </summary>
        internal static readonly KeyValuePair<int, int> KPost = ZDO.GetHashZDOID("welvotra_leash_post");
        internal static readonly KeyValuePair<int, int> KCart = ZDO.GetHashZDOID("welvotra_leash_cart");
        // Marks an anchor that has no offset in its post's own frame.
        private static readonly Vector3 NoLocal = new Vector3(0f, -99999f, 0f);

        /// <summary>
        /// Zero means not leashed; Leashed, Tied, Hitched and Mine all require a nonzero holder.
        /// </summary>
        internal long holder;
        internal ZDOID post = ZDOID.None;
        internal ZDOID cart = ZDOID.None;

        internal Vector3 anchor;
        // Where on the post it was tied, in the post's own frame: the post may be a ship that moves.
        internal Vector3 anchorLocal;
        // Where the order was given.
        internal Vector3 guard;
        internal float length;
        internal Kind kind;
        internal Command command;
        /// <summary>
        /// Cached Player for holder; stays null while that player is not among the loaded players.
        /// </summary>
        internal Player holderPlayer;

        internal float stuckTime, highTime;
        internal Character assist;
        internal float assistUntil;
        internal float strain;
        internal float jerkUntil, nextJerk;
        internal float baseRun, baseSpeed;
        internal bool trapped;

        internal bool Young { get { return GetComponent<Growup>() != null; } }
        internal Vector3 panicAt;
        internal float fearCheckAt;

        internal float motherAt;
        internal ItemDrop foodTarget;
        internal Character mother;
        private Vector3 baseScale;
        private Transform head;
        private Transform collar;
        private bool collarLooked;
        private Rope rope;
        internal float bornAt;
        internal float baseWalk = -1f;
        /// <summary>
        /// Hold the traits last applied, so ApplyTraits can skip unchanged ones.
        /// </summary>
        private float appliedSize = -1f, appliedShade = 99f;
        private int appliedCoat = -1;

        internal bool Leashed { get { return holder != 0; } }
        internal bool Tied { get { return holder != 0 && !post.IsNone(); } }
        internal bool Hitched { get { return holder != 0 && !cart.IsNone(); } }
        internal bool Mine { get { return holder != 0 && Player.m_localPlayer != null && holder == Player.m_localPlayer.GetPlayerID(); } }
        internal bool Owner { get { return nview != null && nview.IsValid() && nview.IsOwner(); } }
        internal bool Wild { get { return character != null && !character.IsTamed(); } }
        /// <summary>
        /// Held in hand: leashed, not tied to a post, and following Heel.
        /// </summary>
        internal bool Led { get { return Leashed && !Tied && command == Command.Heel; } }

        internal float Reach { get { return (float)LeashMath.Reach(command, length); } }
        /// <summary>
        /// Pulling strength is the creature's max health, or 0 without a Character.
        /// </summary>
        internal float Pull
        {
            get { return character != null ? character.GetMaxHealth() : 0f; }
        }

        /// <summary>
        /// Caches the components; monster is null when the AI is not a MonsterAI.
        /// </summary>
        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            ai = GetComponent<BaseAI>();
            monster = ai as MonsterAI;
            tame = GetComponent<Tameable>();
            bornAt = Time.time;
            // The original scale is kept so ApplyTraits scales from it rather than compounding
            // repeated scalings.
            baseScale = transform.localScale;
            All.Add(this);
            // The patches are static, so the AI is mapped back to its link here.
            if (ai != null) ByAI[ai] = this;
        }
        /// <summary>
        /// Null for a null AI or one whose link was never registered or is already destroyed.
        /// </summary>
        internal static Link Of(BaseAI ai)
        {
            Link l;
            return ai != null && ByAI.TryGetValue(ai, out l) ? l : null;
        }
        internal static readonly Dictionary<BaseAI, Link> ByAI = new Dictionary<BaseAI, Link>();
        /// <summary>
        /// Also destroys the rope and collar objects this link built.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (ai != null) ByAI.Remove(ai);
            if (rope != null) rope.Destroy();
            rope = null;
            if (ring != null) ring.Destroy();
            ring = null;
        }

        /// <summary>
        /// Unless forced, returns early when size, coat and shade match what was last applied.
        /// Scale is the original scale times size, so a size of 1.2 on a unit scale gives 1.2.
        /// Renderers include inactive children; coat 4 also gets spots before the tint is painted.
        /// </summary>
        internal void ApplyTraits(bool force = false)
        {
            if (!Plugin.On(Plugin.TraitsOn) || nview == null || !nview.IsValid()) return;
            LeashMath.Traits t = Traits.Read(nview.GetZDO());
            if (!force && Mathf.Approximately(appliedSize, (float)t.Size) && appliedCoat == t.Coat && Mathf.Approximately(appliedShade, (float)t.Shade)) return;
            appliedSize = (float)t.Size; appliedCoat = t.Coat; appliedShade = (float)t.Shade;
            transform.localScale = baseScale * appliedSize;
            Renderer[] rs = GetComponentsInChildren<Renderer>(true);
            if (t.Coat == 4) Traits.Spots(rs);
            Traits.Paint(rs, Traits.Tint(t));
        }

        /// <summary>
        /// Without a valid ZDO only holder is cleared. With holder 0, post, cart, holderPlayer and
        /// command are reset, while anchor, length and kind keep their old values.
        /// </summary>
        internal void Refresh()
        {
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (z == null) { holder = 0; return; }
            Traits.Ensure(this);
            ApplyTraits();
            holder = z.GetLong(KHolder, 0L);
            if (holder == 0)
            {
                post = cart = ZDOID.None;
                holderPlayer = null;
                command = Command.Heel;
                return;
            }
            post = z.GetZDOID(KPost);
            cart = z.GetZDOID(KCart);
            anchor = z.GetVec3(KAnchor, Vector3.zero);
            anchorLocal = z.GetVec3(KAnchorLocal, NoLocal);
            guard = z.GetVec3(KGuard, transform.position);
            // Stored values are clamped into range: a stored kind of 7 becomes 3, and a stored
            // length of 0.5 becomes 1. An unset length takes the configured default.
            kind = (Kind)Mathf.Clamp(z.GetInt(KKind), 0, 3);
            command = (Command)Mathf.Clamp(z.GetInt(KCommand), 0, 2);
            length = Mathf.Clamp(z.GetFloat(KLength, (float)Plugin.DefaultLength.Value), 1f, 100f);

            // Look the holder up again only when it is unknown or has changed.
            if (holderPlayer == null || holderPlayer.GetPlayerID() != holder)
            {
                holderPlayer = null;
                // Linear search over all players; holderPlayer stays null when the holder is not
                // loaded.
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && p.GetPlayerID() == holder) { holderPlayer = p; break; }
            }
        }

        // The post point as it is now: a ship may have moved since.
        internal Vector3 PostPoint()
        {
            // With a local offset and the post instance present, the offset is carried through the
            // post's current transform; otherwise the stored world anchor is used.
            if (anchorLocal != NoLocal && ZNetScene.instance != null)
            {
                GameObject po = ZNetScene.instance.FindInstance(post);
                if (po != null) return po.transform.TransformPoint(anchorLocal);
            }
            return anchor;
        }
        internal bool OnShip
        {
            get
            {
                // True only when tied and the post's instance carries a Ship component.
                if (!Tied || ZNetScene.instance == null) return false;
                GameObject po = ZNetScene.instance.FindInstance(post);
                return po != null && po.GetComponent<Ship>() != null;
            }
        }

        // Where the rope starts: the post when tied, the holder's left hand when led.
        // False when there is nothing here to hold it.
        internal bool HandPoint(out Vector3 point)
        {
            point = Vector3.zero;
            if (!Leashed) return false;
            if (Tied) { point = PostPoint(); return true; }
            // Non-Heel commands and an unloaded holder have no hand to draw from. Without a
            // left-hand bone, the point is 1.1 units above the holder along the planet's up.
            if (command != Command.Heel || holderPlayer == null) return false;
            VisEquipment ve = holderPlayer.GetComponent<VisEquipment>();
            Transform hand = ve != null ? ve.m_leftHand : null;
            point = hand != null ? hand.position : holderPlayer.transform.position + Planet.Up(holderPlayer.transform.position) * 1.1f;
            return true;
        }

        // Where the distance is measured from.
        internal bool GroundAnchor(out Vector3 point)
        {
            point = Vector3.zero;
            if (!Leashed) return false;
            if (Tied) { point = PostPoint(); return true; }
            // Unlike HandPoint, the holder's body position is used rather than the hand, and
            // non-Heel commands measure from the guard point.
            if (command != Command.Heel) { point = guard; return true; }
            if (holderPlayer == null) return false;
            point = holderPlayer.transform.position;
            return true;
        }

        // ----- The rope -----

        // The deepest bone whose name holds the word, skipping "end" bones and rendered parts.
        private Transform FindBone(string word)
        {
            Transform best = null;
            int bestDepth = -1;
            Stack<KeyValuePair<Transform, int>> stack = new Stack<KeyValuePair<Transform, int>>();
            stack.Push(new KeyValuePair<Transform, int>(transform, 0));
            while (stack.Count > 0)
            {
                KeyValuePair<Transform, int> kv = stack.Pop();
                Transform t = kv.Key;
                int depth = kv.Value;
                string low = t.name.ToLowerInvariant();
                if (low.Contains(word) && !low.Contains("end") && depth > bestDepth && t.GetComponent<Renderer>() == null)
                {
                    best = t; bestDepth = depth;
                }
                for (int i = 0; i < t.childCount; i++) stack.Push(new KeyValuePair<Transform, int>(t.GetChild(i), depth + 1));
            }
            return best;
        }

        // Where the collar's knot is: the neck bone, else the head, else the top of the body.
        internal Vector3 CollarPoint()
        {
            // Bones are searched once per link; the collar bone falls back to the head when no
            // neck bone exists.
            if (!collarLooked)
            {
                collarLooked = true;
                head = FindBone("head");
                collar = FindBone("neck") ?? head;
            }
            Vector3 up = Planet.Up(transform.position);
            // When the collar ring exists and collars are enabled, the knot comes from the ring.
            if (ring != null && Plugin.ShowCollar.Value) return ring.Knot(up);
            if (collar != null) return collar.position;
            return character != null ? character.GetTopPoint() : transform.position + up;
        }

        private Collar ring;
        internal bool RopeVisible { get { return rope != null && rope.Visible; } }
        internal Vector3[] RopePoints { get { return rope != null ? rope.Points : null; } }
        internal void ShowCollar(bool on)
        {
            // The Collar is created lazily, only when turning on, enabled in config and a collar
            // or head bone was found.
            if (on && ring == null && Plugin.ShowCollar.Value && character != null)
            {
                CollarPoint();
                if (collar != null) ring = new Collar(collar, head, character);
            }
            if (ring != null) ring.Show(on && Plugin.ShowCollar.Value, kind);
        }

        // Whether someone rides it.
        internal bool Ridden { get { return tame != null && tame.HaveRider(); } }

        /// <summary>
        /// Hides the rope when the creature is dead or unleashed, ropes are off, it is ridden, or
        /// no hand point exists. It also hides it when the camera distance gives an update interval
        /// of 0, or when the ends are more than drawLength + 30 apart: with drawLength 10 and ends
        /// 41 apart, 1681 &gt; 1600 and the rope hides. Frustum culling tests a box around the
        /// rope.
        /// </summary>
        internal void DrawRope(UnityEngine.Plane[] frustum, UnityEngine.Vector3 camera)
        {
            // The collar shows on a living leashed creature, with or without a rope.
            bool alive = Leashed && character != null && !character.IsDead();
            ShowCollar(alive);
            UnityEngine.Vector3 hand;
            if (!alive || !Plugin.ShowRope.Value || Ridden || !HandPoint(out hand))
            { if (rope != null) rope.Visible = false; return; }
            UnityEngine.Vector3 collarAt = CollarPoint();
            float drawLength = (float)LeashMath.Shown(UnityEngine.Vector3.Distance(hand, collarAt), length + 0.6, Tied);
            UnityEngine.Vector3 mid = (hand + collarAt) * 0.5f;
            UnityEngine.Vector3 up = Planet.Up(mid);
            // How often the rope is updated depends on its distance from the camera.
            int every = LeashMath.UpdateEvery(Vector3.Distance(camera, mid), Plugin.RopeDistance.Value);
            if (every == 0 || (hand - collarAt).sqrMagnitude > (drawLength + 30f) * (drawLength + 30f))
            { if (rope != null) rope.Visible = false; return; }
            if (frustum != null && !GeometryUtility.TestPlanesAABB(frustum, Rope.Around(hand, collarAt, up, drawLength)))
            { if (rope != null) rope.Visible = false; return; }
            int q = (int)Plugin.RopeQuality.Value;
            // The rope object is rebuilt when the quality setting changes its point count.
            if (rope == null || rope.Count != LeashMath.Points(q))
            {
                if (rope != null) rope.Destroy();
                rope = new Rope(LeashMath.Points(q), LeashMath.Sides(q));
            }
            rope.Kind = kind;
            float radius = kind == Kind.Chain ? 0.03f : (kind == Kind.Strap ? 0.032f : 0.025f);
            // A visible rope is rebuilt only every `every` frames, with that many frames' worth of time.
            if (rope.Visible && ++rope.frame % every != 0) return;
            if (Plugin.RopePhysics.Value)
            {
                Simulate(hand, collarAt, up, drawLength, UnityEngine.Time.deltaTime * every, radius, q);
                rope.FromSim();
            }
            else rope.Curve(hand, collarAt, up, drawLength);
            rope.Build(up, drawLength, radius);
        }

        /// <summary>
        /// Ground hit per rope point; an x of NaN marks no ground found.
        /// </summary>
        private UnityEngine.Vector3[] groundAt;
        /// <summary>
        /// Layer mask is built once and shared by all links.
        /// </summary>
        private static int solidMask = -1;

        /// <summary>
        /// Points 0 and n-1 get no raycast. Before the simulation is ready, points are sampled on
        /// the straight hand-to-neck line: with n = 5, point 2 is the midpoint. Each ray starts 2.5
        /// above the point and reaches 4 down, so to 1.5 below it. Hits on characters count as no
        /// ground. Quality 0 or less steps with 4, quality 1 with 6, and higher with 8.
        /// </summary>
        private void Simulate(UnityEngine.Vector3 hand, UnityEngine.Vector3 neck, UnityEngine.Vector3 up, float drawLength, float dt, float radius, int quality)
        {
            VerletRope v = rope.Sim;
            int n = v.Count;
            // One raycast per interior point, down along its local up.
            if (groundAt == null || groundAt.Length != n)
            {
                groundAt = new UnityEngine.Vector3[n];
                for (int i = 0; i < n; i++) groundAt[i] = new UnityEngine.Vector3(float.NaN, 0f, 0f);
            }
            if (solidMask == -1)
            {
                solidMask = UnityEngine.LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "vehicle");
            }
            int big = solidMask;
            for (int i = 1; i < n - 1; i++)
            {
                UnityEngine.Vector3 u = Planet.ToU(v.Ready ? v.P[i] : Planet.ToV(UnityEngine.Vector3.Lerp(hand, neck, (float)i / (n - 1))));
                UnityEngine.Vector3 up2 = Planet.Up(u);
                UnityEngine.RaycastHit hit;
                groundAt[i] = UnityEngine.Physics.Raycast(u + up2 * 2.5f, -up2, out hit, 4f, big, UnityEngine.QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<Character>() == null ? hit.point : new UnityEngine.Vector3(float.NaN, 0f, 0f);
            }
            V3 vUp = Planet.ToV(up);
            // The delegate is cached so a new one is not allocated on every call.
            if (this.depthFn == null) this.depthFn = Depth;
            v.Step(Planet.ToV(hand), Planet.ToV(neck), vUp, drawLength, dt, quality <= 0 ? 4 : (quality == 1 ? 6 : 8), radius, this.depthFn);
        }
        private Func<int, V3, double> depthFn;

        /// <summary>
        /// Returns -1 with no ground under point i. Otherwise it returns the distance of the ground
        /// point above p along the local up, which is positive when p lies below the ground.
        /// </summary>
        private double Depth(int i, V3 p)
        {
            if (float.IsNaN(groundAt[i].x)) return -1;
            UnityEngine.Vector3 u = Planet.ToU(p);
            return UnityEngine.Vector3.Dot(groundAt[i] - u, Planet.Up(u));
        }
    }
}

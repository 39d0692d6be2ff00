// Stand-in for the engine's physics queries (raycasts, sphere casts, overlaps, layers) and the rigidbody/joint data holders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    // The layer table is fixed: the game's layer names and numbers.
    public struct LayerMask
    {
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 }, { "ghost", 13 },
            { "character_trigger", 14 }, { "static_solid", 15 }, { "piece_nonsolid", 16 }, { "character_net", 17 },
            { "character_ghost", 18 }, { "hitbox", 19 }, { "Default_small", 20 }, { "character_noenv", 21 },
            { "vehicle", 28 }, { "smoke", 29 },
        };

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) =>
            layerName != null && layers.TryGetValue(layerName, out int l) ? l : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    // Queries run against the live, enabled colliders of active objects, nearest first.
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static bool Usable(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            if (((1 << c.gameObject.layer) & mask) == 0) return false;
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return true;
        }

        // A ray (radius 0) or a sphere sweep against every usable collider. A ray that starts inside a collider
        // does not hit it; a sweep that starts overlapping reports it at distance 0 (point zero, normal -direction).
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask,
            QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f) return list;
            Vector3 dir = direction / len;
            foreach (Collider c in Engine.All<Collider>())
            {
                if (!Usable(c, mask, q) || !c.GetShape(out Shape s)) continue;
                int r = Geo.Ray(s, origin, dir, radius, out float t, out Vector3 n);
                if (r == 0) continue;
                if (r == 2)
                {
                    if (radius > 0f) list.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c });
                    continue;
                }
                if (t > maxDistance) continue;
                list.Add(new RaycastHit { point = origin + dir * t - n * radius, normal = n, distance = t, collider = c });
            }
            // Sorting here puts the hits of RaycastAll and SphereCastAll nearest first. Unity's
            // RaycastAll and SphereCastAll return hits in no set order, so code that works here
            // may depend on an order Unity does not give.
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results,
            Quaternion orientation, int mask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3 half = Collider.Abs(halfExtents);
            foreach (Collider c in Engine.All<Collider>())
            {
                if (n >= results.Length) break;
                if (!Usable(c, mask, queryTriggerInteraction) || !c.GetShape(out Shape s)) continue;
                if (Geo.OverlapBox(s, center, half, orientation)) results[n++] = c;
            }
            return n;
        }
    }

    // Data holder: the host does not simulate bodies. position/rotation read and write the transform.
    public class Rigidbody : Component
    {
        /// <summary>
        /// The velocities are only stored. Nothing here integrates them or applies gravity, unlike
        /// Unity, whose physics step moves a non-kinematic body every fixed update.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    // What OnCollisionEnter receives.
    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        /// <summary>
        /// The break force is only stored, so a joint here never breaks, unlike Unity, which
        /// removes a joint once it is loaded beyond this force.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public class ConfigurableJoint : Joint
    {
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 connectedAnchor { get; set; }
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        /// <summary>
        /// The motions and limits below are only stored: this stub constrains no body, while
        /// Unity's ConfigurableJoint holds the connected bodies to them.
        /// </summary>
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
    }
}

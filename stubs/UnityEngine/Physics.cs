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
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private bool m_UseGravity = true;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }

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
        [SerializeField] private Rigidbody m_ConnectedBody;
        [SerializeField] private Vector3 m_Anchor;
        [SerializeField] private float m_BreakForce = float.PositiveInfinity;

        public Rigidbody connectedBody { get => m_ConnectedBody; set => m_ConnectedBody = value; }
        public Vector3 anchor { get => m_Anchor; set => m_Anchor = value; }
        public float breakForce { get => m_BreakForce; set => m_BreakForce = value; }
    }

    public class ConfigurableJoint : Joint
    {
        [SerializeField] private bool m_AutoConfigureConnectedAnchor = true;
        [SerializeField] private Vector3 m_ConnectedAnchor;
        [SerializeField] private SoftJointLimit m_LinearLimit;
        [SerializeField] private SoftJointLimitSpring m_LinearLimitSpring;
        [SerializeField] private ConfigurableJointMotion m_XMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_YMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_ZMotion = ConfigurableJointMotion.Free;

        public bool autoConfigureConnectedAnchor { get => m_AutoConfigureConnectedAnchor; set => m_AutoConfigureConnectedAnchor = value; }
        public Vector3 connectedAnchor { get => m_ConnectedAnchor; set => m_ConnectedAnchor = value; }
        public SoftJointLimit linearLimit { get => m_LinearLimit; set => m_LinearLimit = value; }
        public SoftJointLimitSpring linearLimitSpring { get => m_LinearLimitSpring; set => m_LinearLimitSpring = value; }
        public ConfigurableJointMotion xMotion { get => m_XMotion; set => m_XMotion = value; }
        public ConfigurableJointMotion yMotion { get => m_YMotion; set => m_YMotion = value; }
        public ConfigurableJointMotion zMotion { get => m_ZMotion; set => m_ZMotion = value; }
    }
}

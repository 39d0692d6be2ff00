// Stand-in for the engine's navigation mesh: walkable ground found by downward raycasts onto terrain and pieces.
using System;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    // Walkable = the top of a solid collider (terrain, pieces, static objects) facing up (normal y >= 0.5).
    // A walk along the ground stops at a wall (a solid collider crossed 0.5 m above the ground), a step up of
    // more than 1 m or a drop of more than 1.5 m, or where there is no ground.
    public static class NavMesh
    {
        private const float StepLength = 0.25f, WallHeight = 0.5f, MaxClimb = 1f, MaxDrop = 1.5f;

        private static int Solid => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // The walkable point under/over p nearest to it, looked for from p.y + above down to p.y - below.
        private static bool Ground(Vector3 p, float above, float below, out RaycastHit ground)
        {
            ground = default;
            bool found = false;
            float best = float.PositiveInfinity;
            Vector3 from = new Vector3(p.x, p.y + above, p.z);
            foreach (RaycastHit h in Physics.RaycastAll(from, -Vector3.up, above + below, Solid, QueryTriggerInteraction.Ignore))
            {
                if (h.normal.y < 0.5f) continue;
                float d = Math.Abs(h.point.y - p.y);
                if (d < best) { best = d; ground = h; found = true; }
            }
            return found;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Ground(sourcePosition, maxDistance, maxDistance, out RaycastHit g)) return false;
            float d = Vector3.Distance(g.point, sourcePosition);
            if (d > maxDistance) return false;
            hit = new NavMeshHit { position = g.point, normal = g.normal, distance = d, mask = 1, hit = true };
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) =>
            Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);

        // True when the straight walk from source to target is blocked; hit is where it stops. False: hit = target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!Ground(sourcePosition, MaxClimb, MaxDrop, out RaycastHit start))
            {
                hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 0, hit = true };
                return true;
            }
            Vector3 flat = targetPosition - start.point;
            flat.y = 0f;
            float total = flat.magnitude;
            Vector3 dir = total > 1e-6f ? flat / total : Vector3.zero;
            Vector3 prev = start.point;
            float walked = 0f;
            int steps = Math.Max(1, (int)Math.Ceiling(total / StepLength));
            for (int i = 1; i <= steps && total > 1e-6f; i++)
            {
                float along = total * i / steps;
                Vector3 q = start.point + dir * along;
                q.y = prev.y;
                Vector3 eye = prev + Vector3.up * WallHeight;
                Vector3 to = q + Vector3.up * WallHeight - eye;
                if (Physics.Raycast(eye, to, out RaycastHit wall, to.magnitude, Solid, QueryTriggerInteraction.Ignore))
                {
                    float d = walked + new Vector3(wall.point.x - prev.x, 0f, wall.point.z - prev.z).magnitude;
                    Vector3 at = start.point + dir * d;
                    at.y = prev.y;
                    hit = new NavMeshHit { position = at, normal = -dir, distance = d, mask = 1, hit = true };
                    return true;
                }
                if (!Ground(q, MaxClimb, MaxDrop, out RaycastHit g))
                {
                    hit = new NavMeshHit { position = prev, normal = -dir, distance = walked, mask = 1, hit = true };
                    return true;
                }
                prev = g.point;
                walked = along;
            }
            hit = new NavMeshHit { position = prev, normal = Vector3.up, distance = walked, mask = 1, hit = false };
            return false;
        }
    }
}

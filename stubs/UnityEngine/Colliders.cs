// Stand-in for the engine's colliders (box, sphere, capsule, mesh-as-bounds-box) placed in world space by their transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A collider's shape in world space: an oriented box, or a capsule (segment a-b with radius r; a sphere when a == b).
    internal struct Shape
    {
        public bool box;
        public Vector3 c;
        public Quaternion rot;
        public Vector3 half;
        public Vector3 a, b;
        public float r;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal virtual bool GetShape(out Shape s) { s = default; return false; }

        public Bounds bounds
        {
            get
            {
                // Unlike the engine, which gives an empty box for a disabled collider or one on an
                // inactive object, this stub works out bounds from the shape whatever enabled and
                // the object's activity are.
                if (!GetShape(out Shape s)) return new Bounds(transform.position, Vector3.zero);
                return Geo.Aabb(s);
            }
        }

        // The point on the collider nearest to position; position itself when it is inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!GetShape(out Shape s)) return transform.position;
            return Geo.Closest(s, position);
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal Shape BoxShape(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            return new Shape
            {
                box = true,
                c = t.TransformPoint(center),
                rot = t.rotation,
                half = Abs(Vector3.Scale(size, t.lossyScale)) * 0.5f,
            };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool GetShape(out Shape s) { s = BoxShape(center, size); return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool GetShape(out Shape s)
        {
            Vector3 ls = Abs(transform.lossyScale);
            Vector3 c = transform.TransformPoint(center);
            s = new Shape { c = c, a = c, b = c, r = radius * Math.Max(ls.x, Math.Max(ls.y, ls.z)) };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = x, 1 = y, 2 = z axis.
        public int direction { get; set; } = 1;

        internal override bool GetShape(out Shape s)
        {
            Vector3 ls = Abs(transform.lossyScale);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? ls.x : direction == 2 ? ls.z : ls.y;
            float across = direction == 0 ? Math.Max(ls.y, ls.z) : direction == 2 ? Math.Max(ls.x, ls.y) : Math.Max(ls.x, ls.z);
            float r = radius * across;
            float halfLen = Math.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis;
            s = new Shape { c = c, a = c - w * halfLen, b = c + w * halfLen, r = r };
            return true;
        }
    }

    // A mesh collider acts as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool GetShape(out Shape s)
        {
            s = default;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            s = BoxShape(b.center, b.size);
            return true;
        }
    }

    // Geometry of the shapes: ray casts (with an inflation for sphere casts), closest points, box overlap.
    internal static class Geo
    {
        const float Eps = 1e-7f;

        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        internal static Vector3 SegmentClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Dot(ab, ab);
            if (len2 < Eps) return a;
            float t = Math.Clamp(Dot(p - a, ab) / len2, 0f, 1f);
            return a + ab * t;
        }

        internal static Vector3 BoxClosest(Vector3 c, Quaternion rot, Vector3 half, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - c);
            l = new Vector3(Math.Clamp(l.x, -half.x, half.x), Math.Clamp(l.y, -half.y, half.y), Math.Clamp(l.z, -half.z, half.z));
            return c + rot * l;
        }

        internal static Vector3 Closest(Shape s, Vector3 p)
        {
            if (s.box) return BoxClosest(s.c, s.rot, s.half, p);
            Vector3 q = SegmentClosest(s.a, s.b, p);
            Vector3 d = p - q;
            float m = d.magnitude;
            if (m <= s.r) return p;
            return q + d * (s.r / m);
        }

        internal static Bounds Aabb(Shape s)
        {
            if (!s.box)
            {
                Vector3 lo = new Vector3(Math.Min(s.a.x, s.b.x), Math.Min(s.a.y, s.b.y), Math.Min(s.a.z, s.b.z));
                Vector3 hi = new Vector3(Math.Max(s.a.x, s.b.x), Math.Max(s.a.y, s.b.y), Math.Max(s.a.z, s.b.z));
                return new Bounds((lo + hi) * 0.5f, hi - lo + Vector3.one * (2f * s.r));
            }
            Vector3 ax = s.rot * Vector3.right, ay = s.rot * Vector3.up, az = s.rot * Vector3.forward;
            Vector3 e = Collider.Abs(ax) * s.half.x + Collider.Abs(ay) * s.half.y + Collider.Abs(az) * s.half.z;
            return new Bounds(s.c, e * 2f);
        }

        // Ray (unit dir) against the shape grown by inflate. 0 = miss, 1 = hit at t with normal n, 2 = origin inside.
        internal static int Ray(Shape s, Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0f;
            n = -d;
            if (s.box) return RayBox(s, o, d, inflate, out t, out n);

            float r = s.r + inflate;
            Vector3 q = SegmentClosest(s.a, s.b, o);
            if ((o - q).sqrMagnitude <= r * r) return 2;
            float best = float.PositiveInfinity;
            Vector3 ba = s.b - s.a;
            float baba = Dot(ba, ba);
            if (baba > Eps)
            {
                // the side of the cylinder between the end caps
                Vector3 oa = o - s.a;
                float bard = Dot(ba, d), baoa = Dot(ba, oa), rdoa = Dot(d, oa), oaoa = Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > Eps && h >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(h)) / qa;
                    float y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) best = tc;
                }
            }
            best = Math.Min(best, RaySphere(s.a, r, o, d));
            best = Math.Min(best, RaySphere(s.b, r, o, d));
            if (float.IsInfinity(best)) return 0;
            t = best;
            Vector3 p = o + d * t;
            Vector3 nn = p - SegmentClosest(s.a, s.b, p);
            n = nn.sqrMagnitude > Eps ? nn.normalized : -d;
            return 1;
        }

        static float RaySphere(Vector3 c, float r, Vector3 o, Vector3 d)
        {
            Vector3 oc = o - c;
            float b = Dot(oc, d);
            float h = b * b - (Dot(oc, oc) - r * r);
            if (h < 0f) return float.PositiveInfinity;
            float t = -b - (float)Math.Sqrt(h);
            return t >= 0f ? t : float.PositiveInfinity;
        }

        static int RayBox(Shape s, Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0f;
            n = -d;
            Quaternion inv = Quaternion.Inverse(s.rot);
            Vector3 lo = inv * (o - s.c), ld = inv * d;
            float[] po = { lo.x, lo.y, lo.z }, pd = { ld.x, ld.y, ld.z };
            float[] h = { s.half.x + inflate, s.half.y + inflate, s.half.z + inflate };
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(pd[i]) < Eps)
                {
                    if (Math.Abs(po[i]) > h[i]) return 0;
                    continue;
                }
                float t1 = (-h[i] - po[i]) / pd[i], t2 = (h[i] - po[i]) / pd[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = pd[i] > 0f ? -1f : 1f; }
                if (far < tmax) tmax = far;
                if (tmin > tmax) return 0;
            }
            if (tmax < 0f) return 0;
            if (tmin < 0f || axis < 0) return 2;
            t = tmin;
            Vector3 ln = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            n = s.rot * ln;
            return 1;
        }

        // Does the shape touch the oriented box (center c, half extents, rotation)?
        internal static bool OverlapBox(Shape s, Vector3 c, Vector3 half, Quaternion rot)
        {
            if (s.box) return BoxBox(s.c, s.rot, s.half, c, rot, half);
            // alternating projection between the segment and the box converges to the closest pair
            Vector3 p = SegmentClosest(s.a, s.b, c);
            Vector3 q = BoxClosest(c, rot, half, p);
            for (int i = 0; i < 16; i++)
            {
                p = SegmentClosest(s.a, s.b, q);
                q = BoxClosest(c, rot, half, p);
            }
            return (p - q).sqrMagnitude <= s.r * s.r + 1e-6f;
        }

        // Separating axis test of two oriented boxes.
        static bool BoxBox(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] ua = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] ub = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            float[] ea = { ha.x, ha.y, ha.z }, eb = { hb.x, hb.y, hb.z };
            Vector3 d = cb - ca;
            var axes = new List<Vector3>(15);
            axes.AddRange(ua);
            axes.AddRange(ub);
            foreach (Vector3 x in ua)
                foreach (Vector3 y in ub)
                {
                    Vector3 z = Vector3.Cross(x, y);
                    if (z.sqrMagnitude > 1e-6f) axes.Add(z.normalized);
                }
            foreach (Vector3 l in axes)
            {
                float rA = 0f, rB = 0f;
                for (int i = 0; i < 3; i++)
                {
                    rA += Math.Abs(Dot(ua[i], l)) * ea[i];
                    rB += Math.Abs(Dot(ub[i], l)) * eb[i];
                }
                if (Math.Abs(Dot(d, l)) > rA + rB + 1e-5f) return false;
            }
            return true;
        }
    }
}

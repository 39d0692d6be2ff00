using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Leash;

// A collar tied around an animal's neck: a ring in the leash's own material, textured
// so it runs around the ring. The ring's size is measured off the animal once per kind
// of animal, not a constant, so it fits each neck.
internal sealed class Collar
{
    private const int Around = 16, Tube = 6;
    /// <summary>
    /// Keyed by prefab name, so each kind is measured once. A failed measurement is stored as null
    /// too, and later animals of that kind go straight to the bone-based size without measuring
    /// again.
    /// </summary>
    private static readonly Dictionary<string, Fit> fits = new();
    private sealed class Fit { internal float radius; internal Vector3 centre; }
    private readonly GameObject go;
    private readonly MeshRenderer renderer;
    private readonly float ringRadius, tube;
    private readonly MeshFilter filter;
    private readonly Transform neck, head;
    private readonly Character character;
    private readonly Fit fit;
    private Kind kind = (Kind)(-1);
    private readonly float scale;

    internal float Radius => ringRadius;

    internal Collar(Transform neck, Transform head, Character character)
    {
        this.neck = neck;
        // A head bone that is the neck itself counts as no head, so placing and measuring fall
        // back to the heading.
        this.head = head != neck ? head : null;
        this.character = character;
        // The scale is floored at 0.01 because the measured radius is divided by it. A mirrored or
        // zero scale would otherwise give a negative or infinite fit.
        scale = Mathf.Max(Mathf.Abs(character.transform.lossyScale.y), 0.01f);

        string prefab = Utils.GetPrefabName(character.gameObject);
        if (!fits.TryGetValue(prefab, out fit))
        {
            fit = Measure();
            fits[prefab] = fit;
        }
        // Without a fit, radius 1 and height 2 give min(0.3, 0.24) = 0.24 m, which is inside the
        // 0.06–0.35 clamp.
        ringRadius = fit != null ? fit.radius * scale
            : Mathf.Clamp(Mathf.Min(character.GetRadius() * 0.3f, character.GetHeight() * 0.12f), 0.06f, 0.35f);
        // A 0.2 m ring gets a 0.028 m tube. Tiny rings keep at least 12 mm.
        tube = Mathf.Max(ringRadius * 0.14f, 0.012f);

        go = new GameObject("WelvotraLeashCollar");
        filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = Torus(ringRadius, tube, Kind.Rope);
        renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        go.SetActive(false);
    }

    internal void Show(bool on, Kind leash)
    {
        // The mesh is rebuilt with the material because its texture tiling depends on the leash
        // kind.
        if (on && leash != kind)
        {
            kind = leash;
            renderer.sharedMaterial = Rope.Material(leash);
            Object.Destroy(filter.sharedMesh);
            filter.sharedMesh = Torus(ringRadius, tube, leash);
        }
        if (go.activeSelf != on) go.SetActive(on);
        if (on) Place();
    }

    private void Place()
    {
        if (neck == null) return;
        // The collar sits on the neck and faces along the head, a touch forward of the
        // joint so it doesn't slide onto the back. No head bone means a dog: push along
        // the heading instead.
        Vector3 dir = head != null ? head.position - neck.position : Vector3.zero;
        Vector3 pos = neck.position;
        if (dir.sqrMagnitude > 1e-4f) pos += dir * 0.25f;
        else dir = character != null ? character.transform.forward : Vector3.forward;

        // Where the neck's centre was measured off the hide, that wins over the bones.
        if (fit != null) pos = neck.TransformPoint(fit.centre);

        go.transform.SetPositionAndRotation(
            pos, Quaternion.FromToRotation(Vector3.up, dir.normalized));
        // The scale is already in ringRadius, so the object itself stays at unit scale.
        go.transform.localScale = Vector3.one;
    }

    // Where the neck really is, and how far across it runs, measured off the hide.
    // The bones can't tell: a Deer's joint sits off centre and its body is angled, so
    // a ring sized to the bone's distance swallowed its head. The hide doesn't lie.
    private Fit Measure()
    {
        try
        {
            Vector3 along = head != null ? head.position - neck.position
                : character.transform.forward * Mathf.Max(character.GetHeight() * 0.15f, 0.1f);
            float reach = along.magnitude;
            if (reach < 1e-3f) return null;
            Vector3 dir = along / reach;
            Vector3 centre = neck.position + (head != null ? along * 0.25f : Vector3.zero);

            // World space, because each piece of the hide is skinned to its own bone and
            // the neck's rotation is part of what's being measured.
            float band = Mathf.Max(0.03f, reach * 0.15f);
            List<Vector3> points = new();
            Mesh baked = new Mesh();
            foreach (SkinnedMeshRenderer skin in character.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!skin.enabled || skin.sharedMesh == null) continue;
                skin.BakeMesh(baked);
                Matrix4x4 m = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                foreach (Vector3 v in baked.vertices)
                {
                    Vector3 w = m.MultiplyPoint3x4(v) - centre;
                    float across = Vector3.Dot(w, dir);
                    if (Mathf.Abs(across) >= band) continue;
                    // Each point is flattened onto that plane so the slab's thickness doesn't
                    // widen the ring.
                    points.Add(centre + w - dir * across);
                }
            }
            Object.Destroy(baked);
            // With under 12 points the spread is too thin to size from, and the null is cached for
            // the kind.
            if (points.Count < 12) return null;

            Vector3 mean = Vector3.zero;
            foreach (Vector3 p in points) mean += p;
            mean /= points.Count;

            // The seventieth percentile of the distance from the centre sizes the ring
            // and ignores the stray points farther out.
            List<float> dist = new(points.Count);
            foreach (Vector3 p in points) dist.Add((p - mean).magnitude);
            dist.Sort();
            // The index stays below the count: 12 points give index 8. The 1.5 cm is clearance
            // over the hide.
            float radius = dist[(int)(dist.Count * 0.7f)] + 0.015f;
            radius = Mathf.Clamp(radius, 0.04f, 1f);

            Plugin.Debug($"collar for {character.name}: radius {radius:0.00} m from {points.Count} points");
            // The radius is stored per unit scale and the centre in neck space, so one fit serves
            // larger or smaller animals of the kind and follows the neck as it moves.
            return new Fit { radius = radius / scale, centre = neck.InverseTransformPoint(mean) };
        }
        catch (System.Exception ex)
        {
            Plugin.Debug($"collar measure: {ex.Message}");
            return null;
        }
    }

    internal Vector3 Knot(Vector3 up) => go.transform.position - up * ringRadius * 0.8f;

    internal void Destroy()
    {
        if (go == null) return;
        // The ring's mesh is made here, so it goes with the collar.
        Object.Destroy(filter.sharedMesh);
        Object.Destroy(go);
    }

    // A torus in the XZ plane: the ring lies round the neck, the tube follows it.
    private static Mesh Torus(float r, float t, Kind kind)
    {
        // Seams are duplicated: 17 × 7 = 119 vertices, so the texture doesn't wrap back at the
        // last column.
        int verts = (Around + 1) * (Tube + 1);
        Vector3[] v = new Vector3[verts], n = new Vector3[verts];
        Vector2[] uv = new Vector2[verts];
        for (int a = 0; a <= Around; a++)
        {
            float angle = a * Mathf.PI * 2f / Around;
            Vector3 centre = new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            for (int s = 0; s <= Tube; s++)
            {
                float round = s * Mathf.PI * 2f / Tube;
                Vector3 normal = outward * Mathf.Cos(round) + Vector3.up * Mathf.Sin(round);
                int i = a * (Tube + 1) + s;
                v[i] = centre + normal * t;
                n[i] = normal;
                // Across the tube U runs 0 to 1. Along the ring V is arc length over the tile
                // length, so the texture keeps its size on any ring.
                uv[i] = new Vector2(s / (float)Tube, a * 2f * Mathf.PI * r / Around / Art.TileLength(kind, t));
            }
        }
        int[] tris = new int[Around * Tube * 6];
        int k = 0;
        for (int a = 0; a < Around; a++)
            for (int s = 0; s < Tube; s++)
            {
                int one = a * (Tube + 1) + s, two = one + Tube + 1;
                tris[k++] = one; tris[k++] = one + 1; tris[k++] = two;
                tris[k++] = one + 1; tris[k++] = two + 1; tris[k++] = two;
            }
        Mesh mesh = new Mesh { name = "WelvotraLeashCollar", vertices = v, normals = n, uv = uv, triangles = tris };
        mesh.RecalculateBounds();
        return mesh;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Math = System.Math;

namespace Leash;

// The collar is fitted once per species from its own skinned mesh: the vertices
// around the neck are measured, and how far they sit out is the radius of a
// separate ring worn there. A figure that cannot be measured gets a ring sized
// from its radius and height. The fit is kept per prefab; after that the ring
// follows the neck's position and the head's heading every frame, and the strap
// is drawn again only when the leash style changes.
internal sealed class Collar
{
    private sealed class Fit
    {
        internal float radius;
        internal Vector3 centre;
    }

    private static readonly Dictionary<string, Fit> fits = new();

    // Pieces around the ring and sides of the strap.
    private const int Around = 16, Tube = 6;

    private readonly GameObject go;
    private readonly MeshRenderer renderer;
    private readonly float ringRadius, tube;
    private readonly MeshFilter filter;
    private readonly Transform neck, head;   // head is null if it is the neck itself
    private readonly Character character;
    private readonly Fit fit;                // null when the figure could not be measured
    private readonly float scale;

    internal Collar(Transform neck, Transform head, Character character)
    {
        // A head that is the neck bone itself gives no direction, so it is dropped and the body's
        // forward stands in for it.
        this.neck = neck; this.head = head != neck ? head : null; this.character = character;
        // The ring is fitted in local space and stays with the neck, so the
        // character's own scale has to be carried – otherwise a grown creature
        // gets a collar the size of its old self.
        scale = Mathf.Max(Mathf.Abs(character.transform.lossyScale.y), 0.01f);
        var species = Utils.GetPrefabName(character.gameObject);
        // Measured once per prefab name and cached even when null, so an unmeasurable species is
        // never baked again; the stored radius is divided by this creature's scale so the next one
        // of another size multiplies its own back in.
        if (!fits.TryGetValue(species, out fit)) { fit = Measure(); fits[species] = fit; }
        ringRadius = fit != null ? fit.radius * scale
            : Mathf.Clamp(Mathf.Min(character.GetRadius() * 0.3f, character.GetHeight() * 0.12f), 0.06f, 0.35f);
        // Strap thickness is 14% of the ring, never under 12 mm; a 0.24 m ring gets a 0.0336 m
        // tube.
        tube = Mathf.Max(ringRadius * 0.14f, 0.012f);
        go = new GameObject("WelvotraLeashCollar");
        filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = Torus(ringRadius, tube, Kind.Rope);
        renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        go.SetActive(false);
    }

    internal float Radius => ringRadius;
    /// <summary>
    /// No real Kind is -1, so the first visible Show always takes the style branch and sets the
    /// material.
    /// </summary>
    private Kind kind = (Kind)(-1);           // so the first Show() always fits the strap

    // on/off is every frame; the material and the draw only when the style changes.
    internal void Show(bool on, Kind leash)
    {
        // Only rebuilt while shown, so a hidden collar keeps its old style until it is next shown.
        if (on && leash != kind)
        {
            kind = leash;
            renderer.sharedMaterial = Rope.Material(leash);
            UnityEngine.Object.Destroy(filter.sharedMesh);
            filter.sharedMesh = Torus(ringRadius, tube, leash);
        }
        if (go.activeSelf != on) go.SetActive(on);
        if (on) Place();
    }

    // Sits the ring where the animal carries it now: the neck is tracked (it comes
    // with the body), and the figure's own aim says which way it has its head.
    private void Place()
    {
        if (neck == null) return;
        // The head is tracked, not the body's aim: it turns on its own, and the
        // ring has to sit on the neck the way the head is pointing.
        var face = head != null ? head.position - neck.position : Vector3.zero;
        var at = neck.position;
        // The ring sits a quarter of the way toward the head; when head and neck coincide (under 1
        // cm apart) the body's forward, or world forward without a character, is used as the
        // ring's axis.
        if (face.sqrMagnitude > 1e-4f) at += face * 0.25f; else face = character != null ? character.transform.forward : Vector3.forward;
        // It is fitted where this one's skin is round, not where its collider is
        // or where the animal is – those are not the same place on a human, and
        // not even the same direction (the neck mesh bends off to one side).
        if (fit != null) at = neck.TransformPoint(fit.centre);
        // The torus is built around local up, so turning up onto the facing direction threads the
        // neck through the ring.
        go.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, face.normalized));
        go.transform.localScale = Vector3.one;
    }

    // Where the cord is tied: on the ring, away from the given up direction.
    internal Vector3 Knot(Vector3 up) => go.transform.position - up * ringRadius * 0.8f;
    internal void Destroy() { if (go != null) { UnityEngine.Object.Destroy(filter.sharedMesh); UnityEngine.Object.Destroy(go); } }

    // Bakes the figure's skinned meshes in their current pose and keeps the
    // vertices in a thin slab across the neck-to-head line; the ring's radius is
    // the 70th percentile of their distance from their centre, plus a little slack.
    private Fit Measure()
    {
        try
        {
            var face = head != null ? head.position - neck.position
                : character.transform.forward * Mathf.Max(character.GetHeight() * 0.15f, 0.1f);
            float fl = face.magnitude;
            if (fl < 1e-3f) return null;
            var axis = face / fl;
            var mid = neck.position + (head != null ? face * 0.25f : Vector3.zero);
            // The slab is half-width: vertices within 15% of the neck-to-head distance (at least 3
            // cm) either side of mid count.
            float slab = Mathf.Max(0.03f, fl * 0.15f);
            var inside = new List<Vector3>();
            var mesh = new Mesh();
            foreach (var skin in character.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!skin.enabled || skin.sharedMesh == null) continue;
                skin.BakeMesh(mesh);                                 // the pose it is actually in
                // Scale is left out of the matrix because BakeMesh already applies the skin's
                // scale to the vertices.
                var l2w = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                foreach (var p in mesh.vertices)
                {
                    var d = l2w.MultiplyPoint3x4(p) - mid;
                    float t = Vector3.Dot(d, axis);
                    if (Mathf.Abs(t) >= slab) continue;
                    // Each vertex is flattened onto the plane through mid, so only its distance
                    // around the axis remains.
                    inside.Add(mid + (d - axis * t));
                }
                // other skins (ears, tail, cloak) are counted too.
            }
            UnityEngine.Object.Destroy(mesh);
            // Fewer than 12 points is too few for a percentile; the size fallback is used instead.
            if (inside.Count < 12) return null;
            var centre = Vector3.zero;
            foreach (var p in inside) centre += p;
            centre /= inside.Count;
            var dist = new List<float>(inside.Count);
            foreach (var p in inside) dist.Add((p - centre).magnitude);
            dist.Sort();
            // With 100 points the distance at index 70 is taken, so stray far vertices such as
            // ears do not widen the ring; the index is always below Count.
            float r = dist[(int)(dist.Count * 0.7f)] + 0.015f;
            r = Mathf.Clamp(r, 0.04f, 1f);
            Plugin.Debug($"collar for {character.name}: radius {r:0.00} m from {inside.Count} points");
            // The centre is kept in the neck's local space so it moves with the bone in later
            // frames.
            return new Fit { radius = r / scale, centre = neck.InverseTransformPoint(centre) };
        }
        catch (Exception e) { Plugin.Debug("collar measure: " + e.Message); return null; }
    }

    // One strap around the ring: a six-sided tube, 16 pieces around the ring,
    // the strap's texture tiled along its length.
    private static Mesh Torus(float r, float t, Kind kind)
    {
        // One extra row and column repeat the seam so its UVs can reach 1 without wrapping back.
        var vertex = new Vector3[(Around + 1) * (Tube + 1)];
        var normal = new Vector3[vertex.Length];
        var uv = new Vector2[vertex.Length];
        for (int s = 0; s <= Around; s++)
        {
            float major = s * Mathf.PI * 2 / Around;
            var center = new Vector3(Mathf.Cos(major) * r, 0, Mathf.Sin(major) * r);
            var outward = new Vector3(Mathf.Cos(major), 0, Mathf.Sin(major));
            for (int q = 0; q <= Tube; q++)
            {
                float minor = q * Mathf.PI * 2 / Tube;
                var n = outward * Mathf.Cos(minor) + Vector3.up * Mathf.Sin(minor);
                int i = s * (Tube + 1) + q;
                vertex[i] = center + n * t;
                normal[i] = n;
                // V runs along the arc length divided by the style's tile length, so the texture
                // keeps its scale whatever the ring size.
                uv[i] = new Vector2(q / (float)Tube, s * 2 * Mathf.PI * r / Around / Art.TileLength(kind, t));
            }
        }
        var triangle = new int[Around * Tube * 6];
        int k = 0;
        for (int s = 0; s < Around; s++)
            for (int q = 0; q < Tube; q++)
            {
                int a = s * (Tube + 1) + q, b = a + Tube + 1;
                triangle[k++] = a; triangle[k++] = a + 1; triangle[k++] = b;
                // Two triangles per quad between ring step s and s+1.
                triangle[k++] = a + 1; triangle[k++] = b + 1; triangle[k++] = b;
            }
        var mesh = new Mesh { name = "WelvotraLeashCollar", vertices = vertex, normals = normal, uv = uv, triangles = triangle };
        mesh.RecalculateBounds();
        return mesh;
    }
}

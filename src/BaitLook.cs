/*
 * Builds a bait item's look in code from a name-keyed palette, replacing the prefab's own visuals.
 * Apply hides the prefab's existing renderers and hangs two copies of a four-part model under it:
 * a full-size "model" child left active and a 0.8-scale "attach" child left inactive. Materials
 * are taken from the mod's textures where one exists and from a generated noise texture otherwise.
 * Meshes and materials are cached in static dictionaries, so every prefab built afterwards shares
 * them. Icon draws the matching inventory sprite pixel by pixel from the same palette.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Leash
{
    // What a piece of bait looks like: a lump with a leaf of herb pressed round it,
    // tied with a twine knot.
    internal static class BaitLook
    {
        /// <summary>
        /// Two ends of a shading gradient plus a colour blended over it in spots; only read by the
        /// lump's fallback material and by Icon.
        /// </summary>
        internal sealed class Palette { internal Color dark, light, speck; }

        /// <summary>
        /// Herb and twine colours shared by every bait, used by the fallback materials and by Icon.
        /// </summary>
        private static readonly Color leafDark  = new Color(0.12f, 0.28f, 0.08f);
        private static readonly Color leafLight = new Color(0.35f, 0.58f, 0.18f);
        private static readonly Color twineDark = new Color(0.45f, 0.36f, 0.22f);
        private static readonly Color twineLight = new Color(0.78f, 0.68f, 0.48f);

        /// <summary>
        /// The keys are the only names Apply and Icon act on; any other name returns early with
        /// nothing changed.
        /// </summary>
        internal static readonly Dictionary<string, Palette> Palettes = new Dictionary<string, Palette>
        {
            ["WelvotraBaitSweet"] = new Palette
            {
                dark  = new Color(0.38f, 0.05f, 0.16f),   // deep burgundy
                light = new Color(0.78f, 0.20f, 0.34f),   // the red of the berries
                speck = new Color(0.95f, 0.85f, 0.55f)    // the caramel
            },
            ["WelvotraBaitMeat"] = new Palette
            {
                dark  = new Color(0.26f, 0.08f, 0.06f),
                light = new Color(0.55f, 0.20f, 0.16f),
                speck = new Color(0.92f, 0.82f, 0.72f)    // the fat
            },
            ["WelvotraBaitGrain"] = new Palette
            {
                dark  = new Color(0.55f, 0.40f, 0.12f),
                light = new Color(0.93f, 0.78f, 0.38f),
                speck = new Color(0.98f, 0.94f, 0.75f)
            }
        };

        /// <summary>
        /// Keyed by part ("lump", "leaf", "twine", "knot"), not by bait, so all baits share the
        /// same four meshes.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Template for every new material, taken once from the first prefab passed to Apply; while
        /// null, materials fall back to a shader found by name.
        /// </summary>
        private static Material baseMaterial;

        internal static void Apply(GameObject prefab, string name)
        {
            // Unknown bait names leave the prefab exactly as it was.
            if (!Palettes.TryGetValue(name, out Palette p)) return;
            if (baseMaterial == null) baseMaterial = Rope.Lit(prefab);

            // Renderers are disabled rather than destroyed, including inactive ones; particle
            // renderers stay on.
            foreach (Renderer old in prefab.GetComponentsInChildren<Renderer>(true))
                if (old is not ParticleSystemRenderer) old.enabled = false;
            // A collider is added only when the prefab has none at all; radius 0.1 is just outside
            // the 0.09 lump.
            if (prefab.GetComponentInChildren<Collider>(true) == null)
                prefab.AddComponent<SphereCollider>().radius = 0.1f;

            // What you hold.
            GameObject model = Model(prefab.transform, "model", p, name, 1.0f);
            model.SetActive(true);

            // What the animal wears: flatter than the hand one.
            Transform oldAttach = prefab.transform.Find("attach");
            // Destroyed at once rather than at frame end, so the prefab never holds two children
            // named "attach" when the new one is added.
            if (oldAttach != null) Object.DestroyImmediate(oldAttach.gameObject);
            // The whole holder is scaled uniformly, so the worn copy is every part at 80%.
            GameObject attach = Model(prefab.transform, "attach", p, name, 0.8f);
            attach.SetActive(false);
        }

        private static GameObject Model(Transform parent, string label, Palette p, string name, float scale)
        {
            GameObject holder = new GameObject(label);
            holder.transform.SetParent(parent, false);
            holder.transform.localScale = Vector3.one * scale;

            // Any name other than the first two falls to "fill_grain"; Apply only gets here with a
            // palette key.
            string fillName = name == "WelvotraBaitSweet" ? "fill_sweet"
                : (name == "WelvotraBaitMeat" ? "fill_meat" : "fill_grain");
            // Pictured returns null when the texture is missing, and the ?? then builds the noise
            // fallback; (2,1) repeats the picture twice around the lump.
            Material shell = Pictured(name + "_lump", Art.Texture(fillName, true),
                new Vector2(2f, 1f)) ?? Lit(name + "_lump", p.dark, p.light, p.speck, true);
            // If the straw texture is missing, grain also falls back to the green noise leaf.
            Material herb = (name == "WelvotraBaitGrain" ? Straw()
                : Pictured("leaf", Art.Texture("leaf", true), Vector2.one))
                ?? Lit("leaf", leafDark, leafLight, leafLight, false);
            // The ring's UVs run 0..10 along the loop, so (1,3) also tiles the picture three times
            // round the tube.
            Material twine = Pictured("twine", Art.Texture("tex_rope", true),
                new Vector2(1f, 3f)) ?? Lit("twine", twineDark, twineLight, twineLight, false);

            // Radii nest the parts: lump 0.09, leaf cup 0.097 just outside it, twine 0.092 plus
            // 0.007 tube round its middle.
            Part(holder, "lump", Mesh("lump", () => Lump(0.09f)), shell);
            Part(holder, "leaf", Mesh("leaf", () => Leaf(0.097f)), herb);
            Part(holder, "twine", Mesh("twine", () => Ring(0.092f, 0.007f)), twine);
            // The lump's top is 0.09 × 0.82 ≈ 0.074 (the wobble is zero at the pole), so the knot
            // at 0.075 is centred on the top surface.
            Part(holder, "knot", Mesh("knot", () => Lump(0.018f)), twine)
                .transform.localPosition = new Vector3(0, 0.075f, 0);
            return holder;
        }

        private static GameObject Part(GameObject root, string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            // Shared mesh and material, so every part points at the cached assets instead of
            // making its own copies.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        private static Mesh Mesh(string key, System.Func<Mesh> make)
        {
            // A cached mesh that Unity has destroyed compares equal to null and is rebuilt.
            if (!meshes.TryGetValue(key, out Mesh m) || m == null) meshes[key] = m = make();
            return m;
        }

        // The lump: a squashed sphere with a little wobble.
        private static Mesh Lump(float radius)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> tris = new List<int>();
            // 9 rows × 13 columns = 117 vertices; the extra column repeats the seam so u can run
            // from 0 to 1.
            const int s = 8, m = 12;
            for (int j = 0; j <= s; j++)
            {
                float phi = Mathf.PI * j / s;
                for (int k = 0; k <= m; k++)
                {
                    float theta = 2f * Mathf.PI * k / m;
                    Vector3 dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                    // Using k % m makes the seam column wobble like column 0, and sin(phi) removes
                    // the wobble at both poles, so the duplicated vertices meet.
                    float wob = 1f + 0.08f * Mathf.Sin(j * 2.3f + (k % m) * 1.7f) * Mathf.Sin(phi);
                    // The 0.82 squash is applied to positions only; normals keep the round-sphere
                    // direction.
                    v.Add(Vector3.Scale(dir * (radius * wob), new Vector3(1f, 0.82f, 1f)));
                    n.Add(dir); uv.Add(new Vector2(k / (float)m, j / (float)s));
                }
            }
            for (int j = 0; j < s; j++) for (int k = 0; k < m; k++)
            {
                // a is row j, column k; b is the same column one row down. Each cell makes two
                // triangles: 8 × 12 × 2 = 192.
                int a = j * (m + 1) + k, b = a + m + 1;
                tris.Add(a); tris.Add(a + 1); tris.Add(b);
                tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
            }
            return Build("WelvotraBaitLump", v, n, uv, tris);
        }

        // The herb: a cup round the bottom of the lump, its rim scalloped, seen from both sides.
        private static Mesh Leaf(float radius)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> tris = new List<int>();
            // Row 0 sits at the bottom pole (phi = π), and each row climbs toward the rim.
            const int s = 6, m = 16;
            for (int j = 0; j <= s; j++)
            {
                for (int k = 0; k <= m; k++)
                {
                    float theta = 2f * Mathf.PI * k / m;
                    // scallop the rim
                    float reach = 0.48f + 0.22f * Mathf.Pow(Mathf.Abs(Mathf.Cos(theta * 2f)), 3f);
                    // At theta = 0, cos 2θ = 1, so reach = 0.70 and the rim ends at phi = 0.3π,
                    // above the middle. At theta = π/4, reach = 0.48 and the rim stops at 0.52π,
                    // just below it. That gives four lobes.
                    float phi = Mathf.PI * (1f - reach * j / s);
                    Vector3 dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                    v.Add(Vector3.Scale(dir * radius, new Vector3(1f, 0.82f, 1f)));
                    n.Add(dir); uv.Add(new Vector2(k / (float)m, j / (float)s));
                }
            }
            for (int j = 0; j < s; j++) for (int k = 0; k < m; k++)
            {
                int a = j * (m + 1) + k, b = a + m + 1;
                // Each cell is added in both windings so the cup is not culled from inside: 6 × 16
                // × 4 = 384 triangles.
                tris.Add(a); tris.Add(b); tris.Add(a + 1);
                tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                tris.Add(a); tris.Add(a + 1); tris.Add(b);
                tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
            }
            return Build("WelvotraBaitLeaf", v, n, uv, tris);
        }

        // A torus: the twine loop.
        private static Mesh Ring(float r, float tube)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> tris = new List<int>();
            // 20 segments round the loop, 5 sides round the tube; the loop lies flat at y = 0,
            // round the lump's middle.
            const int R = 20, s = 5;
            for (int i = 0; i <= R; i++)
            {
                float u = i * Mathf.PI * 2f / R;
                Vector3 ring = new Vector3(Mathf.Cos(u), 0f, Mathf.Sin(u));
                for (int j = 0; j <= s; j++)
                {
                    float a = j * Mathf.PI * 2f / s;
                    Vector3 dir = ring * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
                    v.Add(ring * r + dir * tube);
                    // u advances 0.5 per segment, so the texture coordinate runs 0..10 along the
                    // loop.
                    n.Add(dir); uv.Add(new Vector2(i * 0.5f, j / (float)s));
                }
            }
            for (int i = 0; i < R; i++) for (int j = 0; j < s; j++)
            {
                int a = i * (s + 1) + j, b = a + s + 1;
                tris.Add(a); tris.Add(a + 1); tris.Add(b);
                tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
            }
            return Build("WelvotraBaitTwine", v, n, uv, tris);
        }

        private static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        // A material showing one of the mod's own pictures, lit like the rope.
        private static Material Pictured(string key, Texture2D tex, Vector2 scale)
        {
            // A missing texture returns null so the caller's ?? can pick the fallback.
            if (tex == null) return null;
            // The "pic_" prefix keeps picture materials apart from Lit's materials of the same
            // key.
            if (materials.TryGetValue("pic_" + key, out Material cached) && cached != null) return cached;

            Material m = baseMaterial != null ? new Material(baseMaterial)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            m.name = "WelvotraBait_" + key;
            m.mainTexture = tex; m.mainTextureScale = scale; m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color")) m.color = Color.white;
            // Clears any normal, metallic or emission maps copied from the template, so only the
            // new picture shows.
            foreach (string prop in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, null);
            m.DisableKeyword("_EMISSION");
            materials["pic_" + key] = m;

            return m;
        }

        // Grain's herb is straw: the rope texture, tinted warm.
        private static Material Straw()
        {
            Material m = Pictured("straw", Art.Texture("tex_rope", true), new Vector2(3f, 2f));
            // Channels above 1 brighten the texture as well as warming it. The tint is applied to
            // the cached material each call.
            if (m != null && m.HasProperty("_Color")) m.color = new Color(1.55f, 1.35f, 0.85f);
            return m;
        }

        // The fallback when there is no picture: a mottled noise texture in two colours,
        // with optional specks.
        private static Material Lit(string key, Color dark, Color light, Color speck, bool specks)
        {
            if (materials.TryGetValue(key, out Material cached) && cached != null) return cached;

            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "WelvotraBait_" + key;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Two noise octaves weighted 0.7 and 0.3 give t roughly in 0..1; Color.Lerp clamps
                // it anyway.
                float t = Mathf.PerlinNoise(x * 0.18f, y * 0.18f) * 0.7f + Mathf.PerlinNoise(x * 0.6f + 17f, y * 0.6f + 5f) * 0.3f;
                Color c = Color.Lerp(dark, light, t);
                // Specks appear only where a third, finer noise exceeds 0.78.
                if (specks && Mathf.PerlinNoise(x * 1.3f + 40f, y * 1.3f + 9f) > 0.78f) c = Color.Lerp(c, speck, 0.8f);
                px[y * 64 + x] = c;
            }
            tex.SetPixels(px);
            // Mipmaps were requested at creation, and Apply(true) regenerates them from the new
            // pixels.
            tex.Apply(true);

            Material m = baseMaterial != null ? new Material(baseMaterial)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            m.name = "WelvotraBait_" + key;
            m.mainTexture = tex; m.mainTextureScale = Vector2.one; m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color")) m.color = Color.white;
            foreach (string prop in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, null);
            m.DisableKeyword("_EMISSION");
            materials[key] = m;

            return m;
        }

        // The item icon: the lump seen from the side, with the leaf across its bottom,
        // the twine band and the knot on top.
        internal static Sprite Icon(string name)
        {
            if (!Palettes.TryGetValue(name, out Palette p)) return null;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color[] px = new Color[128 * 128];
            const float W = 64f; const float H = 60f;
            // Body ellipse centred at (64, 60) with half-axes 42 and 36.12 pixels.
            const float bigA = 42f; const float bigB = bigA * 0.86f;

            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float dxs = (x - W) / bigA, dys = (y - H) / bigB;
                float distBig = dxs * dxs + dys * dys;
                Color c = Color.clear;
                if (distBig <= 1f)
                {
                    // Negative dxs (left) and positive dys (up) raise the shade, and the
                    // square-root term adds a dome. The top-left of the lump comes out lightest.
                    float shade = Mathf.Clamp01(0.55f + 0.45f * (-dxs * 0.5f + dys * 0.6f + Mathf.Sqrt(Mathf.Max(0f, 1f - distBig)) * 0.6f));
                    c = Color.Lerp(p.dark, p.light, shade);
                    if (Mathf.PerlinNoise(x * 0.35f, y * 0.35f) > 0.74f) c = Color.Lerp(c, p.speck, 0.75f);

                    // The leaf, with its veins.
                    float leafEdge = -0.05f + 0.28f * Mathf.Pow(Mathf.Abs(Mathf.Sin(dxs * 3.1f)), 2f);
                    // SetPixels rows start at the bottom, so dys < edge puts the leaf under the
                    // lump. Its edge rises in waves up to 0.23.
                    if (dys < leafEdge)
                    {
                        c = Color.Lerp(leafDark, leafLight, shade);
                        // Veins are diagonal stripes filling 10% of each repeat.
                        if (Mathf.Abs(Mathf.Repeat(dxs * 3f + dys * 2.2f, 1f) - 0.5f) < 0.05f) c = Color.Lerp(c, leafDark, 0.6f);
                    }

                    // The twine band.
                    if (Mathf.Abs(dys - 0.08f - 0.06f * dxs) < 0.07f) c = Color.Lerp(twineDark, twineLight, shade);

                    // Soft edge.
                    c.a = Mathf.Clamp01((1f - distBig) * bigA * 0.5f);
                }

                // The knot on top.
                float kx = (x - W) / 9f, ky = (y - (H + bigB - 4f)) / 7f;
                // The knot is centred at y = 60 + 36.12 − 4 ≈ 92 with radii 9 × 7. It is drawn
                // over the body and past its edge with full alpha.
                if (kx * kx + ky * ky <= 1f)
                    c = Color.Lerp(twineDark, twineLight, 0.5f + 0.5f * (-kx * 0.4f + ky * 0.5f));

                px[y * 128 + x] = c;
            }
            tex.SetPixels(px);
            tex.Apply();
            // Pivot at the centre, 100 pixels per unit; this texture has no mipmaps.
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}

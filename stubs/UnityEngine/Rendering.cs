// Stand-in for the engine's meshes, renderers, materials, shaders, camera and animator (data holders; the camera projects).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_Uv = new Vector2[0];
        private int[] m_Triangles = new int[0];

        public Mesh() { }

        public Bounds bounds { get; set; }

        // Arrays are copied in and out, as the engine does.
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }
        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }
        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            set => m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                var t = value != null ? (int[])value.Clone() : new int[0];
                foreach (int i in t)
                    if (i < 0 || i >= m_Vertices.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                        return;
                    }
                m_Triangles = t;
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept and other channels are silently dropped, unlike Unity, which
        /// stores several UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced, unlike Unity,
        /// which sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void MarkDynamic() { }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Uv = new Vector2[0];
            m_Triangles = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal void CopyFrom(Mesh other)
        {
            m_Vertices = (Vector3[])other.m_Vertices.Clone();
            m_Normals = (Vector3[])other.m_Normals.Clone();
            m_Uv = (Vector2[])other.m_Uv.Clone();
            m_Triangles = (int[])other.m_Triangles.Clone();
            bounds = other.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        // A copy of the slots; changes count once the array is assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) properties.CopyFrom(block);
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        // The pose is the rest pose here, so the baked mesh is a copy of the shared one.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
            else mesh.Clear();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public int positionCount
        {
            get => m_Positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length)); m_Positions = p; }
        }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
    }

    // Any name finds a shader (one instance per name). Every shader has the usual properties of a lit shader.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly HashSet<int> Usual = new HashSet<int>();

        static Shader()
        {
            foreach (string p in new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_MetallicGlossMap",
                         "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_Glossiness", "_Metallic", "_Cutoff" })
                Usual.Add(PropertyToID(p));
        }

        /// <summary>
        /// An unknown name never gives null here, unlike Unity, which returns null for a shader it
        /// cannot find. A null name does give null.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader { name = name };
                found[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Setting any value makes the property present here, unlike Unity, where the answer
        /// depends only on the material's shader.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID) || Shader.Usual.Contains(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object v) ? v as Texture : null;

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public MaterialPropertyBlock() { }

        public void Clear() => values.Clear();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }

    // Camera.main is the first live, enabled camera. Screen points come from a plain perspective projection.
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>
        /// Tags play no part here, unlike Unity, which returns the first enabled camera tagged
        /// MainCamera, so an untagged camera can be main here.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Engine.All<Camera>())
                    if (c != null && c.isActiveAndEnabled) return c;
                return null;
            }
        }

        // x, y in pixels from the bottom left; z = depth in front of the camera (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = (float)(Screen.height * 0.5 / Math.Tan(fieldOfView * Math.PI / 360.0));
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(Screen.width * 0.5f + l.x * f / z, Screen.height * 0.5f + l.y * f / z, l.z);
        }
    }

    // Nothing is animated.
    public class Animator : Behaviour
    {
    }
}

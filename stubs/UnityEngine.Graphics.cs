// Stand-in for Unity's rendering, animation and physics components (UnityEngine,
// UnityEngine.Rendering): meshes with their GPU-buffer read-back, materials, renderers, particles,
// lights, animators and colliders. Nothing is drawn; each keeps the data set on it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public int stream;
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Mesh }

    /// <summary>GPU memory as the read-back sees it: the raw bytes of one buffer.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] m_data;
        internal GraphicsBuffer(int count, int stride, byte[] data) { this.count = count; this.stride = stride; m_data = data; }
        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        Vector3[] m_normals = Array.Empty<Vector3>();
        Vector2[] m_uv = Array.Empty<Vector2>();
        readonly List<int[]> m_submeshes = new List<int[]> { Array.Empty<int>() };
        readonly Dictionary<int, MeshTopology> m_topology = new Dictionary<int, MeshTopology>();
        bool m_readable = true;

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;

        T[] Read<T>(T[] data) => m_readable ? (T[])data.Clone() : Array.Empty<T>();
        public Vector3[] vertices { get => Read(m_vertices); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => Read(m_normals); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Read(m_uv); set => m_uv = (Vector2[])value.Clone(); }

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(Array.Empty<int>());
                while (m_submeshes.Count > value) m_submeshes.RemoveAt(m_submeshes.Count - 1);
            }
        }

        public int[] GetTriangles(int submesh) => Read(m_submeshes[submesh]);
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_submeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            SetTriangles(indices, submesh);
            m_topology[submesh] = topology;
        }
        public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => m_normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in m_submeshes)
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    Vector3 a = m_vertices[tris[k]], b = m_vertices[tris[k + 1]], c = m_vertices[tris[k + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[k]] += f; n[tris[k + 1]] += f; n[tris[k + 2]] += f;
                }
            m_normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>Tangents are not kept by this stand-in; nothing reads them.</summary>
        public void RecalculateTangents() { }

        /// <summary>With true, the CPU copy goes: the data is then only reachable through the GPU buffers.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }

        // The GPU layout: one interleaved stream of float positions, normals and uvs.
        public bool HasVertexAttribute(VertexAttribute a) =>
            a == VertexAttribute.Position ? m_vertices.Length > 0
            : a == VertexAttribute.Normal ? m_normals.Length == m_vertices.Length && m_vertices.Length > 0
            : a == VertexAttribute.TexCoord0 && m_uv.Length == m_vertices.Length && m_vertices.Length > 0;

        public VertexAttributeDescriptor[] GetVertexAttributes() =>
            new[] { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.TexCoord0 }.Where(HasVertexAttribute)
                .Select(a => new VertexAttributeDescriptor { attribute = a, format = VertexAttributeFormat.Float32, dimension = a == VertexAttribute.TexCoord0 ? 2 : 3 })
                .ToArray();

        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;

        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            int offset = 0;
            foreach (var d in GetVertexAttributes())
            {
                if (d.attribute == a) return offset;
                offset += d.dimension * 4;
            }
            return -1;
        }

        public int GetVertexBufferStride(int stream) => GetVertexAttributes().Sum(d => d.dimension * 4);

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            var data = new byte[stride * m_vertices.Length];
            var attrs = GetVertexAttributes();
            for (int i = 0; i < m_vertices.Length; i++)
            {
                int o = i * stride;
                foreach (var d in attrs)
                {
                    float[] f = d.attribute == VertexAttribute.Position ? new[] { m_vertices[i].x, m_vertices[i].y, m_vertices[i].z }
                        : d.attribute == VertexAttribute.Normal ? new[] { m_normals[i].x, m_normals[i].y, m_normals[i].z }
                        : new[] { m_uv[i].x, m_uv[i].y };
                    Buffer.BlockCopy(f, 0, data, o, f.Length * 4);
                    o += f.Length * 4;
                }
            }
            return new GraphicsBuffer(m_vertices.Length, stride, data);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = m_submeshes.SelectMany(s => s).ToArray();
            bool wide = indexFormat == IndexFormat.UInt32;
            var data = new byte[all.Length * (wide ? 4 : 2)];
            if (wide) Buffer.BlockCopy(all, 0, data, 0, data.Length);
            else Buffer.BlockCopy(all.Select(i => (ushort)i).ToArray(), 0, data, 0, data.Length);
            return new GraphicsBuffer(all.Length, wide ? 4 : 2, data);
        }

        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor
        {
            indexStart = m_submeshes.Take(index).Sum(s => s.Length),
            indexCount = m_submeshes[index].Length,
            topology = m_topology.TryGetValue(index, out var t) ? t : MeshTopology.Triangles
        };
    }

    public class Shader : Object
    {
        internal readonly string[] m_properties;
        internal Shader(string name, params string[] properties) { this.name = name; m_properties = properties; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();

        internal Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool HasProperty(string name) => shader.m_properties.Contains(name);
        public void SetColor(string name, Color value) => m_values[name] = value;
        public Color GetColor(string name) => m_values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public Texture GetTexture(string name) => m_values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected internal set; }
        public int height { get; protected internal set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_white;
        internal byte[] m_encoded;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        /// <summary>Takes PNG data: the size comes from its header. Pixels are not decoded, since
        /// nothing is drawn.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G')
                return false;
            int Be(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            tex.width = Be(16);
            tex.height = Be(20);
            tex.m_encoded = data;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        internal Sprite(Texture2D texture) { this.texture = texture; name = texture.name; }
        public Texture2D texture { get; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = value == null ? Array.Empty<Material>() : new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class AnimationCurve
    {
        public float timeStart, valueStart, timeEnd, valueEnd;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public class MainModule
        {
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = Array.Empty<Burst>();
            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class Animator : Behaviour
    {
        internal AnimatorControllerParameter[] m_parameters = Array.Empty<AnimatorControllerParameter>();
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; } = true;
        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public void SetFloat(int id, float value) => m_floats[id] = value;
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
    }

    public class LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] m_lods = Array.Empty<LOD>();
        public LOD[] GetLODs() => m_lods.ToArray();
        public void SetLODs(LOD[] lods) => m_lods = lods;
    }

    public class AudioSource : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    /// <summary>An upright capsule: the segment between its two sphere centres, plus the radius.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, height * Math.Abs(s.y) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), up = transform.up;
            a = c - up * half;
            b = c + up * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(a - Vector3.one * r);
                box.Encapsulate(b + Vector3.one * r);
                box.Encapsulate(b - Vector3.one * r);
                box.Encapsulate(a + Vector3.one * r);
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axis = a + ab * t, off = p - axis;
            return off.magnitude <= r ? p : axis + off.normalized * r;
        }
    }
}

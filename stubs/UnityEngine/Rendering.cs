// A plain stand-in for the Unity engine: materials, meshes, textures, cameras, lights, renderers and
// particles. Nothing is drawn; each keeps what is set on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public enum LightType { Spot, Point }
    public enum LightShadows { None }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum FogMode { Linear }
    public enum TextAlignment { Left, Center }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone, Hemisphere, Box }
    public enum ParticleSystemCollisionType { Planes }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemSubEmitterType { Collision }
    public enum ParticleSystemSubEmitterProperties { InheritNothing }

    public partial class Material : Object
    {
        internal Dictionary<int, object> p = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; name = m.name; renderQueue = m.renderQueue; p = new(m.p); }
        static int Id(string n) => Shader.PropertyToID(n);
        public void SetFloat(string n, float v) => p[Id(n)] = v;
        public float GetFloat(string n) => p.TryGetValue(Id(n), out var o) ? (float)o : 0;
        public void SetColor(string n, Color v) => p[Id(n)] = v;
        public void SetVector(string n, Vector4 v) => p[Id(n)] = v;
        public void SetTexture(string n, Texture v) => p[Id(n)] = v;
        public Texture GetTexture(string n) => p.TryGetValue(Id(n), out var o) ? (Texture)o : null;
        /// <summary>
        /// This is true only once a value has been set under the name. Unity instead asks whether
        /// the shader declares the property.
        /// </summary>
        public bool HasProperty(string n) => p.ContainsKey(Id(n));
        public void SetTextureScale(string n, Vector2 v) => p[Id(n + "_Scale")] = v;
        public void SetTextureOffset(string n, Vector2 v) => p[Id(n + "_Offset")] = v;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }
    public partial class MaterialPropertyBlock
    {
        internal Dictionary<int, object> p = new();
        public void SetFloat(string n, float v) => p[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => p[id] = v;
        public void SetColor(string n, Color v) => p[Shader.PropertyToID(n)] = v;
    }
    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, object> globals = new();
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
        public static int PropertyToID(string n) => ids.TryGetValue(n, out int i) ? i : ids[n] = ids.Count + 1;
        public static void SetGlobalFloat(string n, float v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalColor(string n, Color v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalColor(int id, Color v) => globals[id] = v;
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static Color GetGlobalColor(int id) => globals.TryGetValue(id, out var o) ? (Color)o : default;
    }

    public partial class Mesh : Object
    {
        Vector3[] v = { }, n = { };
        Vector4[] tan = { };
        Color[] col = { };
        bool col32;
        Vector4[][] uvs = new Vector4[8][];
        int[] dims = new int[8];
        int[][] subs = { new int[0] };
        Matrix4x4[] bind = { };
        BoneWeight[] bw = { };
        public Bounds bounds;
        public IndexFormat indexFormat;
        static T[] C<T>(T[] a) => (T[])a.Clone();
        public Vector3[] vertices { get => C(v); set => v = C(value); }
        public Vector3[] normals { get => C(n); set => n = C(value); }
        public Vector2[] uv { get { var l = new List<Vector2>(); GetUVs(0, l); return l.ToArray(); } set => SetUVs(0, new List<Vector2>(value)); }
        public int[] triangles { get { var l = new List<int>(); foreach (var s in subs) l.AddRange(s); return l.ToArray(); } set { subs = new[] { C(value) }; RecalculateBounds(); } }
        public Matrix4x4[] bindposes { get => C(bind); set => bind = C(value); }
        public BoneWeight[] boneWeights { get => C(bw); set => bw = C(value); }
        public int subMeshCount { get => subs.Length; set { int o = subs.Length; Array.Resize(ref subs, value); for (int i = o; i < value; i++) subs[i] = new int[0]; } }
        public int vertexCount => v.Length;
        /// <summary>
        /// This is always true here, whereas in Unity it depends on whether the mesh was kept
        /// readable.
        /// </summary>
        public bool isReadable => true;
        public void MarkDynamic() { }
        public void Clear() { v = n = new Vector3[0]; tan = new Vector4[0]; col = new Color[0]; uvs = new Vector4[8][]; subs = new[] { new int[0] }; bw = new BoneWeight[0]; bounds = default; }
        public void SetVertices(List<Vector3> l) => v = l.ToArray();
        public void SetNormals(List<Vector3> l) => n = l.ToArray();
        public void SetTangents(List<Vector4> l) => tan = l.ToArray();
        public void SetColors(List<Color> l) { col = l.ToArray(); col32 = false; }
        public void SetColors(List<Color32> l) { col = l.ConvertAll(c => (Color)c).ToArray(); col32 = true; }
        public void SetUVs(int ch, List<Vector2> l) => SetUV(ch, l.ConvertAll(q => new Vector4(q.x, q.y, 0, 0)), 2);
        public void SetUVs(int ch, List<Vector3> l) => SetUV(ch, l.ConvertAll(q => new Vector4(q.x, q.y, q.z, 0)), 3);
        public void SetUVs(int ch, List<Vector4> l) => SetUV(ch, l, 4);
        void SetUV(int ch, List<Vector4> l, int d) { uvs[ch] = l.ToArray(); dims[ch] = d; }
        public void GetVertices(List<Vector3> l) { l.Clear(); l.AddRange(v); }
        public void GetNormals(List<Vector3> l) { l.Clear(); l.AddRange(n); }
        public void GetTangents(List<Vector4> l) { l.Clear(); l.AddRange(tan); }
        public void GetColors(List<Color> l) { l.Clear(); l.AddRange(col); }
        public void GetColors(List<Color32> l) { l.Clear(); foreach (var c in col) l.Add(c); }
        public void GetUVs(int ch, List<Vector2> l) { l.Clear(); foreach (var q in uvs[ch] ?? new Vector4[0]) l.Add(new Vector2(q.x, q.y)); }
        public void GetUVs(int ch, List<Vector4> l) { l.Clear(); l.AddRange(uvs[ch] ?? new Vector4[0]); }
        public void SetTriangles(List<int> t, int sub, bool calculateBounds = true) => SetTriangles(t.ToArray(), sub, calculateBounds);
        public void SetTriangles(int[] t, int sub, bool calculateBounds = true) { subs[sub] = C(t); if (calculateBounds) RecalculateBounds(); }
        public int[] GetTriangles(int sub) => C(subs[sub]);
        public void GetTriangles(List<int> l, int sub) { l.Clear(); l.AddRange(subs[sub]); }
        public bool HasVertexAttribute(VertexAttribute a) => a == VertexAttribute.Tangent ? tan.Length > 0 : a == VertexAttribute.Color ? col.Length > 0 : uvs[a - VertexAttribute.TexCoord0] != null;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => a == VertexAttribute.Color && col32 ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => a >= VertexAttribute.TexCoord0 ? dims[a - VertexAttribute.TexCoord0] : 4;
        public void RecalculateBounds()
        {
            var b = new Bounds(v.Length > 0 ? v[0] : Vector3.zero, Vector3.zero);
            foreach (var q in v) b.Encapsulate(q);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var nn = new Vector3[v.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var c = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    nn[s[i]] += c; nn[s[i + 1]] += c; nn[s[i + 2]] += c;
                }
            for (int i = 0; i < nn.Length; i++) nn[i] = nn[i].normalized;
            n = nn;
        }
        internal void CopyFrom(Mesh s) { v = s.v; n = s.n; tan = s.tan; col = s.col; col32 = s.col32; uvs = C(s.uvs); dims = C(s.dims); subs = C(s.subs); bounds = s.bounds; indexFormat = s.indexFormat; }
        // The built-in primitive meshes, as boxes (or flat quads) of the primitive's size.
        internal static Mesh Primitive(PrimitiveType t)
        {
            bool flat = t == PrimitiveType.Plane || t == PrimitiveType.Quad;
            var s = t == PrimitiveType.Quad ? new Vector3(1, 1, 0) : t == PrimitiveType.Capsule || t == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            var p = new Vector3[flat ? 4 : 8]; var u = new Vector2[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                float a = (i & 1) - .5f, b = (i >> 1 & 1) - .5f, c = (i >> 2 & 1) - .5f;
                p[i] = t == PrimitiveType.Plane ? new Vector3(a * 10, 0, b * 10) : new Vector3(a * s.x, b * s.y, c * s.z);
                u[i] = new Vector2(i & 1, i >> 1 & 1);
            }
            var m = new Mesh { name = t.ToString(), vertices = p, uv = u, triangles = flat ? new[] { 0, 2, 3, 0, 3, 1 }
                : new[] { 0, 2, 3, 0, 3, 1, 5, 7, 6, 5, 6, 4, 4, 6, 2, 4, 2, 0, 1, 3, 7, 1, 7, 5, 2, 6, 7, 2, 7, 3, 1, 5, 4, 1, 4, 0 } };
            m.RecalculateNormals();
            return m;
        }
    }
    public partial struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }
    public partial class Texture2D : Texture
    {
        Color32[] px;
        readonly TextureFormat format;
        static Texture2D white;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored and only one pixel level is kept. Unity allocates the
        /// mip levels when it is true.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) { width = w; height = h; format = f; px = new Color32[w * h]; }
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(white.px, (Color32)Color.white); } return white; } }
        public void SetPixel(int x, int y, Color c) => px[y * width + x] = c;
        public void SetPixels(Color[] c) { for (int i = 0; i < px.Length; i++) px[i] = c[i]; }
        public void SetPixels32(Color32[] c) => Array.Copy(c, px, px.Length);
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Render textures hold no pixels here, so what is read is black.
        public void ReadPixels(Rect r, int dx, int dy, bool recalculateMipMaps = true)
        {
            for (int y = dy; y < dy + (int)r.height && y < height; y++)
                Array.Fill(px, (Color32)Color.black, y * width + dx, Math.Max(0, Math.Min((int)r.width, width - dx)));
        }
        public byte[] EncodeToPNG()
        {
            int row = width * 4 + 1;
            var raw = new byte[row * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = px[(height - 1 - y) * width + x]; int o = y * row + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = format == TextureFormat.RGB24 ? (byte)255 : c.a;
                }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var h = new byte[13]; BE(h, 0, width); BE(h, 4, height); h[8] = 8; h[9] = 6;
            Chunk(png, "IHDR", h); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Chunk(MemoryStream o, string type, byte[] d)
        {
            var b = new byte[d.Length + 12];
            BE(b, 0, d.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            d.CopyTo(b, 8);
            uint c = ~0u;
            for (int i = 4; i < b.Length - 4; i++) { c ^= b[i]; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0 - (c & 1))); }
            BE(b, b.Length - 4, (int)~c);
            o.Write(b);
        }
        static void BE(byte[] b, int i, int v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
    }
    public partial class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTextureFormat format;
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public void Release() { }
        public static RenderTexture GetTemporary(int w, int h, int depth = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32) => new RenderTexture(w, h, depth) { format = format };
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public RenderTexture targetTexture;
        public void Render() { }
        public void ResetAspect() { }
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
    }
    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1, range = 10, spotAngle = 30, innerSpotAngle;
        public Color color = Color.white;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public partial class Renderer : Component
    {
        Material[] mats = { };
        Dictionary<int, Dictionary<int, object>> blocks = new();
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool isPartOfStaticBatch => false;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { var a = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; a[0] = value; mats = a; } }
        public void SetPropertyBlock(MaterialPropertyBlock b, int submesh = -1) => blocks = new(blocks) { [submesh] = new(b.p) };
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.p = blocks.TryGetValue(-1, out var d) ? new(d) : new();
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
        // World axis-aligned box around the local bounds (the mesh's, or a skinned renderer's localBounds).
        public Bounds bounds
        {
            get
            {
                var t = transform; Bounds lb;
                if (this is SkinnedMeshRenderer s) { lb = s.localBounds; if (s.rootBone != null) t = s.rootBone; }
                else
                {
                    var f = this is MeshRenderer ? GetComponent<MeshFilter>() : null;
                    if (f == null || f.sharedMesh == null) return new Bounds(t.position, Vector3.zero);
                    lb = f.sharedMesh.bounds;
                }
                return lb.Through(t.localToWorldMatrix);
            }
        }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        Mesh mesh;
        public Mesh sharedMesh { get => mesh; set { mesh = value; if (value != null) localBounds = value.bounds; } }
        public Transform[] bones = { };
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        // The skinned pose, relative to this renderer (with or without its scale).
        public void BakeMesh(Mesh m, bool useScale = false)
        {
            var s = sharedMesh; var t = transform;
            var to = useScale ? Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse : t.worldToLocalMatrix;
            var w = s.boneWeights; var bp = s.bindposes;
            bool skin = bones.Length > 0 && w.Length == s.vertexCount;
            var M = new Matrix4x4[Math.Max(1, bones.Length)];
            for (int i = 0; i < M.Length; i++) M[i] = to * (skin && bones[i] != null ? bones[i].localToWorldMatrix * bp[i] : t.localToWorldMatrix);
            var v = s.vertices; var n = s.normals;
            for (int i = 0; i < v.Length; i++)
            {
                var b = skin ? w[i] : new BoneWeight { weight0 = 1 };
                v[i] = Skin(M, b, v[i], true);
                if (i < n.Length) n[i] = Skin(M, b, n[i], false).normalized;
            }
            m.CopyFrom(s); m.vertices = v; m.normals = n; m.RecalculateBounds();
        }
        static Vector3 Skin(Matrix4x4[] M, BoneWeight w, Vector3 p, bool point)
        {
            Vector3 P(int b) => point ? M[b].MultiplyPoint3x4(p) : M[b].MultiplyVector(p);
            return P(w.boneIndex0) * w.weight0 + P(w.boneIndex1) * w.weight1 + P(w.boneIndex2) * w.weight2 + P(w.boneIndex3) * w.weight3;
        }
    }
    public partial class LineRenderer : Renderer
    {
        Vector3[] points = { };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public bool useWorldSpace = true, generateLightingData;
        public float widthMultiplier = 1;
        public int numCornerVertices;
    }
    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemSortMode sortMode;
        public float velocityScale, lengthScale = 2, maxParticleSize = .5f;
    }
    public partial class MeshFilter : Component { public Mesh sharedMesh; }
    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMesh : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public float characterSize = 1, lineSpacing = 1;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
        public bool richText = true;
        public FontStyle fontStyle;
    }

    // Particles live in a list: Emit adds them at the system, and they fly (gravity only) and age
    // when read back.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public readonly MainModule main = new();
        public readonly EmissionModule emission = new();
        public readonly ShapeModule shape = new();
        public readonly TextureSheetAnimationModule textureSheetAnimation = new();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new();
        public readonly NoiseModule noise = new();
        public readonly CollisionModule collision = new();
        public readonly SubEmittersModule subEmitters = new();
        public readonly ColorOverLifetimeModule colorOverLifetime = new();
        List<Particle> live = new();
        float last;
        static uint seeds;
        /// <summary>
        /// This does nothing. Particles come only from Emit, so rateOverTime and bursts never emit
        /// anything, unlike Unity, where a playing system emits by itself.
        /// </summary>
        public void Play() { }
        /// <summary>
        /// The stop behaviour and withChildren are ignored, and the live particles are always
        /// cleared at once. Child systems are left as they are.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => live.Clear();
        public void Emit(int count)
        {
            Step();
            // Particles start at the transform's position whatever the simulation space. Only a
            // cone shape bends their direction, and it never offsets their start point, whereas
            // Unity spreads them over the shape's volume or surface.
            for (int i = 0; i < count && live.Count < main.maxParticles; i++)
            {
                var d = transform.forward;
                if (shape.enabled && shape.shapeType == ParticleSystemShapeType.Cone) d = (d + Random.insideUnitSphere * Mathf.Sin(shape.angle * Mathf.Deg2Rad)).normalized;
                float life = main.startLifetime.Pick();
                live.Add(new Particle { position = transform.position, velocity = d * main.startSpeed.Pick(), startLifetime = life, remainingLifetime = life, startSize = main.startSize.Pick(), randomSeed = ++seeds });
            }
        }
        public int GetParticles(Particle[] a) { Step(); int k = Math.Min(a.Length, live.Count); live.CopyTo(0, a, 0, k); return k; }
        public void SetParticles(Particle[] a, int n) { live = new List<Particle>(a[..n]); live.RemoveAll(q => q.remainingLifetime <= 0); }
        void Step()
        {
            float dt = Time.time - last; last = Time.time;
            var g = new Vector3(0, -9.81f * main.gravityModifier * dt, 0);
            for (int i = 0; i < live.Count; i++) { var q = live[i]; q.remainingLifetime -= dt; q.velocity += g; q.position += q.velocity * dt; live[i] = q; }
            live.RemoveAll(q => q.remainingLifetime <= 0);
        }
        public partial struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize;
            public uint randomSeed;
            public Vector3 totalVelocity => velocity;
            /// <summary>
            /// Size over lifetime is ignored here, so this always gives the start size, while Unity
            /// scales it by that module.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float c) : this(c, c) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve c) { curveMultiplier = multiplier; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
            /// <summary>
            /// Only the two constants are used and the curve is never evaluated, so a MinMaxCurve
            /// built from a multiplier and a curve picks 0.
            /// </summary>
            internal float Pick() => Random.Range(constantMin, constantMax);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color a, Color b) { colorMin = a; colorMax = b; }
            public MinMaxGradient(Gradient g) { gradient = g; }
        }
        public struct Burst { public float time; public short minCount, maxCount; public Burst(float t, short min, short max) { time = t; minCount = min; maxCount = max; } }
        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5, gravityModifier;
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10; public Burst[] bursts; public void SetBursts(Burst[] b) => bursts = b; }
        public class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType; public float angle = 25, radius = 1, randomDirectionAmount; public Vector3 scale = Vector3.one; }
        public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1; public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime, startFrame; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class NoiseModule { public bool enabled; public float strength = 1, frequency = .5f, scrollSpeed; }
        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public float dampen, bounce, lifetimeLoss, radiusScale = 1;
            public readonly Transform[] planes = new Transform[6];
            public void SetPlane(int i, Transform t) => planes[i] = t;
        }
        public class SubEmittersModule
        {
            public bool enabled;
            public readonly List<ParticleSystem> systems = new();
            public void AddSubEmitter(ParticleSystem s, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties, float emitProbability) => systems.Add(s);
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
    }
    public partial struct Keyframe { public float time, value; public Keyframe(float t, float v) { time = t; value = v; } }
    public partial class AnimationCurve { public Keyframe[] keys; public AnimationCurve(params Keyframe[] k) { keys = k; } }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public static partial class RenderSettings
    {
        public static bool fog;
        public static Color fogColor;
        public static float fogStartDistance, fogEndDistance = 300;
        public static FogMode fogMode;
    }
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat = null, int pass = -1) { }
        /// <summary>
        /// No pixels are copied, even between two Texture2D objects, so the destination keeps what
        /// it held.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int w, int h, Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
    }
    public static class GL { public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { } }
    public static partial class GeometryUtility
    {
        // Left, right, bottom, top, near and far planes, their normals pointing into the view.
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            var t = cam.transform; Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            float th = Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad);
            // The aspect comes from the screen, or 16:9 when the screen has no size, and never
            // from the camera or its target texture as it does in Unity.
            float tw = th * (Screen.width > 0 && Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f);
            return new[] { new Plane((r + f * tw).normalized, p), new Plane((f * tw - r).normalized, p), new Plane((u + f * th).normalized, p),
                new Plane((f * th - u).normalized, p), new Plane(f, p + f * cam.nearClipPlane), new Plane(-f, p + f * cam.farClipPlane) };
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var pl in planes)
            {
                Vector3 n = pl.normal, e = b.extents;
                if (pl.GetDistanceToPoint(b.center + new Vector3(n.x < 0 ? -e.x : e.x, n.y < 0 ? -e.y : e.y, n.z < 0 ? -e.z : e.z)) < 0) return false;
            }
            return true;
        }
    }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, UNorm8 }
    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline; }
    public partial class Volume : Behaviour
    {
        public bool isGlobal;
        public float priority, weight = 1;
        public VolumeProfile sharedProfile;
    }
    public partial class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        /// <summary>
        /// The overrides flag is ignored and no parameter has its overrideState set, while Unity
        /// marks every parameter of the new component as overridden when the flag is true.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new() { var c = new T(); components.Add(c); return c; }
    }
    public partial class VolumeComponent : ScriptableObject { }
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }
}
namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }
    public enum AntialiasingMode { None }
    public enum FilmGrainLookup { Medium3 }
    public enum TonemappingMode { None }
    public class UniversalRenderPipelineAsset : RenderPipelineAsset { public float renderScale = 1; }
    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public CameraRenderType renderType;
        public List<Camera> cameraStack = new();
    }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera c)
        {
            var d = c.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : c.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
    public partial class Vignette : VolumeComponent { public VolumeParameter<float> intensity = new(), smoothness = new(); public VolumeParameter<Color> color = new(); }
    public partial class FilmGrain : VolumeComponent { public VolumeParameter<FilmGrainLookup> type = new(); public VolumeParameter<float> intensity = new(), response = new(); }
    public partial class ColorAdjustments : VolumeComponent { public VolumeParameter<float> contrast = new(), saturation = new(), postExposure = new(); public VolumeParameter<Color> colorFilter = new(); }
    public partial class Bloom : VolumeComponent { public VolumeParameter<float> intensity = new(); }
    public partial class Tonemapping : VolumeComponent { public VolumeParameter<TonemappingMode> mode = new(); }
    public partial class LensDistortion : VolumeComponent { public VolumeParameter<float> intensity = new(), scale = new(); }
    public partial class ChromaticAberration : VolumeComponent { public VolumeParameter<float> intensity = new(); }
}

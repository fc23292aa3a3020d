// Stand-in for Unity's assets and engine components (UnityEngine): meshes, materials, textures,
// sprites, renderers, cameras, lights, animators, audio, particles. They hold data only; nothing
// is drawn or played.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, R8 = 16 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum MaterialPropertyType { Float, Int, Vector, Matrix, Texture, ConstantBuffer, ComputeBuffer }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        Bounds m_bounds;
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0], uv2 = new Vector2[0];
        public Color[] colors = new Color[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public bool isReadable = true;

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public int vertexCount => m_vertices.Length;
        public int[] triangles { get => m_subMeshes.SelectMany(s => s).ToArray(); set { m_subMeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); } }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set { while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]); if (value < m_subMeshes.Count) m_subMeshes.RemoveRange(value, m_subMeshes.Count - value); }
        }
        public void Clear() { m_vertices = new Vector3[0]; m_subMeshes = new List<int[]> { new int[0] }; normals = new Vector3[0]; tangents = new Vector4[0]; uv = uv2 = new Vector2[0]; colors = new Color[0]; boneWeights = new BoneWeight[0]; m_bounds = default; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(m_vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = (Vector3[])inNormals.Clone();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = (Color[])inColors.Clone();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = (Vector2[])uvs.Clone(); else uv2 = (Vector2[])uvs.Clone(); }
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);
        public void SetTriangles(int[] inTriangles, int submesh)
        {
            if (submesh >= subMeshCount) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            if (inTriangles.Any(i => i < 0 || i >= m_vertices.Length)) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            m_subMeshes[submesh] = (int[])inTriangles.Clone(); RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_subMeshes[submesh]); }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in m_subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var f = Vector3.Cross(m_vertices[tris[i + 1]] - m_vertices[tris[i]], m_vertices[tris[i + 2]] - m_vertices[tris[i]]);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents()
        {
            // A tangent at right angles to each normal (no UV-aligned solve; nothing is shaded here).
            tangents = normals.Select(nv => { var t = Vector3.Cross(nv, Vector3.up); if (t.sqrMagnitude < 1e-6f) t = Vector3.Cross(nv, Vector3.forward); t = t.normalized; return new Vector4(t.x, t.y, t.z, 1f); }).ToArray();
        }

        /// <summary>
        /// Every primitive type becomes an eight-corner box with twelve triangles in this stub,
        /// with corners shared so the normals come out averaged across faces. Unity instead builds
        /// a round sphere, capsule and cylinder, a subdivided plane, and a cube with 24 vertices
        /// and flat face normals.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            float h = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 1f : 0.5f;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -0.5f : 0.5f));
            if (type == PrimitiveType.Plane) v = v.Select(p => new Vector3(p.x * 10f, 0, p.z * 10f)).ToList();
            if (type == PrimitiveType.Quad) v = v.Select(p => new Vector3(p.x, p.y * 2f * 0.5f / h, 0)).ToList();
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            return m;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        public bool isSupported = true;
        public int renderQueue = 2000;
        // Every name asked for is a shader here; the same object comes back for the same name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity's Shader.Find returns null for a name it has no shader for. This stub makes a
            // new shader for any non-empty name.
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        static readonly List<string> s_ids = new List<string>();
        // A stable number per property name, and back.
        public static int PropertyToID(string name) { int i = s_ids.IndexOf(name); if (i < 0) { s_ids.Add(name); i = s_ids.Count - 1; } return i + 1; }
        internal static string IDToName(int id) => id > 0 && id <= s_ids.Count ? s_ids[id - 1] : "#" + id;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public string[] shaderKeywords = new string[0];
        Dictionary<string, object> m_props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags; shaderKeywords = (string[])source.shaderKeywords.Clone();
            m_props = new Dictionary<string, object>(source.m_props);
        }
        T Get<T>(string key, T fallback) => m_props.TryGetValue(key, out var v) && v is T t ? t : fallback;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        // Properties are those set on this material (there is no shader source to declare more).
        public bool HasProperty(string name) => m_props.ContainsKey(name) || m_props.ContainsKey(name + "_ST");
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => m_props[name] = (float)value;
        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetVector(string name, Vector4 value) => m_props[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) { var st = GetVector(name + "_ST"); m_props[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureScale(string name) { var st = Get(name + "_ST", new Vector4(1, 1, 0, 0)); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 value) { var st = Get(name + "_ST", new Vector4(1, 1, 0, 0)); m_props[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y); }
        public Vector2 GetTextureOffset(string name) { var st = Get(name + "_ST", new Vector4(1, 1, 0, 0)); return new Vector2(st.z, st.w); }
        public string[] GetTexturePropertyNames() => m_props.Where(p => p.Value is Texture || p.Value == null).Select(p => p.Key).ToArray();
        public string[] GetPropertyNames(MaterialPropertyType type) => m_props.Where(p => type switch
        {
            MaterialPropertyType.Float => p.Value is float, MaterialPropertyType.Vector => p.Value is Vector4 || p.Value is Color,
            MaterialPropertyType.Texture => p.Value is Texture, _ => false,
        }).Select(p => p.Key).ToArray();
        public void EnableKeyword(string keyword) { if (!shaderKeywords.Contains(keyword)) shaderKeywords = shaderKeywords.Append(keyword).ToArray(); }
        public bool HasProperty(int id) => HasProperty(Shader.IDToName(id));
        public void SetColor(int id, Color value) => SetColor(Shader.IDToName(id), value);
        public Color GetColor(int id) => GetColor(Shader.IDToName(id));
        public void SetFloat(int id, float value) => SetFloat(Shader.IDToName(id), value);
        public float GetFloat(int id) => GetFloat(Shader.IDToName(id));
        public void SetInt(int id, int value) => SetInt(Shader.IDToName(id), value);
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IDToName(id), value);
        public Vector4 GetVector(int id) => GetVector(Shader.IDToName(id));
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IDToName(id), value);
        public Texture GetTexture(int id) => GetTexture(Shader.IDToName(id));
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color32[] m_pixels;
        public TextureFormat format;
        public bool mipChain, linear;
        public bool isReadable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width; m_height = height; format = textureFormat; this.mipChain = mipChain; this.linear = linear;
            m_pixels = Enumerable.Repeat(new Color32(205, 205, 205, 205), width * height).ToArray();
        }
        static Texture2D s_black, s_white;
        public static Texture2D blackTexture => s_black ? s_black : s_black = Filled(new Color32(0, 0, 0, 255), "UnityBlack");
        static Texture2D Filled(Color32 c, string n) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels32(Enumerable.Repeat(c, 16).ToArray()); return t; }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels(Color[] colors) { Check(colors.Length); m_pixels = colors.Select(c => (Color32)c).ToArray(); }
        public void SetPixels32(Color32[] colors) { Check(colors.Length); m_pixels = (Color32[])colors.Clone(); }
        void Check(int n) { if (n != m_width * m_height) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data"); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Apply uploads nothing in this stub, and the pixels stay where they are; only
        /// makeNoLongerReadable has an effect. Unity's Apply copies the pixel data to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { m_width = width; m_height = height; m_pixels = new Color32[width * height]; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        internal void Load(int w, int h, Color32[] px) { m_width = w; m_height = h; m_pixels = px; }
    }

    /// Image decoding as Unity's ImageConversion module does it; PNG images are decoded for real.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only data that the PNG reader below accepts loads here. JPG data, 16-bit PNG and
            // interlaced PNG give false and leave the texture untouched, while Unity's LoadImage
            // also decodes JPG and 16-bit PNG. The texture's format field is also left as it was.
            if (tex == null || data == null || !Png(data, out int w, out int h, out var px)) return false;
            tex.Load(w, h, px);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
        // 8-bit, non-interlaced PNG (grey, grey+alpha, RGB, RGBA, palette); rows come out bottom-up as in Unity.
        static bool Png(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (d.Length < 33 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71) return false;
            int Int(int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
            var idat = new MemoryStream(); byte[] pal = null, trns = null; int depth = 0, ctype = 0, inter = 0;
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = Int(p); string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int s = p + 8;
                if (type == "IHDR") { w = Int(s); h = Int(s + 4); depth = d[s + 8]; ctype = d[s + 9]; inter = d[s + 12]; }
                else if (type == "PLTE") pal = d.Skip(s).Take(len).ToArray();
                else if (type == "tRNS") trns = d.Skip(s).Take(len).ToArray();
                else if (type == "IDAT") idat.Write(d, s, len);
                p = s + len + 4;
            }
            if (depth != 8 || inter != 0 || w <= 0 || h <= 0) return false;
            int ch = ctype switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (ch == 0) return false;
            var raw = new MemoryStream(); idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var b = raw.ToArray(); int stride = w * ch; var prev = new byte[stride]; var row = new byte[stride];
            if (b.Length < h * (stride + 1)) return false;
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = b[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = b[y * (stride + 1) + 1 + i], a = i >= ch ? row[i - ch] : 0, up = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    int pa = Math.Abs(up - c), pb = Math.Abs(a - c), pc = Math.Abs(a + up - 2 * c);
                    row[i] = (byte)(x + f switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? up : c, _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    int i = x * ch; Color32 c;
                    if (ctype == 3) { int k = row[i]; c = new Color32(pal[k * 3], pal[k * 3 + 1], pal[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); }
                    else if (ch <= 2) c = new Color32(row[i], row[i], row[i], ch == 2 ? row[i + 1] : (byte)255);
                    else c = new Color32(row[i], row[i + 1], row[i + 2], ch == 4 ? row[i + 3] : (byte)255);
                    px[(h - 1 - y) * w + x] = c;
                }
                (prev, row) = (row, prev);
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        bool m_created;
        public int depth, antiAliasing = 1;
        public RenderTextureFormat format;
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_width = width; m_height = height; this.depth = depth; this.format = format; }
        public bool Create() { m_created = true; return true; }
        public bool IsCreated() => m_created;
        public void Release() => m_created = false;
        /// <summary>
        /// Every call makes a fresh texture here, with no pool to reuse. ReleaseTemporary destroys
        /// it outright. Unity keeps released temporaries in a pool and can hand the same one back
        /// on a later matching request.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            var t = new RenderTexture(width, height, depthBuffer, format); t.Create(); return t;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); DestroyImmediate(temp); } }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect, textureRect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;
        public Vector4 border;
        public Bounds bounds;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) { Debug.LogError("Could not create sprite: rect outside the texture"); return null; }
            return new Sprite
            {
                texture = texture, rect = rect, textureRect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border,
                bounds = new Bounds(new Vector3((0.5f - pivot.x) * rect.width, (0.5f - pivot.y) * rect.height) / pixelsPerUnit, new Vector3(rect.width, rect.height) / pixelsPerUnit),
            };
        }
    }

    public class Font : Object
    {
        public Material material;
        public int fontSize = 16;
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class AudioClip : Object
    {
        public int samples, channels = 1, frequency = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        float[] m_data = new float[0];
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; else sharedMaterials = (Material[])sharedMaterials.Clone(); sharedMaterials[0] = value; }
        }
        // As in Unity, reading material(s) gives this renderer its own copies once.
        bool m_own;
        public Material[] materials
        {
            get
            {
                if (!m_own) { sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); m_own = true; }
                return (Material[])sharedMaterials.Clone();
            }
            set { sharedMaterials = (Material[])value.Clone(); m_own = true; }
        }
        public Material material { get => materials.FirstOrDefault(); set { sharedMaterial = value; m_own = true; } }
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return Box(mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero), transform);
            }
        }
        public Bounds localBounds { get; set; }
        internal static Bounds Box(Bounds local, Transform t)
        {
            var m = t.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public override Bounds bounds => Box(sharedMesh != null ? sharedMesh.bounds : localBounds, rootBone != null ? rootBone : transform);
    }
    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        bool m_own;
        // Reading mesh gives this filter its own copy once, as in Unity.
        public Mesh mesh
        {
            get { if (!m_own && sharedMesh != null) { sharedMesh = Instantiate(sharedMesh); m_own = true; } return sharedMesh; }
            set { sharedMesh = value; m_own = true; }
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, orthographicSize = 5f;
        public bool orthographic, allowHDR = true, useOcclusionCulling = true;
        public int cullingMask = -1;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0, 0, 1, 1);
        float m_aspect = -1f;
        public float aspect { get => m_aspect > 0 ? m_aspect : (float)pixelWidth / Math.Max(1, pixelHeight); set => m_aspect = value; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera current;
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        /// <summary>
        /// Render draws nothing here, so a targetTexture keeps whatever it held before. Unity
        /// renders the camera's view into its target when Render is called.
        /// </summary>
        public void Render() { }

        Matrix4x4 Projection()
        {
            float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f), n = nearClipPlane, r = farClipPlane; var m = new Matrix4x4();
            if (orthographic) { m.m00 = 1f / (orthographicSize * aspect); m.m11 = 1f / orthographicSize; m.m22 = -2f / (r - n); m.m23 = -(r + n) / (r - n); m.m33 = 1; }
            else { m.m00 = f / aspect; m.m11 = f; m.m22 = -(r + n) / (r - n); m.m23 = -2f * r * n / (r - n); m.m32 = -1f; }
            return m;
        }
        Matrix4x4 View() => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var c = Projection() * (View() * new Vector4(p.x, p.y, p.z, 1f));
            float w = Math.Abs(c.w) < 1e-9f ? 1e-9f : c.w;
            return new Vector3((c.x / w + 1f) / 2f, (c.y / w + 1f) / 2f, transform.InverseTransformPoint(p).z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var inv = (Projection() * View()).inverse; float z = v.z;
            var near = inv * new Vector4(v.x * 2 - 1, v.y * 2 - 1, -1, 1); var far = inv * new Vector4(v.x * 2 - 1, v.y * 2 - 1, 1, 1);
            Vector3 a = (Vector3)near / near.w, b = (Vector3)far / far.w; var dir = (b - a).normalized;
            var fwd = transform.forward; float t = (z - Vector3.Dot(a - transform.position, fwd)) / Math.Max(1e-6f, Vector3.Dot(dir, fwd));
            return a + dir * t;
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public bool keepAnimatorStateOnDisable;
        /// Seconds of animation run so far by Update(dt), speed applied.
        public float m_time;
        public void Update(float deltaTime) => m_time += deltaTime * speed;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        /// <summary>
        /// A trigger here stays true until something sets the parameter again; no transition ever
        /// consumes it. In Unity a transition that fires on a trigger resets it to false.
        /// </summary>
        public void SetTrigger(string name) => m_params[name] = true;
        /// <summary>
        /// Parameters set by id are stored under a separate "#id" key in this stub, so they never
        /// meet the same parameter set or read by name. In Unity an id from
        /// Animator.StringToHash(name) and the name itself address one parameter.
        /// </summary>
        public void SetBool(int id, bool value) => m_params["#" + id] = value;
        public void SetFloat(int id, float value) => m_params["#" + id] = value;
        public void SetTrigger(int id) => m_params["#" + id] = true;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, playOnAwake = true, bypassReverbZones;
        public int priority = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        float m_start = -1f;
        public bool isPlaying => m_start >= 0 && clip != null && isActiveAndEnabled && (loop || Time.time - m_start < clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        public float time { get => m_start < 0 || clip == null ? 0 : (Time.time - m_start) % Math.Max(0.0001f, clip.length); set => m_start = Time.time - value; }
        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => m_start = -1f;
        public void Play() => m_start = Time.time;
        /// <summary>
        /// The delay is ignored, and the clip counts as started at once. Unity starts playback only
        /// after the given delay.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void Stop() => m_start = -1f;
        /// <summary>
        /// Pause here acts exactly like Stop: the position is lost and isPlaying turns false. In
        /// Unity a paused source keeps its position so that UnPause can resume from it.
        /// </summary>
        public void Pause() => m_start = -1f;
        /// <summary>
        /// PlayOneShot does nothing in this stub and leaves isPlaying unchanged. Unity plays the
        /// clip once, alongside anything else the source is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class ParticleSystem : Component
    {
        public MinMaxGradient m_startColor = new MinMaxGradient(Color.white), m_colorOverLifetime = new MinMaxGradient(new Gradient());
        public bool m_playOnAwake = true, m_colorOverLifetimeEnabled;
        bool m_playing;
        public bool isPlaying => m_playing;
        void OnEnable() { if (m_playOnAwake) m_playing = true; }
        public void Play() { m_playing = true; foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.m_playing = true; }
        public void Stop() { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.m_playing = false; }
        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            public MainModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            public ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_colorOverLifetimeEnabled; set => m_ps.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colorOverLifetime; set => m_ps.m_colorOverLifetime = value; }
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public static class Graphics
    {
        // Nothing is drawn.
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.Engine.Find(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => StandIn.Engine.Find(type, true).ToArray();
        /// <summary>
        /// Load always gives null here. Unity returns the asset found at that path under a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        /// <summary>
        /// This stub has no built-in assets of its own. It can only return an already loaded object
        /// of type T whose name equals the path's file name without its extension, and gives null
        /// otherwise. Unity loads the engine's built-in resource for that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == Path.GetFileNameWithoutExtension(path));
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static AmbientMode ambientMode;
        public static SphericalHarmonicsL2 ambientProbe;
        public static Material skybox;
        public static Light sun;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

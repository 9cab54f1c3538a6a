// Stand-in for the Unity engine's rendering types (Shader, Material, textures, Graphics.Blit, Sprite, Mesh, renderers,
// Light, Camera, AnimationCurve, Gradient, Animator, UnityEngine.Rendering enums). Nothing is drawn: they keep what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4 }
    public enum CullMode { Off = 0 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum MeshTopology { Triangles = 0 }
    public enum LineAlignment { View = 0 }
    public enum LightType { Point = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public partial class Shader : Object
    {
        internal readonly HashSet<string> properties;
        /// Host-side: a shader declaring the given property names (Material.HasProperty answers from them).
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties ?? new string[0]); }
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s && s.name == name);
    }

    public partial class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; renderQueue = source.renderQueue; CopyValues(source); }
        void CopyValues(Material s)
        {
            colors = new Dictionary<string, Color>(s.colors); floats = new Dictionary<string, float>(s.floats);
            textures = new Dictionary<string, Texture>(s.textures); tags = new Dictionary<string, string>(s.tags); keywords = new HashSet<string>(s.keywords);
        }
        internal override Object CloneObject() { var copy = (Material)base.CloneObject(); copy.CopyValues(this); return copy; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    /// Pixels are kept bottom row first; `gpu` is the uploaded copy that Blit reads, kept even when the CPU copy is dropped.
    public partial class Texture : Object
    {
        internal Color[] gpu = new Color[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        internal Color Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(u * width), (int)Math.Floor(v * height));
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
        /// <summary>
        /// Coordinates outside the texture are always clamped here, so Blit sampling ignores a
        /// Repeat wrap mode, unlike Unity's GPU sampler, which wraps them.
        /// </summary>
        Color Texel(int x, int y) => gpu[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    }

    public partial class Texture2D : Texture
    {
        Color[] cpu;
        static Texture2D white, black;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here, and every texture holds one level of
        /// Color values; Unity uses them to choose the pixel storage and to build mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinit(width, height); }
        public static Texture2D whiteTexture => white ? white : white = Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => black ? black : black = Solid("UnityBlack", Color.black);
        static Texture2D Solid(string name, Color color)
        {
            var t = new Texture2D(4, 4) { name = name };
            t.SetPixels(Enumerable.Repeat(color, 16).ToArray()); t.Apply();
            return t;
        }
        internal void Reinit(int width, int height) { this.width = width; this.height = height; cpu = new Color[width * height]; gpu = new Color[width * height]; }
        Color[] Readable => cpu ?? throw new InvalidOperationException("Texture '" + name + "' is not readable, the memory for it can not be accessed from scripts.");
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = (x % width + width) % width; y = (y % height + height) % height; }
            return Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        }
        public void SetPixel(int x, int y, Color color) => Readable[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => Readable[Index(x, y)];
        public Color[] GetPixels() => (Color[])Readable.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, Readable, Readable.Length);
        public Color32[] GetPixels32() => Readable.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// Uploads the CPU pixels; makeNoLongerReadable drops the CPU copy (later reads throw, as in Unity).
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored because no mip levels are kept; Unity regenerates the mip
            // chain when it is true.
            gpu = (Color[])Readable.Clone();
            if (makeNoLongerReadable) cpu = null;
        }
        /// Copies a region of RenderTexture.active into the CPU pixels at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture this stub throws, whereas Unity reads from the screen's
            // back buffer.
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            var to = Readable;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < from.width && sy < from.height && dx >= 0 && dy >= 0 && dx < width && dy < height)
                        to[dy * width + dx] = from.gpu[sy * from.width + sx];
                }
        }
        internal void Load(ImageResult image, bool markNonReadable)
        {
            Reinit(image.Width, image.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4; // decoded rows run top first
                    cpu[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            Apply(false, markNonReadable);
        }
    }

    public static partial class ImageConversion
    {
        /// Decodes PNG/JPG bytes into the texture (resized to the image); false on bad data.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Load(image, markNonReadable);
            return true;
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width; this.height = height; gpu = new Color[width * height];
        }
        /// <summary>
        /// Each call makes a new RenderTexture, while Unity hands back a pooled one when a free
        /// texture of matching size and format exists; ReleaseTemporary here destroys the texture
        /// rather than returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) Destroy(temp); }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        /// Copies the source's uploaded pixels into dest, resampled to its size (nearest for Point, else bilinear);
        /// the material's shader is not run. Leaves dest active, as Unity does.
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.active = dest;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.gpu[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept, and rect, pivot, pixelsPerUnit and the other arguments are
        /// ignored, whereas Unity builds the sprite's area, pivot and size from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => new Sprite { texture = texture };
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// Arrays are never changed in place (getters and setters copy), so a member-wise Instantiate copy is a deep copy.
    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        int[][] subs = { new int[0] };
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here, whereas Unity gives false for a mesh imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs = new[] { Copy(value) }; RecalculateBounds(); } }
        public int subMeshCount { get => subs.Length; set { var s = subs; Array.Resize(ref s, value); for (int i = 0; i < value; i++) s[i] = s[i] ?? new int[0]; subs = s; } }
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other channels are dropped, whereas Unity keeps several UV
        /// channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUVs) { if (channel == 0) uvs = inUVs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            var s = (int[][])subs.Clone(); s[submesh] = Copy(triangles); subs = s;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => Copy(subs[submesh]);
        public MeshTopology GetTopology(int submesh) { _ = subs[submesh]; return MeshTopology.Triangles; }
        public void RecalculateBounds()
        {
            var b = verts.Length > 0 ? new Bounds(verts[0], Vector3.zero) : new Bounds();
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            norms = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents() { } // tangents are not kept
        public void MarkDynamic() { }
        internal void CopyFrom(Mesh m) { verts = m.verts; norms = m.norms; uvs = m.uvs; cols = m.cols; weights = m.weights; subs = m.subs; bounds = m.bounds; }
    }

    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Read-only here, whereas in Unity sharedMaterials can also be assigned to replace every
        /// slot.
        /// </summary>
        public Material[] sharedMaterials => (Material[])mats.Clone();
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; }
        }
        /// World-space bounds; a point at the transform for renderers without a mesh.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal Bounds WorldBounds(Mesh mesh)
        {
            if (!mesh) return new Bounds(transform.position, Vector3.zero);
            Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return world;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds { get { var f = GetComponent<MeshFilter>(); return WorldBounds(f ? f.sharedMesh : null); } }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public override Bounds bounds => WorldBounds(sharedMesh);
        /// Copies the mesh as posed; no skinning is applied (the stand-in never moves bones away from the bind pose).
        public void BakeMesh(Mesh mesh) { if (sharedMesh) mesh.CopyFrom(sharedMesh); }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, Vector3.forward };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public partial class Camera : Behaviour
    {
        /// The first active and enabled camera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public partial class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public partial class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
}

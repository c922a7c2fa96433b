/* Stand-in for UnityEngine's rendering holders: meshes, renderers, lights, shaders, materials, textures,
 * sprites, the graphics device, touch input and key codes. They keep what is set; nothing is drawn. */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0], t = new Vector3[0];
        Vector2[][] uvs = new Vector2[8][];
        Color[] c = new Color[0];
        List<int[]> subs = new() { new int[0] };
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
        // Tangent directions only: the maths stand-ins have no Vector4 for Unity's handedness.
        public Vector3[] tangents { get => (Vector3[])t.Clone(); set => t = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])c.Clone(); set => c = (Color[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }
        public int vertexCount => v.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); }
        }
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            // Indices are not checked against vertexCount here; Unity refuses triangles that point
            // past the vertices and logs an error.
            set { subMeshCount = 1; subs[0] = (int[])value.Clone(); }
        }

        public void SetVertices(List<Vector3> list) => v = list.ToArray();
        public void SetNormals(List<Vector3> list) => n = list.ToArray();
        public void SetUVs(int channel, List<Vector2> list) => uvs[channel] = list.ToArray();
        public void SetColors(List<Color> list) => c = list.ToArray();
        public void SetTriangles(int[] tris, int submesh) => subs[submesh] = (int[])tris.Clone();
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();

        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = v[0], hi = v[0];
            foreach (var p in v)
            {
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Per triangle, the direction in which u grows; summed per vertex, then made normal to the normal.
        public void RecalculateTangents()
        {
            var sum = new Vector3[v.Length];
            var uv0 = uvs[0];
            if (uv0 != null && uv0.Length == v.Length)
                foreach (var s in subs)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], d = s[i + 2];
                        Vector3 e1 = v[b] - v[a], e2 = v[d] - v[a];
                        float u1 = uv0[b].x - uv0[a].x, v1 = uv0[b].y - uv0[a].y, u2 = uv0[d].x - uv0[a].x, v2 = uv0[d].y - uv0[a].y;
                        float r = u1 * v2 - u2 * v1;
                        if (Math.Abs(r) < 1e-12f) continue;
                        Vector3 dir = (e1 * v2 - e2 * v1) / r;
                        sum[a] += dir; sum[b] += dir; sum[d] += dir;
                    }
            for (int i = 0; i < sum.Length; i++)
                if (i < n.Length) sum[i] = (sum[i] - n[i] * Vector3.Dot(n[i], sum[i])).normalized;
            t = sum;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        /// <summary>
        /// Reading material gives the shared material itself in this stub; Unity instead makes a
        /// copy for this renderer on first read and assigns it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public float startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class LODGroup : Component { }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows = LightShadows.None;
    }

    public class Shader : Object
    {
        static readonly string[] tinted = { "_Color", "_MainTex" };
        /// <summary>
        /// Find knows only these four names and gives null for any other, while Unity finds any
        /// shader included in the build.
        /// </summary>
        static readonly Dictionary<string, Shader> known = new Shader[]
        {
            new("Legacy Shaders/Particles/Additive", tinted),
            new("Sprites/Default", tinted),
            new("Custom/Creature", "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Glossiness", "_UseGlossmap", "_Metallic",
                "_MetalGloss", "_MetalColor", "_MetallicGlossMap", "_EmissionColor", "_Hue", "_Saturation", "_Value", "_Cull",
                "_Cutoff", "_TwoSidedNormals", "_AddRain", "_NoiseGlowEnabled", "_UseStyles", "_SnowCover"),
            new("Custom/Piece", "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_MetallicTex", "_Metallic", "_MetallicAlphaGloss",
                "_MoveableObject", "_TriplanarLocalPos", "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance"),
        }.ToDictionary(s => s.name);

        readonly string[] properties;
        Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;
        public int FindPropertyIndex(string name) => Array.IndexOf(properties, name);
    }

    public class Material : Object
    {
        public Shader shader;
        Dictionary<string, float> floats = new();
        Dictionary<string, Color> tints = new();
        Dictionary<string, Texture> textures = new();
        HashSet<string> keywords = new();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            floats = new(source.floats);
            tints = new(source.tints);
            textures = new(source.textures);
            keywords = new(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;
        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// A property that was never set reads as 0 here, and GetColor gives default(Color); Unity
        /// starts a material with its shader's default values.
        /// </summary>
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetColor(string name, Color value) => tints[name] = value;
        public Color GetColor(string name) => tints.TryGetValue(name, out var c) ? c : default;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format;
        public bool mipChain, linear, isReadable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format; this.mipChain = mipChain; this.linear = linear;
            Reinitialize(width, height);
        }

        public void Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        /// <summary>
        /// Coordinates are neither clamped nor wrapped, and isReadable is not checked; Unity clamps
        /// or repeats them by wrap mode and throws on a texture that is not readable.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only the readable flag can change.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;
    }

    public static class ImageConversion
    {
        static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Only the size is read, from the IHDR chunk that follows the signature.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            // The pixels stay at the default(Color) values that Reinitialize leaves, whereas Unity
            // decodes the image into them.
            tex.Reinitialize(Big(16), Big(20));
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        // The pivot is given as a share of the rect and kept in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public static class SystemInfo
    {
        // A host running as a dedicated server sets Null.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public static class Input
    {
        public static int touchCount { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2,
    }
}

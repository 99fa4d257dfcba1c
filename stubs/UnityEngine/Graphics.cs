// A stand-in for the engine's textures, materials, meshes and renderers. Textures keep their pixels and
// copies between them are real; there is no graphics device, so cameras and lights only hold their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep float Color arrays. Bilinear samples them with Repeat or Clamp wrapping, both
    /// for GetPixelBilinear and for Blit into a RenderTexture, and ReadPixels copies back out of
    /// RenderTexture.active. Materials keep their properties in dictionaries, meshes work out
    /// bounds and normals on the CPU, and cameras and lights only hold settings.
    /// </summary>
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public class Texture : Object
    {
        // Row 0 is the bottom row.
        internal Color[] pixels = new Color[0];

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;

        internal void Size(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        internal Color Bilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx), Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }

        private Color At(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mip chain are ignored, so a colour set and read back keeps its full float
        /// value, unrounded and unclamped, while Unity's RGBA32 keeps eight bits a channel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); }

        private Color[] Readable => _readable ? pixels : throw new ArgumentException("Texture '" + name + "' is not readable.");

        public Color[] GetPixels() => (Color[])Readable.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] from = Readable, block = new Color[blockWidth * blockHeight];
            for (int r = 0; r < blockHeight; r++) Array.Copy(from, (y + r) * width + x, block, r * blockWidth, blockWidth);
            return block;
        }

        public Color32[] GetPixels32() => Readable.Select(c => (Color32)c).ToArray();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != Readable.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color[])colors.Clone();
        }

        public Color GetPixelBilinear(float u, float v) { _ = Readable; return Bilinear(u, v); }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture, Unity reads from the screen, but this stub throws.
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int r = 0; r < (int)source.height; r++)
                for (int c = 0; c < (int)source.width; c++)
                    Readable[(destY + r) * width + destX + c] = from.pixels[((int)source.y + r) * from.width + (int)source.x + c];
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) _readable = false; }

        /// <summary>The stand-in's own: the image module gives a texture a picture's size and pixels.</summary>
        public void Load(int w, int h, Color[] colors)
        {
            Size(w, h);
            pixels = colors;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Free = new();

        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth) { Size(width, height); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // The pool is matched on width and height only; depth and format are ignored.
            RenderTexture kept = Free.FirstOrDefault(t => t.width == width && t.height == height);
            if (kept == null) return new RenderTexture(width, height, depthBuffer);
            Free.Remove(kept);
            return kept;
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !Free.Contains(temp)) Free.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole target, scaled to fit.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This always samples bilinearly, even when filterMode is Point, and leaves
            // RenderTexture.active unchanged, while Unity honours Point filtering and makes dest
            // the active target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Bilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        /// <summary>
        /// The pivot is ignored, so bounds are always centred on the origin, while Unity offsets
        /// them by the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This never gives null, while Unity gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, Texture> _textures = new();
        private readonly Dictionary<string, (Vector2 scale, Vector2 offset)> _placing = new();
        private readonly HashSet<string> _keywords = new();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _floats = new(source._floats);
            _colors = new(source._colors);
            _textures = new(source._textures);
            _placing = new(source._placing);
            _keywords = new(source._keywords);
        }

        /// <summary>
        /// This is true only for properties already set, while Unity also answers true for anything
        /// the shader declares.
        /// </summary>
        public bool HasProperty(string name) =>
            _floats.ContainsKey(name) || _colors.ContainsKey(name) || _textures.ContainsKey(name);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public Vector2 mainTextureScale
        {
            get => Placing("_MainTex").scale;
            set => _placing["_MainTex"] = (value, Placing("_MainTex").offset);
        }

        public Vector2 mainTextureOffset
        {
            get => Placing("_MainTex").offset;
            set => _placing["_MainTex"] = (Placing("_MainTex").scale, value);
        }

        private (Vector2 scale, Vector2 offset) Placing(string name) =>
            _placing.TryGetValue(name, out var p) ? p : (Vector2.one, Vector2.zero);

        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.clear;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Bounds bounds;

        // Setting the vertices works the bounds out again, as the engine does.
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel is ignored, so every channel overwrites uv.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices.Aggregate(Vector3.Min), hi = _vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 a = _vertices[triangles[t]], face = Vector3.Cross(_vertices[triangles[t + 1]] - a, _vertices[triangles[t + 2]] - a);
                for (int k = 0; k < 3; k++) sum[triangles[t + k]] += face;
            }
            normals = sum.Select(n => n.normalized).ToArray();
        }

        /// <summary>
        /// This is empty, so the mesh has no tangents, while Unity computes them.
        /// </summary>
        public void RecalculateTangents() { }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var t = new List<int>();
            // The eight corners are shared, so normals are averaged across faces, while Unity's
            // cube has 24 vertices with flat faces; the cylinder below has no end caps, while
            // Unity's has them.
            if (type == PrimitiveType.Cube)
            {
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            }
            else if (type == PrimitiveType.Cylinder)
            {
                // Two units tall and one across, as the engine's.
                const int sides = 20;
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2f / sides;
                    v.Add(new Vector3(Mathf.Cos(a) * 0.5f, -1f, Mathf.Sin(a) * 0.5f));
                    v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 1f, Mathf.Sin(a) * 0.5f));
                    int n = (i + 1) % sides;
                    t.AddRange(new[] { 2 * i, 2 * i + 1, 2 * n, 2 * n, 2 * i + 1, 2 * n + 1 });
                }
            }
            else throw new NotSupportedException("The stand-in makes cubes and cylinders only");
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The mesh's box in the world.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer { }

    public sealed class LineRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool detectCollisions = true;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic, allowHDR, allowMSAA;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        public void Render() => throw new InvalidOperationException("The stand-in has no graphics device to render with");
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode;
        public static Color ambientLight;
        public static float reflectionIntensity = 1f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed, while Unity reports the device in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "piece", "terrain", "character" };

        /// <summary>
        /// The names come from a fixed table, not from the project's layer settings as in Unity.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

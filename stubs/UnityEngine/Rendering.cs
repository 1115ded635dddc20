// Stand-in for the Unity engine: cameras, lights, textures, sprites, materials, shaders, meshes and renderers.
// Nothing is drawn: these hold their data. Cameras project with a real perspective (vertical fieldOfView, aspect from
// the target texture or the Screen); Texture2D stores its pixels (RGBA32); Renderer.bounds is the world box of its mesh
// (MeshFilter or SkinnedMeshRenderer), LineRenderer's the box of its points.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public Rect rect = new Rect(0, 0, 1, 1);
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => !c._destroyed && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
        public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        float _aspect = -1f;
        public float aspect { get => _aspect > 0 ? _aspect : pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; set => _aspect = value; }
        /// <summary>
        /// Draws nothing; Unity renders the camera into its target when this is called.
        /// </summary>
        public void Render() { }

        // camera-space point (x right, y up, z forward) on the near plane for viewport coordinates v (0..1)
        Vector3 ViewPoint(float vx, float vy, float z)
        {
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(nx * t * aspect * z, ny * t * z, z);
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var t = transform; var p = ViewPoint(v.x, v.y, nearClipPlane);
            var origin = t.position + t.rotation * p;
            return new Ray(origin, t.rotation * p);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
        public Ray ScreenPointToRay(Vector2 pos) => ScreenPointToRay((Vector3)pos);
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3((p.x - rect.x * Screen.width) / Math.Max(1, pixelWidth), (p.y - rect.y * Screen.height) / Math.Max(1, pixelHeight), p.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth + rect.x * Screen.width, v.y * pixelHeight + rect.y * Screen.height, v.z);
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var t = transform; var l = Quaternion.Inverse(t.rotation) * (world - t.position);
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3((l.x / (z * tan * aspect) + 1f) / 2f, (l.y / (z * tan) + 1f) / 2f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) => ViewportToScreenPoint(WorldToViewportPoint(world));
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public class Texture : Object
    {
        internal int _width, _height;
        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Pixels are kept as Color32 whatever the format, so a float format such as RGBAFloat
        /// loses precision that Unity would keep, and there are no mip levels.
        /// </summary>
        Color32[] _pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = Math.Max(1, width); _height = Math.Max(1, height); format = textureFormat; _pixels = new Color32[_width * _height];
        }
        static Texture2D s_white;
        public static Texture2D whiteTexture => s_white != null ? s_white : s_white = Filled("UnityWhite", Color.white);
        static Texture2D Filled(string name, Color c) { var t = new Texture2D(4, 4) { name = name }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); t.Apply(); return t; }
        protected internal override Object StubClone() { var t = (Texture2D)base.StubClone(); t._pixels = (Color32[])_pixels.Clone(); return t; }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % _width) + _width) % _width; y = ((y % _height) + _height) % _height; }
            else { x = Math.Clamp(x, 0, _width - 1); y = Math.Clamp(y, 0, _height - 1); }
            return y * _width + x;
        }
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _width && y < _height) _pixels[y * _width + x] = color; }
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public void SetPixels(Color[] colors) { if (colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, _pixels, _pixels.Length); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Does nothing; Unity uploads the pixels to the GPU here and, with makeNoLongerReadable,
        /// drops the readable copy, while these pixels stay readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public int depth, antiAliasing = 1;
        public RenderTextureFormat format;
        bool _created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { _width = width; _height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// Allocates nothing; Create only sets the flag IsCreated reports.
        /// </summary>
        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal static readonly List<string> IdNames = new List<string>();
        public int renderQueue = 2000;
        /// <summary>
        /// Any non-empty name yields a shader, made on the first call and reused after; Unity's
        /// Shader.Find returns null for a shader it does not have.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontSave };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) { id = IdNames.Count; IdNames.Add(name); s_ids[name] = id; }
            return id;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> _props = new Dictionary<string, object>();
        int _queue = -1;
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; _props["_Color"] = Color.white; _props["_MainTex"] = null; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; _queue = source._queue; }
        protected internal override Object StubClone() { var m = (Material)base.StubClone(); m._props = new Dictionary<string, object>(_props); return m; }
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000; set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        T GetValue<T>(string n, T fallback) => _props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        static string N(int id) => Shader.IdNames[id];
        /// <summary>
        /// Checks only names set on this material, including _Color and _MainTex from the shader
        /// constructor; Unity asks the material's shader instead.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetColor(int id, Color c) => SetColor(N(id), c);
        public Color GetColor(string n) => GetValue(n, Color.clear);
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(N(id), v);
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string n, int v) => _props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(N(id), v);
        public int GetInt(string n) => (int)GetFloat(n);
        public void CopyPropertiesFromMaterial(Material m) => _props = new Dictionary<string, object>(m._props);
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        public Color[] colors = Array.Empty<Color>();
        public Bounds bounds;
        protected internal override Object StubClone()
        {
            var m = (Mesh)base.StubClone();
            m._vertices = (Vector3[])_vertices.Clone(); m._subMeshes = _subMeshes.Select(s => (int[])s.Clone()).ToList(); m.colors = (Color[])colors.Clone();
            return m;
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        /// <summary>
        /// Setting triangles leaves bounds as they were until RecalculateBounds; Unity recalculates
        /// the bounds when triangles are assigned.
        /// </summary>
        public int[] triangles { get => _subMeshes.SelectMany(t => t).ToArray(); set => _subMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray(); }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>()); if (value >= 1 && _subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        /// <summary>
        /// The topology is ignored and the indices are not checked against the vertex count, where
        /// Unity reports indices out of range.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subMeshes[submesh] = (int[])indices.Clone(); }
        public void Clear() { _vertices = Array.Empty<Vector3>(); _subMeshes = new List<int[]> { Array.Empty<int>() }; colors = Array.Empty<Color>(); bounds = default; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            // With no sharedMesh this returns null; Unity's getter makes and assigns a new empty
            // mesh instead.
            get { if (sharedMesh != null && !_stubOwnMesh) { sharedMesh = (Mesh)Object.Instantiate(sharedMesh); _stubOwnMesh = true; } return sharedMesh; }
            set { sharedMesh = value; _stubOwnMesh = true; }
        }
        bool _stubOwnMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        Material[] _materials = Array.Empty<Material>();
        bool _stubOwnMaterials;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { _materials = new[] { value }; _stubOwnMaterials = false; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); _stubOwnMaterials = false; } }
        public Material material { get => OwnMaterials().FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials { get => (Material[])OwnMaterials().Clone(); set => sharedMaterials = value; }
        Material[] OwnMaterials()
        {
            if (!_stubOwnMaterials) { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _stubOwnMaterials = true; }
            return _materials;
        }
        internal virtual Mesh StubMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds => StubMesh != null ? StubMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        public virtual Bounds bounds
        {
            get
            {
                var t = transform; var lb = localBounds;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh StubMesh => sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _points = Array.Empty<Vector3>();
        public bool useWorldSpace = true, loop;
        public float startWidth = 1f, endWidth = 1f;
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
        public override Bounds bounds
        {
            get
            {
                if (_points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var pts = useWorldSpace ? _points : _points.Select(p => transform.TransformPoint(p)).ToArray();
                var b = new Bounds(pts[0], Vector3.zero);
                foreach (var p in pts) b.Encapsulate(p);
                return b;
            }
        }
    }


    public class ParticleSystemRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0; }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = Array.Empty<LOD>();
        public bool enabled = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }
}

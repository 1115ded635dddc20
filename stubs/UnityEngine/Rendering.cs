// Stand-in for the Unity engine: cameras, lights, textures, sprites, materials, shaders, meshes and renderers.
// Nothing is drawn: these hold their data. Cameras project with a real perspective (vertical fieldOfView, aspect from
// the target texture or the Screen) or orthographic model; Texture2D stores its pixels (RGBA32); Renderer.bounds is the
// world box of its mesh (MeshFilter or SkinnedMeshRenderer), LineRenderer's the box of its points.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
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
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, orthographicSize = 5f;
        public bool orthographic, allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public Rect rect = new Rect(0, 0, 1, 1);
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public int renderCount;
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera current => null;
        public static Camera[] allCameras => Object.Live.OfType<Camera>().Where(c => !c._destroyed && c.isActiveAndEnabled).ToArray();
        public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
        public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        float _aspect = -1f;
        public float aspect { get => _aspect > 0 ? _aspect : pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; set => _aspect = value; }
        public void ResetAspect() => _aspect = -1f;
        public void Render() { renderCount++; }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        // camera-space point (x right, y up, z forward) on the near plane for viewport coordinates v (0..1)
        Vector3 ViewPoint(float vx, float vy, float z)
        {
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            if (orthographic) return new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, z);
            float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(nx * t * aspect * z, ny * t * z, z);
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var t = transform; var p = ViewPoint(v.x, v.y, nearClipPlane);
            var origin = t.position + t.rotation * p;
            var dir = orthographic ? t.forward : t.rotation * p;
            return new Ray(origin, dir);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
        public Ray ScreenPointToRay(Vector2 pos) => ScreenPointToRay((Vector3)pos);
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3((p.x - rect.x * Screen.width) / Math.Max(1, pixelWidth), (p.y - rect.y * Screen.height) / Math.Max(1, pixelHeight), p.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth + rect.x * Screen.width, v.y * pixelHeight + rect.y * Screen.height, v.z);
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var t = transform; var l = Quaternion.Inverse(t.rotation) * (world - t.position);
            if (orthographic) return new Vector3((l.x / (orthographicSize * aspect) + 1f) / 2f, (l.y / orthographicSize + 1f) / 2f, l.z);
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3((l.x / (z * tan * aspect) + 1f) / 2f, (l.y / (z * tan) + 1f) / 2f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) => ViewportToScreenPoint(WorldToViewportPoint(world));
        public Vector3 ViewportToWorldPoint(Vector3 v) { var t = transform; return t.position + t.rotation * ViewPoint(v.x, v.y, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, shadowStrength = 1f, bounceIntensity = 1f;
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
        public int anisoLevel = 1;
        public float mipMapBias;
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public int mipmapCount { get; private set; } = 1;
        public int applyCount;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = Math.Max(1, width); _height = Math.Max(1, height); format = textureFormat; _pixels = new Color32[_width * _height];
            if (mipChain) mipmapCount = 1 + (int)Math.Log2(Math.Max(_width, _height));
        }
        static Texture2D s_white, s_black;
        public static Texture2D whiteTexture => s_white != null ? s_white : s_white = Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => s_black != null ? s_black : s_black = Filled("UnityBlack", Color.black);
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
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)Math.Floor(u * _width), (int)Math.Floor(v * _height));
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = _pixels[(y + j) * _width + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) { if (colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) _pixels[(y + j) * _width + x + i] = colors[j * blockWidth + i];
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, _pixels, _pixels.Length); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { applyCount++; }
        public bool Reinitialize(int width, int height) { _width = width; _height = height; _pixels = new Color32[width * height]; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
    }

    public class RenderTexture : Texture
    {
        public int depth, antiAliasing = 1;
        public RenderTextureFormat format;
        bool _created;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { _width = width; _height = height; this.depth = depth; this.format = format; }
        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal static readonly List<string> IdNames = new List<string>();
        public int renderQueue = 2000;
        public bool isSupported => true;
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
        HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;
        public Shader shader;
        public bool enableInstancing;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; _props["_Color"] = Color.white; _props["_MainTex"] = null; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; _queue = source._queue; }
        protected internal override Object StubClone() { var m = (Material)base.StubClone(); m._props = new Dictionary<string, object>(_props); m._keywords = new HashSet<string>(_keywords); return m; }
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000; set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetValue("_MainTex_ST_Offset", Vector2.zero); set => _props["_MainTex_ST_Offset"] = value; }
        public Vector2 mainTextureScale { get => GetValue("_MainTex_ST_Scale", Vector2.one); set => _props["_MainTex_ST_Scale"] = value; }
        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        T GetValue<T>(string n, T fallback) => _props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        static string N(int id) => Shader.IdNames[id];
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(N(id));
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetColor(int id, Color c) => SetColor(N(id), c);
        public Color GetColor(string n) => GetValue(n, Color.clear);
        public Color GetColor(int id) => GetColor(N(id));
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(N(id), v);
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) ? Convert.ToSingle(v) : 0f;
        public float GetFloat(int id) => GetFloat(N(id));
        public void SetInt(string n, int v) => _props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(N(id), v);
        public int GetInt(string n) => (int)GetFloat(n);
        public int GetInt(int id) => GetInt(N(id));
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(N(id), v);
        public Vector4 GetVector(string n) => GetValue(n, new Vector4());
        public Vector4 GetVector(int id) => GetVector(N(id));
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(N(id), t);
        public Texture GetTexture(string n) => GetValue<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(N(id));
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => _props["tag:" + tag] = value;
        public void CopyPropertiesFromMaterial(Material m) { _props = new Dictionary<string, object>(m._props); _keywords = new HashSet<string>(m._keywords); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();
        public bool isEmpty => Props.Count == 0;
        public void Clear() => Props.Clear();
        public void SetColor(string n, Color c) => Props[n] = c;
        public void SetColor(int id, Color c) => Props[Shader.IdNames[id]] = c;
        public Color GetColor(string n) => Props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(int id) => GetColor(Shader.IdNames[id]);
        public void SetFloat(string n, float v) => Props[n] = v;
        public void SetFloat(int id, float v) => Props[Shader.IdNames[id]] = v;
        public float GetFloat(string n) => Props.TryGetValue(n, out var v) && v is float f ? f : 0f;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        public Vector2[] uv = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        public Bounds bounds;
        public IndexFormat indexFormat;
        public bool isReadable => true;
        protected internal override Object StubClone()
        {
            var m = (Mesh)base.StubClone();
            m._vertices = (Vector3[])_vertices.Clone(); m._normals = (Vector3[])_normals.Clone(); m._subMeshes = _subMeshes.Select(s => (int[])s.Clone()).ToList();
            m.uv = (Vector2[])uv.Clone(); m.colors = (Color[])colors.Clone();
            return m;
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public int[] triangles { get => _subMeshes.SelectMany(s => s).ToArray(); set { _subMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; } }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray(); }
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>()); if (value >= 1 && _subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetColors(Color32[] c) => colors32 = c;
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subMeshes[submesh] = (int[])t.Clone(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public void Clear() { _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _subMeshes = new List<int[]> { Array.Empty<int>() }; uv = Array.Empty<Vector2>(); colors = Array.Empty<Color>(); bounds = default; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var t in _subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            _normals = n.Select(v => v.normalized).ToArray();
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            get { if (sharedMesh != null && !_stubOwnMesh) { sharedMesh = (Mesh)Object.Instantiate(sharedMesh); _stubOwnMesh = true; } return sharedMesh; }
            set { sharedMesh = value; _stubOwnMesh = true; }
        }
        bool _stubOwnMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true, forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder, renderingLayerMask = 1;
        Material[] _materials = Array.Empty<Material>();
        bool _stubOwnMaterials;
        MaterialPropertyBlock _block;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { _materials = new[] { value }; _stubOwnMaterials = false; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); _stubOwnMaterials = false; } }
        public Material material { get => OwnMaterials().FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials { get => (Material[])OwnMaterials().Clone(); set => sharedMaterials = value; }
        Material[] OwnMaterials()
        {
            if (!_stubOwnMaterials) { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _stubOwnMaterials = true; }
            return _materials;
        }
        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = new MaterialPropertyBlock(); if (block != null) foreach (var p in block.Props) _block.Props[p.Key] = p.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (_block != null) foreach (var p in _block.Props) dest.Props[p.Key] = p.Value; }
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
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public bool updateWhenOffscreen;
        internal override Mesh StubMesh => sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _points = Array.Empty<Vector3>();
        public bool useWorldSpace = true, loop;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices, numCornerVertices;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
        public void SetPositions(Vector3[] positions) { _points = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, _points.Length); Array.Copy(_points, positions, n); return n; }
        public override Bounds bounds
        {
            get
            {
                if (_points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var pts = useWorldSpace ? _points : _points.Select(p => transform.TransformPoint(p)).ToArray();
                var b = new Bounds(pts[0], Vector3.zero);
                foreach (var p in pts) b.Encapsulate(p);
                b.Expand(Math.Max(startWidth, endWidth) * widthMultiplier);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer { public float time = 5f; public bool emitting = true; public void Clear() { } }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public int particleCount => 0;
        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.isPlaying = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { isPlaying = false; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.isPlaying = false; }
        public void Clear() { }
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
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }
}

// Stand-in for Unity's mesh, renderer, material, animator and camera types (UnityEngine, UnityEngine.Rendering).
// Mesh data and bounds are real; rendering is plain and blank: a camera clears its target and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
  public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
  public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
  public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, BlendWeight = 12, BlendIndices = 13 }
  public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
  public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }
  /// <summary>
  /// GetData always throws in this stub, while Unity copies the buffer's contents from the GPU into
  /// the given array.
  /// </summary>
  public sealed class GraphicsBuffer : IDisposable { public void GetData(Array data) => throw new NotSupportedException("The stand-in keeps mesh data on the CPU"); public void Dispose() { } }
}

namespace UnityEngine {
  public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
  public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
  public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
  public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

  public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }
  public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

  public sealed class Mesh : Object {
    Vector3[] v = Array.Empty<Vector3>();
    Vector2[] uvs = Array.Empty<Vector2>();
    List<int[]> subs = new() { Array.Empty<int>() };
    public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
    public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
    public Bounds bounds;
    /// <summary>
    /// Always true in this stub, while in Unity a mesh imported without read/write access reports
    /// false.
    /// </summary>
    public bool isReadable => true;
    public int vertexCount => v.Length;
    public int subMeshCount => subs.Count;
    public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])value.Clone(); RecalculateBounds(); } }
    public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
    public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs = new() { (int[])value.Clone() }; RecalculateBounds(); } }
    public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
    public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(v); }
    public void SetTriangles(List<int> list, int submesh) { while (subs.Count <= submesh) subs.Add(Array.Empty<int>()); subs[submesh] = list.ToArray(); RecalculateBounds(); }
    /// <summary>
    /// The channel argument is ignored and the list always replaces the one UV set, unlike Unity,
    /// which writes the UV channel given.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> list) => uvs = list.ToArray();
    public void RecalculateBounds() { if (v.Length == 0) { bounds = default; return; } var b = new Bounds(v[0], Vector3.zero); foreach (var p in v) b.Encapsulate(p); bounds = b; }
    /// Normals only shade what the renderer draws, and it draws nothing.
    public void RecalculateNormals() { }
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) {
      var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var parts = new List<int[]>();
      foreach (var c in combine) {
        int offset = vertices.Count; var src = c.mesh.v;
        vertices.AddRange(useMatrices ? src.Select(p => c.transform.MultiplyPoint3x4(p)) : src);
        uv.AddRange(c.mesh.uvs.Length == src.Length ? c.mesh.uvs : new Vector2[src.Length]);
        parts.Add(c.mesh.subs[c.subMeshIndex].Select(i => i + offset).ToArray());
      }
      v = vertices.ToArray(); uvs = uv.ToArray(); subs = mergeSubMeshes ? new() { parts.SelectMany(p => p).ToArray() } : parts; RecalculateBounds();
    }
    /// <summary>
    /// Each vertex-layout query here throws, whereas Unity describes the mesh's GPU vertex buffers.
    /// </summary>
    public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => throw Unreadable();
    public int GetVertexAttributeDimension(VertexAttribute attribute) => throw Unreadable();
    public int GetVertexAttributeStream(VertexAttribute attribute) => throw Unreadable();
    public int GetVertexAttributeOffset(VertexAttribute attribute) => throw Unreadable();
    public int GetVertexBufferStride(int stream) => throw Unreadable();
    public GraphicsBuffer GetVertexBuffer(int index) => throw Unreadable();
    public GraphicsBuffer GetBoneWeightBuffer(SkinWeights layout) => throw Unreadable();
    static Exception Unreadable() => new NotSupportedException("The stand-in keeps every mesh readable");

    /// A box mesh of the given size around the given centre, six faces with outward normals and UVs.
    internal static Mesh Cube(Vector3 size = default, Vector3 center = default) {
      if (size == Vector3.zero) size = Vector3.one;
      var h = size * .5f; var verts = new List<Vector3>(); var tris = new List<int>(); var uv = new List<Vector2>();
      void Face(Vector3 n, Vector3 u, Vector3 w) {
        int i = verts.Count; var c = center + Vector3.Scale(n, h);
        foreach (var (a, b) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) }) { verts.Add(c + Vector3.Scale(u, h) * a + Vector3.Scale(w, h) * b); uv.Add(new Vector2((a + 1) / 2, (b + 1) / 2)); }
        tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
      }
      Face(Vector3.up, Vector3.right, Vector3.forward); Face(Vector3.down, Vector3.forward, Vector3.right);
      Face(Vector3.right, Vector3.forward, Vector3.up); Face(Vector3.left, Vector3.up, Vector3.forward);
      Face(Vector3.forward, Vector3.up, Vector3.right); Face(Vector3.back, Vector3.right, Vector3.up);
      var m = new Mesh { name = "Cube", v = verts.ToArray(), uvs = uv.ToArray(), subs = new() { tris.ToArray() } }; m.RecalculateBounds(); m.RecalculateNormals(); return m;
    }
  }

  public sealed class Shader : Object {
    static readonly Dictionary<string, Shader> shaders = new();
    public bool isSupported => true;
    /// <summary>
    /// Any name yields a shader, created on first request and cached by name, unlike Unity, which
    /// returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name) { if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name }; return s; }
  }

  public class Material : Object {
    Shader s;
    readonly Dictionary<string, object> values = new();
    readonly HashSet<string> keywords = new();
    readonly Dictionary<string, string> tags = new();
    public int renderQueue = 2000;
    public bool enableInstancing;
    public Material(Shader shader) { s = shader; values["_Color"] = Color.white; }
    public Material(Material source) { name = source.name; s = source.s; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing; values = new(source.values); keywords = new(source.keywords); tags = new(source.tags); }
    public Shader shader { get => s; set => s = value; }
    public Color color { get => values.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => values["_Color"] = value; }
    /// <summary>
    /// This is true only for properties set on this material, and the constructor sets _Color,
    /// while Unity asks the shader whether it declares the property.
    /// </summary>
    public bool HasProperty(string property) => values.ContainsKey(property);
    public void SetFloat(string property, float value) => values[property] = value;
    public float GetFloat(string property) => values.TryGetValue(property, out var v) ? Convert.ToSingle(v) : 0;
    public void SetInt(string property, int value) => values[property] = (float)value;
    public int GetInt(string property) => (int)GetFloat(property);
    public void SetColor(string property, Color value) => values[property] = value;
    public void SetTexture(string property, Texture value) => values[property] = value;
    public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
    public string[] GetTexturePropertyNames() => values.Where(x => x.Value is Texture).Select(x => x.Key).ToArray();
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public void SetOverrideTag(string tag, string value) => tags[tag] = value;
  }

  public sealed class MaterialPropertyBlock { internal readonly Dictionary<string, object> values = new(); }

  public class Texture : Object { public int width, height; }
  public sealed class Sprite : Object { public Texture2D texture; }
  public sealed class Texture2D : Texture {
    internal Color[] pixels;
    /// <summary>
    /// The format and mipChain arguments are ignored, and each pixel is stored as a full Color.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public void ReadPixels(Rect source, int destX, int destY) {
      var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels without an active render target");
      for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) {
        int sx = (int)source.x + x, sy = (int)source.y + y, tx = destX + x, ty = destY + y;
        if (sx < from.width && sy < from.height && tx < width && ty < height) pixels[ty * width + tx] = from.pixels[sy * from.width + sx];
      }
    }
    /// <summary>
    /// Empty in this stub, while Unity uploads pixel changes to the GPU here.
    /// </summary>
    public void Apply() { }
    /// <summary>
    /// Coordinates outside the texture are always clamped to the edge, while Unity clamps or
    /// repeats them according to the texture's wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    /// A PNG of the pixels: 8-bit RGBA rows, kept in uncompressed deflate blocks.
    public byte[] EncodeToPNG() {
      var raw = new List<byte>();
      for (int y = height - 1; y >= 0; y--) { raw.Add(0); for (int x = 0; x < width; x++) { var c = pixels[y * width + x]; raw.AddRange(new[] { c.r, c.g, c.b, c.a }.Select(v => (byte)Mathf.Clamp(v * 255 + .5f, 0, 255))); } }
      var z = new List<byte> { 0x78, 1 }; uint a = 1, b = 0;
      for (int i = 0; i < raw.Count || i == 0; i += 65535) {
        int n = Math.Min(65535, raw.Count - i); z.Add((byte)(i + n >= raw.Count ? 1 : 0)); z.AddRange(new[] { (byte)n, (byte)(n >> 8), (byte)~n, (byte)(~n >> 8) }); z.AddRange(raw.GetRange(i, n));
      }
      foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
      z.AddRange(Big((b << 16) | a));
      var png = new List<byte> { 137, 80, 78, 71, 13, 10, 26, 10 };
      void Chunk(string type, List<byte> data) {
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); uint crc = 0xffffffff;
        foreach (var v in body) { crc ^= v; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xedb88320 & (uint)-(int)(crc & 1)); }
        png.AddRange(Big((uint)data.Count)); png.AddRange(body); png.AddRange(Big(~crc));
      }
      Chunk("IHDR", Big((uint)width).Concat(Big((uint)height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToList()); Chunk("IDAT", z); Chunk("IEND", new List<byte>());
      return png.ToArray();
    }
    static byte[] Big(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
  }
  public sealed class RenderTexture : Texture {
    internal Color[] pixels;
    public static RenderTexture active;
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public void Release() { }
  }

  public class Renderer : Component, ICloneState {
    bool on = true;
    Material[] materials = Array.Empty<Material>();
    MaterialPropertyBlock block = new();
    void ICloneState.CloneState() => block = new();
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public bool enabled { get => on; set => on = value; }
    public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); foreach (var p in block.values) properties.values[p.Key] = p.Value; }
    public void SetPropertyBlock(MaterialPropertyBlock properties) { block.values.Clear(); foreach (var p in properties.values) block.values[p.Key] = p.Value; }
    internal virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;
    public Bounds bounds {
      get {
        var mesh = Shape; var m = transform.localToWorldMatrix; if (!mesh) return new Bounds(transform.position, Vector3.zero);
        var lo = mesh.bounds.min; var hi = mesh.bounds.max; var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
        foreach (var x in new[] { lo.x, hi.x }) foreach (var y in new[] { lo.y, hi.y }) foreach (var z in new[] { lo.z, hi.z }) b.Encapsulate(m.MultiplyPoint3x4(new Vector3(x, y, z)));
        return b;
      }
    }
  }
  public sealed class MeshRenderer : Renderer { }
  public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
  public sealed class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh;
    public Transform[] bones = Array.Empty<Transform>();
    internal override Mesh Shape => sharedMesh;
    public void BakeMesh(Mesh mesh, bool useScale) {
      var src = sharedMesh.vertices; var weights = sharedMesh.boneWeights; var bind = sharedMesh.bindposes;
      var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
      var skin = bones.Select((b, i) => b && i < bind.Length ? toLocal * b.localToWorldMatrix * bind[i] : Matrix4x4.identity).ToArray();
      var baked = new Vector3[src.Length];
      for (int i = 0; i < src.Length; i++) {
        if (i >= weights.Length || skin.Length == 0) { baked[i] = useScale ? src[i] : Vector3.Scale(src[i], transform.lossyScale); continue; }
        var w = weights[i]; var p = src[i];
        baked[i] = skin[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1 + skin[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
      }
      mesh.vertices = baked; mesh.triangles = sharedMesh.triangles;
    }
  }
  public sealed class LineRenderer : Renderer {
    Vector3[] points = Array.Empty<Vector3>();
    public bool useWorldSpace = true;
    public float startWidth, endWidth;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
    public void SetPositions(Vector3[] positions) { for (int i = 0; i < points.Length && i < positions.Length; i++) points[i] = positions[i]; }
  }

  public sealed class AnimatorControllerParameter { public string name = ""; public AnimatorControllerParameterType type; public int nameHash => Animator.StringToHash(name); }
  /// <summary>
  /// SampleAnimation has an empty body, so the object is never posed, unlike Unity, which applies
  /// the clip's values at that time.
  /// </summary>
  public sealed class AnimationClip : Object { public float length; public void SampleAnimation(GameObject go, float time) { } }
  public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = Array.Empty<AnimationClip>(); }
  public sealed class Animator : Behaviour, ICloneState {
    List<AnimatorControllerParameter> declared = new();
    Dictionary<int, float> values = new();
    public RuntimeAnimatorController runtimeAnimatorController;
    public AnimatorCullingMode cullingMode;
    public AnimatorControllerParameter[] parameters => declared.ToArray();
    internal void Declare(string name, AnimatorControllerParameterType type) => declared.Add(new AnimatorControllerParameter { name = name, type = type });
    void ICloneState.CloneState() { declared = new(declared); values = new(values); }
    public static int StringToHash(string name) { unchecked { uint h = 2166136261; foreach (char c in name) h = (h ^ c) * 16777619; return (int)h; } }
    /// <summary>
    /// Values are stored under any hash, declared or not, while Unity ignores a parameter the
    /// controller does not declare and so reads back 0 for it.
    /// </summary>
    public void SetFloat(int id, float value) => values[id] = value;
    public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
    public float GetFloat(int id) => values.TryGetValue(id, out var v) ? v : 0;
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public void SetBool(int id, bool value) => values[id] = value ? 1 : 0;
    public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
    public bool GetBool(int id) => GetFloat(id) != 0;
    public bool GetBool(string name) => GetBool(StringToHash(name));
  }

  public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
  public sealed class Camera : Behaviour {
    public bool orthographic;
    public float orthographicSize = 5, fieldOfView = 60;
    public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    public Color backgroundColor;
    public int cullingMask = -1;
    public RenderTexture targetTexture;
    public static Camera main => Engine.Live<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    /// <summary>
    /// Only a SolidColor clear touches the target, and every other flag leaves its pixels
    /// unchanged, whereas Unity also draws the skybox for Skybox and renders the scene for every
    /// flag.
    /// </summary>
    public void Render() { if (targetTexture && clearFlags == CameraClearFlags.SolidColor) for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = backgroundColor; }
    public void CopyFrom(Camera other) { orthographic = other.orthographic; orthographicSize = other.orthographicSize; fieldOfView = other.fieldOfView; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask; transform.SetPositionAndRotation(other.transform.position, other.transform.rotation); }
  }
  public sealed class Canvas : Behaviour {
    public RenderMode renderMode;
    public Camera worldCamera;
    public float planeDistance = 100;
    public static void ForceUpdateCanvases() { }
  }
}

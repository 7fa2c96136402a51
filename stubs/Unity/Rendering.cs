// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): meshes, materials,
// renderers, textures that hold pixels, cameras, lights, an animator's parameters and text meshes.
// Nothing is rasterised: a camera's draw calls its callbacks and command buffers, a blit copies pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Flat }
    public enum IndexFormat { UInt32 }
    public enum CameraEvent { AfterImageEffects }
    public enum BuiltinRenderTextureType { CameraTarget }

    public sealed class CommandBuffer
    {
        public string name;
        internal readonly List<RenderTexture> copiesTo = new List<RenderTexture>();

        // Copies the drawing camera's picture into the texture, each time the camera draws.
        public void Blit(BuiltinRenderTextureType source, RenderTexture destination) { copiesTo.Add(destination); }
        public void Release() { copiesTo.Clear(); }
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum RenderingPath { Forward }
    public enum LightType { Directional, Point }
    public enum LightShadows { None, Soft }
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum AnimatorControllerParameterType { Float, Bool }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public IndexFormat indexFormat;
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        internal List<Vector3> normals = new List<Vector3>();
        internal List<Vector2> uv = new List<Vector2>();
        internal readonly List<List<int>> triangles = new List<List<int>>();

        public int subMeshCount
        {
            get { return triangles.Count; }
            set { while (triangles.Count < value) triangles.Add(new List<int>()); while (triangles.Count > value) triangles.RemoveAt(value); }
        }

        public void SetVertices(List<Vector3> points) { vertices.Clear(); vertices.AddRange(points); }
        public void SetNormals(List<Vector3> points) { normals = new List<Vector3>(points); }
        public void SetUVs(int channel, List<Vector2> points) { uv = new List<Vector2>(points); }
        // Every index must point at one of the mesh's vertices.
        public void SetTriangles(List<int> indices, int submesh)
        {
            // An index outside the vertices throws here and leaves the submesh unchanged; Unity
            // logs an error instead of throwing.
            if (indices.Any(i => i < 0 || i >= vertices.Count)) throw new ArgumentException("A triangle points at a vertex the mesh does not have.");
            triangles[submesh] = new List<int>(indices);
        }

        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Unity's primitives, by their corners: a cube and a sphere one across, a cylinder two tall.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            float high = type == PrimitiveType.Cylinder ? 1f : 0.5f;
            // Only the eight box corners are built, with no triangles, normals or UVs, unlike
            // Unity's sphere and cylinder meshes; only their bounds agree.
            foreach (int x in new[] { -1, 1 })
                foreach (int y in new[] { -1, 1 })
                    foreach (int z in new[] { -1, 1 }) mesh.vertices.Add(new Vector3(x * 0.5f, y * high, z * 0.5f));
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader, so a name Unity does not know never gives null here,
        /// unlike Unity.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; floats = new Dictionary<string, float>(source.floats); }

        public bool HasProperty(string property)
        {
            // The answers are fixed by the property name, whatever the shader really declares,
            // unlike Unity.
            if (property == "_Shininess") return shader != null && shader.name.Contains("Specular");
            return property == "_Color" || property == "_MainTex";
        }

        public void SetFloat(string property, float value) { floats[property] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public Material[] sharedMaterials = new Material[0];
        bool own;

        // Reading materials makes the renderer's own copies, once, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!own) { sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); own = true; }
                return sharedMaterials.ToArray();
            }
        }

        public Material material
        {
            get { return sharedMaterials.Length > 0 ? materials[0] : null; }
            set { sharedMaterials = new[] { value }; own = true; }
        }

        internal virtual Mesh Shape { get { var filter = GetComponent<MeshFilter>(); return filter != null ? filter.sharedMesh : null; } }

        // The mesh's box carried into the world by the renderer's transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = Shape;
                var place = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 low = mesh.bounds.min, high = mesh.bounds.max;
                var b = new Bounds(place.MultiplyPoint3x4(low), Vector3.zero);
                foreach (float x in new[] { low.x, high.x })
                    foreach (float y in new[] { low.y, high.y })
                        foreach (float z in new[] { low.z, high.z }) b.Encapsulate(place.MultiplyPoint3x4(new Vector3(x, y, z)));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        internal override Mesh Shape { get { return sharedMesh; } }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component { }
    public sealed class Rigidbody : Component { }
    public sealed class FlareLayer : Behaviour { }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        internal Color32[] pixels = new Color32[0];

        internal void Size(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Size(width, height); }
        /// <summary>
        /// The format and mip chain are ignored; every texture stores Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Size(width, height); }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "white" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        public void SetPixels32(Color32[] colours)
        {
            if (colours.Length != pixels.Length) throw new ArgumentException("The pixels given do not fill the texture exactly.");
            pixels = (Color32[])colours.Clone();
        }

        // Reads the active render texture's pixels from the rectangle into this texture at x, y.
        public void ReadPixels(Rect source, int x, int y)
        {
            var from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int row = 0; row < (int)source.height && row + y < height; row++)
                for (int column = 0; column < (int)source.width && column + x < width; column++)
                    pixels[(row + y) * width + column + x] = from.pixels[((int)source.y + row) * from.width + (int)source.x + column];
        }

        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Pixels stay readable after this in the stub, whereas Unity makes GetPixels32 fail once
        /// makeNoLongerReadable was true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public int antiAliasing = 1;
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Size(width, height); }

        public bool Create() { return true; }
        public void Release() { }

        /// <summary>
        /// A new texture is made each time with no pooling, and releasing one destroys it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) { return new RenderTexture(width, height, depth, format); }
        public static void ReleaseTemporary(RenderTexture texture) { Destroy(texture); }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled to its size.
        public static void Blit(Texture source, RenderTexture destination)
        {
            if (source.pixels.Length == 0) return;
            for (int y = 0; y < destination.height; y++)
                for (int x = 0; x < destination.width; x++)
                    destination.pixels[y * destination.width + x] = source.pixels[y * source.height / destination.height * source.width + x * source.width / destination.width];
        }
    }

    public static class GL
    {
        // Fills the active render texture with the colour.
        public static void Clear(bool clearDepth, bool clearColor, Color background)
        {
            if (!clearColor || RenderTexture.active == null) return;
            var pixels = RenderTexture.active.pixels;
            var c = new Color32((byte)(background.r * 255), (byte)(background.g * 255), (byte)(background.b * 255), (byte)(background.a * 255));
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPostRender;

        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public RenderingPath renderingPath;
        public bool allowHDR;
        public RenderTexture targetTexture;
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        Matrix4x4? projection;

        public float aspect { get { return targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height; } }

        public Matrix4x4 projectionMatrix
        {
            get { return projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
            set { projection = value; }
        }

        public void ResetProjectionMatrix() { projection = null; }

        public void AddCommandBuffer(CameraEvent at, CommandBuffer buffer)
        {
            if (!buffers.ContainsKey(at)) buffers[at] = new List<CommandBuffer>();
            buffers[at].Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent at, CommandBuffer buffer) { if (buffers.ContainsKey(at)) buffers[at].Remove(buffer); }

        public CommandBuffer[] GetCommandBuffers(CameraEvent at) { return buffers.ContainsKey(at) ? buffers[at].ToArray() : new CommandBuffer[0]; }

        // A camera's draw: the callbacks around it, its clearing and its buffers' copies.
        void Draw()
        {
            onPreCull?.Invoke(this);
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            {
                var saved = RenderTexture.active;
                RenderTexture.active = targetTexture;
                GL.Clear(true, true, backgroundColor);
                RenderTexture.active = saved;
            }
            foreach (var buffer in buffers.Values.SelectMany(list => list).ToArray())
                foreach (var to in buffer.copiesTo)
                    if (targetTexture != null) Graphics.Blit(targetTexture, to);
            onPostRender?.Invoke(this);
        }

        // Every enabled camera draws once a frame, the lowest depth first.
        internal static void DrawAll()
        {
            foreach (var camera in Engine.Objects.ToArray().SelectMany(g => g.components.OfType<Camera>()).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                camera.Draw();
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public int cullingMask = -1;
        public LightShadows shadows;
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash { get { return Animator.StringToHash(name); } }
    }

    public sealed class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        readonly Dictionary<int, float> values = new Dictionary<int, float>();

        /// <summary>
        /// This hash is not Unity's, so values from it only match other hashes made by this stub.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        /// <summary>
        /// Values are kept under any id, whether or not the animator has such a parameter or its
        /// type matches, unlike Unity, which warns and ignores them.
        /// </summary>
        public void SetFloat(int id, float value) { values[id] = value; }
        public void SetBool(int id, bool value) { values[id] = value ? 1f : 0f; }
        public float GetFloat(string name) { float v; return values.TryGetValue(StringToHash(name), out v) ? v : 0f; }
        public bool GetBool(string name) { return GetFloat(name) != 0f; }
    }

    public sealed class Font : Object
    {
        public Material material;
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public sealed class TextMesh : Component
    {
        public Font font;
        public string text;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public Color color = Color.white;

        // A text mesh shows through a mesh renderer, which comes with it.
        internal override void Attached() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }

    public static class Resources
    {
        static Font arial;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any other type or path gives null here, even where Unity has a built-in resource.
            if (typeof(T) != typeof(Font) || path != "Arial.ttf") return null;
            if (arial == null) arial = new Font { name = "Arial", material = new Material(Shader.Find("KSP/Unlit")) { name = "Arial" } };
            return arial as T;
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight;
        public static AmbientMode ambientMode;
        public static bool fog;
    }

    public static class QualitySettings
    {
        public static int antiAliasing;
    }
}

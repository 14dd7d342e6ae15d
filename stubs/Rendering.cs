// Stand-in for the Unity engine's renderer, physics queries and asset bundles (UnityEngine,
// UnityEngine.Rendering): not a renderer. Shaders, materials, meshes and command buffers keep what
// is set on them; a camera's shader replacement pass records the renderers it would draw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32, Default, DefaultHDR }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum RenderingPath { Forward }
    public enum DepthTextureMode { None }
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly string[] properties;
        public bool isSupported { get; }
        public Shader(string name, bool supported, params string[] properties) { this.name = name; isSupported = supported; this.properties = properties; }
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        public int renderQueue;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly HashSet<string> Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader)
        {
            name = source.name; renderQueue = source.renderQueue;
            foreach (var e in source.Values) Values[e.Key] = e.Value;
            Keywords.UnionWith(source.Keywords);
        }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetInt(string property, int value) => Values[property] = value;
        public void SetFloat(string property, float value) => Values[property] = value;
        public void SetColor(string property, Color value) => Values[property] = value;
        public void SetTexture(string property, Texture value) => Values[property] = value;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
    }

    public class Texture : Object { public int width, height; public FilterMode filterMode; }
    public sealed class Texture2D : Texture { public static readonly Texture2D whiteTexture = new Texture2D { name = "white", width = 4, height = 4 }; }
    public sealed class RenderTexture : Texture
    {
        public bool IsCreated { get; private set; }
        /// <summary>
        /// The depth, format and readWrite arguments are dropped in this stub, unlike Unity, which
        /// keeps them on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { this.width = width; this.height = height; }
        public bool Create() => IsCreated = true;
        public void Release() => IsCreated = false;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors = new Color[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; colors = new Color[0]; uv = new Vector2[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetColors(List<Color> list) => colors = list.ToArray();
        /// <summary>
        /// The channel is ignored and every call overwrites uv, unlike Unity, which writes the UV
        /// set of the given channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        /// <summary>
        /// submesh and calculateBounds are ignored and bounds is left as it was, unlike Unity,
        /// where calculateBounds true recomputes the bounds.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh, bool calculateBounds) => triangles = list.ToArray();
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type; public Color color; public float range, intensity; public LightShadows shadows;
    }

    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }
    public class Collider : Component
    {
        public bool isTrigger;
        internal virtual bool Hit(Ray ray, float max, out RaycastHit hit) { hit = default; return false; }
    }
    /// <summary>
    /// Hit is not overridden, so rays never hit a sphere collider in this stub, unlike Unity.
    /// </summary>
    public sealed class SphereCollider : Collider { public float radius = .5f; }
    /// <summary>An axis-aligned box in world space (rotation is not applied).</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// The transform's scale is ignored as well as its rotation, unlike Unity, which applies
        /// both to the box.
        /// </summary>
        internal override bool Hit(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.position + center, h = size * .5f;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z }, lo = { c.x - h.x, c.y - h.y, c.z - h.z }, hi = { c.x + h.x, c.y + h.y, c.z + h.z };
            float near = 0, far = max; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-7f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, b);
                if (near > far) return false;
            }
            if (axis < 0) return false;
            var normal = new float[3]; normal[axis] = -Math.Sign(d[axis]);
            hit = new RaycastHit { point = ray.origin + ray.direction * near, normal = new Vector3(normal[0], normal[1], normal[2]), distance = near, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default; bool found = false; var ray = new Ray(origin, direction);
            foreach (var collider in Object.FindObjectsOfType<Collider>())
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 && !(collider.isTrigger && query == QueryTriggerInteraction.Ignore)
                    && collider.Hit(ray, maxDistance, out var hit) && (!found || hit.distance < hitInfo.distance)) { hitInfo = hit; found = true; }
            return found;
        }
    }

    /// <summary>
    /// A settable field defaulting to Direct3D11, unlike Unity, where this is a read-only property
    /// reporting the device in use.
    /// </summary>
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Direct3D11; }

    /// <summary>Reads a bundle as text: each line after the first names an asset it holds.</summary>
    public sealed class AssetBundle : Object
    {
        string[] assets;
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = Encoding.UTF8.GetString(binary).Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return lines.Length == 0 ? null : new AssetBundle { assets = lines };
        }
        /// <summary>
        /// Only Shader requests are served, each as a new supported Shader with no properties;
        /// other types give null in this stub, whereas Unity loads any asset type the bundle holds.
        /// </summary>
        public T LoadAsset<T>(string path) where T : Object =>
            typeof(T) == typeof(Shader) && assets.Contains(path) ? (T)(Object)new Shader(path, true) : null;
        /// <summary>
        /// unloadAllLoadedObjects is ignored and loaded shaders stay alive, unlike Unity, where
        /// true destroys them.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { assets = new string[0]; Destroy(this); }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public float fieldOfView = 60, aspect = 16f / 9f, nearClipPlane = .3f, farClipPlane = 1000;
        public bool stereoEnabled, orthographic, allowHDR = true, allowMSAA = true;
        public int cullingMask = -1;
        public RenderingPath renderingPath;
        public DepthTextureMode depthTextureMode;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0, 0, 1, 1);
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        /// <summary>The renderers drawn by the last RenderWithShader.</summary>
        public readonly List<Renderer> Rendered = new List<Renderer>();
        public int pixelWidth => targetTexture ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture ? targetTexture.height : (int)(Screen.height * rect.height);
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; aspect = other.aspect; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture; rect = other.rect; orthographic = other.orthographic;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        /// <summary>
        /// The ray starts at the camera position and ignores orthographic and p.z, whereas Unity
        /// starts it on the near plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 p)
        {
            float t = Mathf.Tan(fieldOfView * Mathf.PI / 360f);
            return new Ray(transform.position, transform.rotation * new Vector3((p.x * 2 - 1) * t * aspect, (p.y * 2 - 1) * t, 1));
        }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (!buffers.ContainsKey(evt)) buffers[evt] = new List<CommandBuffer>(); buffers[evt].Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
        /// <summary>
        /// shader and replacementTag are ignored, so every enabled renderer on a layer in
        /// cullingMask is listed, whereas Unity draws only renderers whose shader has a matching
        /// tag when the tag is not empty.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
            Rendered.Clear();
            Rendered.AddRange(FindObjectsOfType<Renderer>().Where(r => r.enabled && !r.forceRenderingOff && (cullingMask & (1 << r.gameObject.layer)) != 0));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CameraEvent { BeforeForwardAlpha }
    public enum BuiltinRenderTextureType { CameraTarget, Depth }
    public enum GraphicsDeviceType { Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }

    public struct RenderTargetIdentifier
    {
        readonly string name;
        RenderTargetIdentifier(string name) { this.name = name; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier("temporary " + id);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture.name);
        public override string ToString() => name;
    }

    /// <summary>Records its commands as text and the global values they set.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name;
        public readonly List<string> Commands = new List<string>();
        public readonly Dictionary<string, object> Globals = new Dictionary<string, object>();
        public void Clear() { Commands.Clear(); Globals.Clear(); }
        public void GetTemporaryRT(int id, int width, int height, int depth, FilterMode filter, RenderTextureFormat format) => Commands.Add($"GetTemporaryRT {id} {width}x{height}");
        public void ReleaseTemporaryRT(int id) => Commands.Add("ReleaseTemporaryRT " + id);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier destination) => Commands.Add($"Blit {source} -> {destination}");
        public void SetGlobalVector(string property, Vector4 value) { Globals[property] = value; Commands.Add("SetGlobalVector " + property); }
        public void SetGlobalTexture(string property, RenderTargetIdentifier value) { Globals[property] = value; Commands.Add("SetGlobalTexture " + property); }
        public void Dispose() => Clear();
    }
}

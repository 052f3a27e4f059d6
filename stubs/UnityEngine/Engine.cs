// Stand-in for Unity's runtime services (Time, Debug, Input, Screen, Camera) and its rendering
// objects (Mesh, MeshFilter, Renderer, Material, Shader, Texture2D, RenderTexture, Graphics). Only
// what the plug-in and the example host call. Meshes keep real arrays and hand out copies,
// materials keep their property values, and Graphics.Blit copies pixels for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Counts from when this class's static fields are initialised rather than from application
        /// start as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }

        /// <summary>
        /// Time moves only when the host calls this, once per frame it runs; Unity advances time
        /// itself every frame.
        /// </summary>
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        /// <summary>
        /// Warnings and errors go to the console exactly as Log does, with nothing marking their
        /// severity, unlike Unity, which records each message's log type.
        /// </summary>
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine(message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
    }

    public enum KeyCode
    {
        Return = 13,
        Escape = 27,
        Space = 32,
        KeypadEnter = 271
    }

    /// <summary>Keys and mouse are set by the host; down and up flags last one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && Held.Add(key)) Down.Add(key);
            if (!pressed && Held.Remove(key)) Up.Add(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public class Camera : Behaviour
    {
        private static Camera mainCamera;
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Always the full screen size, unlike Unity, where the camera's viewport rect and any
        /// target texture decide its pixel size.
        /// </summary>
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public float aspect { get { return (float)pixelWidth / pixelHeight; } }

        /// <summary>The camera the host made the main one (Unity: the one tagged MainCamera).</summary>
        public static Camera main
        {
            get { return mainCamera != null && mainCamera.enabled ? mainCamera : null; }
            set { mainCamera = value; }
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (screen.x / pixelWidth * 2f - 1f) * tan * aspect;
            float y = (screen.y / pixelHeight * 2f - 1f) * tan;
            Vector3 direction = transform.rotation * new Vector3(x, y, 1f);
            // The ray starts at the camera's position, unlike Unity, whose ray starts on the near
            // clip plane.
            return new Ray(transform.position, direction);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float x = (local.x / (depth * tan * aspect) + 1f) * 0.5f * pixelWidth;
            float y = (local.y / (depth * tan) + 1f) * 0.5f * pixelHeight;
            return new Vector3(x, y, local.z);
        }
    }

    public sealed class Animation : Behaviour { }
    public sealed class Animator : Behaviour { }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private Color[] colorArray = new Color[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };
        private bool readable = true;

        public Mesh()
        {
            name = string.Empty;
        }

        public bool isReadable { get { return readable; } }
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertexArray.Length; } }

        private void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
        }

        public Vector3[] vertices
        {
            get { CheckReadable(); return (Vector3[])vertexArray.Clone(); }
            set { vertexArray = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { CheckReadable(); return (Vector3[])normalArray.Clone(); }
            set { normalArray = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { CheckReadable(); return (Vector2[])uvArray.Clone(); }
            set { uvArray = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { CheckReadable(); return (Color[])colorArray.Clone(); }
            set { colorArray = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public Color32[] colors32
        {
            get
            {
                CheckReadable();
                var result = new Color32[colorArray.Length];
                for (int i = 0; i < result.Length; i++) result[i] = colorArray[i];
                return result;
            }
            set
            {
                colorArray = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < colorArray.Length; i++) colorArray[i] = value[i];
            }
        }

        /// <summary>All submeshes' indices, one after another.</summary>
        public int[] triangles
        {
            get
            {
                CheckReadable();
                var all = new List<int>();
                foreach (int[] s in submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get { return submeshes.Count; }
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                while (submeshes.Count > value && submeshes.Count > 1) submeshes.RemoveAt(submeshes.Count - 1);
            }
        }

        public void SetTriangles(int[] indices, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new ArgumentOutOfRangeException("submesh");
            foreach (int i in indices)
            {
                if (i < 0 || i >= vertexArray.Length) throw new ArgumentException("Mesh.SetTriangles: index " + i + " is out of bounds (vertex count " + vertexArray.Length + ").");
            }
            // Bounds are left as they were, unlike Unity, where setting triangles also
            // recalculates them; call RecalculateBounds after changing the mesh here.
            submeshes[submesh] = (int[])indices.Clone();
        }

        public void GetVertices(List<Vector3> output)
        {
            CheckReadable();
            output.Clear();
            output.AddRange(vertexArray);
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>markNoLongerReadable frees the CPU copy, as for a mesh imported without Read/Write.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) readable = false;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materialArray = new Material[0];
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return materialArray.Length > 0 ? materialArray[0] : null; }
            set { materialArray = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materialArray.Clone(); }
            set { materialArray = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>World-space box around the mesh bounds' eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = local.extents;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        /// <summary>
        /// The shaders a KSP install carries, with the properties each declares. The plug-in's own
        /// "CamoNet/..." shaders ship in no bundle here, so Find gives null for them.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "KSP/Diffuse", new[] { "_MainTex", "_Color", "_RimFalloff", "_RimColor" } },
            { "KSP/Specular", new[] { "_MainTex", "_Color", "_SpecColor", "_Shininess" } },
            { "KSP/Bumped Specular", new[] { "_MainTex", "_BumpMap", "_Color", "_SpecColor", "_Shininess" } },
            { "KSP/Emissive/Diffuse", new[] { "_MainTex", "_Color", "_Emissive", "_EmissiveColor" } },
            { "KSP/Alpha/Translucent", new[] { "_MainTex", "_Color" } },
            { "KSP/Alpha/Translucent Specular", new[] { "_MainTex", "_Color", "_SpecColor", "_Shininess" } },
            { "KSP/Alpha/Unlit Transparent", new[] { "_MainTex", "_Color" } },
            { "KSP/Alpha/Cutoff", new[] { "_MainTex", "_Color", "_Cutoff" } },
            { "KSP/Particles/Additive", new[] { "_MainTex", "_TintColor" } },
            { "Legacy Shaders/Transparent/Diffuse", new[] { "_MainTex", "_Color" } },
            { "Legacy Shaders/Transparent/Cutout/VertexLit", new[] { "_MainTex", "_Color", "_SpecColor", "_Emission", "_Shininess", "_Cutoff" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Unlit/Transparent Cutout", new[] { "_MainTex", "_Cutoff" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Standard", new[] { "_MainTex", "_Color", "_Glossiness", "_Metallic", "_SrcBlend", "_DstBlend", "_ZWrite" } }
        };

        internal string[] Properties = new string[0];

        public static Shader Find(string name)
        {
            string[] properties;
            if (name == null || !Table.TryGetValue(name, out properties)) return null;
            Shader shader;
            if (!Loaded.TryGetValue(name, out shader))
            {
                shader = new Shader { name = name, Properties = properties };
                Loaded[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string property)
        {
            return shader != null && Array.IndexOf(shader.Properties, property) >= 0;
        }

        private T Get<T>(string property, T fallback)
        {
            object value;
            return values.TryGetValue(property, out value) && value is T ? (T)value : fallback;
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public void SetColor(string property, Color value) { values[property] = value; }
        /// <summary>
        /// A colour that was never set reads as white here, unlike Unity, which gives the default
        /// the shader declares for that property.
        /// </summary>
        public Color GetColor(string property) { return Get(property, Color.white); }
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetInt(string property, int value) { values[property] = (float)value; }
        public void SetTexture(string property, Texture value) { values[property] = value; }
        public Texture GetTexture(string property) { return Get<Texture>(property, null); }
        public void SetTextureScale(string property, Vector2 value) { values[property + "_ST"] = value; }
        public Vector2 GetTextureScale(string property) { return Get(property + "_ST", Vector2.one); }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        /// <summary>What the GPU holds; a readable texture keeps a CPU copy besides.</summary>
        internal Color32[] GpuPixels;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] cpuPixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            // mipChain is ignored: no mip levels are kept, so Apply's updateMipmaps has no effect
            // in this stub.
            cpuPixels = new Color32[width * height];
            GpuPixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get { return cpuPixels != null; } }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var pixels = new Color32[16];
                    for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
                    white.SetPixels32(pixels);
                    white.Apply(false, true);
                }
                return white;
            }
        }

        private void CheckReadable()
        {
            if (cpuPixels == null) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])cpuPixels.Clone();
        }

        public void SetPixels32(Color32[] pixels)
        {
            CheckReadable();
            if (pixels == null || pixels.Length != cpuPixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was incorrect.");
            cpuPixels = (Color32[])pixels.Clone();
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // Out-of-range coordinates are always clamped, unlike Unity, which clamps or repeats
            // them according to wrapMode.
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return cpuPixels[y * width + x];
        }

        /// <summary>Uploads the CPU pixels to the GPU copy; makeNoLongerReadable drops the CPU copy.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            GpuPixels = (Color32[])cpuPixels.Clone();
            if (makeNoLongerReadable) cpuPixels = null;
        }

        /// <summary>Copies a block of the active render target into the CPU pixels (origin bottom-left).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture target = RenderTexture.active;
            // Unity reads from the screen when no render texture is active; this stub throws
            // instead.
            if (target == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture in this stand-in.");
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= target.width || sy >= target.height || dx >= width || dy >= height) continue;
                    cpuPixels[dy * width + dx] = target.GpuPixels[sy * target.width + sx];
                }
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            GpuPixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            // Each call makes a new texture and ignores depthBuffer, unlike Unity, which hands
            // back released temporaries from a pool.
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture texture)
        {
            if (texture != null) Object.Destroy(texture);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's GPU pixels into the target, resized by bilinear sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Always samples bilinearly whatever the source's filterMode, and leaves
            // RenderTexture.active unchanged, unlike Unity, where dest becomes the active render
            // target after a blit.
            if (source == null || dest == null || source.GpuPixels == null) return;
            int sw = source.width, sh = source.height;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * sw - 0.5f;
                    float v = (y + 0.5f) / dest.height * sh - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(u), 0, sw - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(v), 0, sh - 1);
                    int x1 = Mathf.Min(x0 + 1, sw - 1), y1 = Mathf.Min(y0 + 1, sh - 1);
                    float fx = Mathf.Clamp01(u - x0), fy = Mathf.Clamp01(v - y0);
                    Color bottom = Color.Lerp(source.GpuPixels[y0 * sw + x0], source.GpuPixels[y0 * sw + x1], fx);
                    Color top = Color.Lerp(source.GpuPixels[y1 * sw + x0], source.GpuPixels[y1 * sw + x1], fx);
                    dest.GpuPixels[y * dest.width + x] = Color.Lerp(bottom, top, fy);
                }
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>For an overlay canvas (null camera): the screen point relative to the rectangle's pivot.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // The camera argument and the rectangle's rotation and scale are ignored, and any
            // non-null rectangle gives true, unlike Unity, which projects the point onto the
            // rectangle's plane.
            Vector3 origin = rect.position;
            localPoint = new Vector2(screenPoint.x - origin.x, screenPoint.y - origin.y);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt32 = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Back = 2 }
}

namespace UnityEngine.UI
{
    public sealed class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    internal interface IUnityEvent
    {
    }

    public class UnityEvent<T0> : IUnityEvent
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public int ListenerCount { get { return listeners.Count; } }
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.RemoveAll(l => l == call); }
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> l in listeners.ToArray()) l(arg0);
        }
    }
}

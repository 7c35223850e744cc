// Stand-in for Unity's engine assemblies as IL2CPP interop shows them to the mod: only the members
// that the mod, the example and the tests call. Nothing is drawn or heard; Host steps the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using N = System.Numerics;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        internal static readonly List<GameObject> all = new();
        private static readonly List<(Object o, float at)> doomed = new();
        private string objName = "";
        internal bool dead;

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => o is not null && !o.dead;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (o) doomed.Add((o, Time.time + t)); }
        /// <summary>
        /// A Component argument throws InvalidCastException in this stub, while Unity keeps the
        /// component's whole GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => ((GameObject)o).kept = true;

        /// <summary>
        /// Copies here keep the original's name, share its components' reference fields through
        /// MemberwiseClone and run no Awake; Unity adds (Clone) to the name, deep-copies serialized
        /// fields and calls Awake.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = original.Copy(null);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => original.Copy(parent);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal static void Kill(Object o)
        {
            o.dead = true;
            if (o is Component c) c.gameObject.components.Remove(c);
            if (o is not GameObject go) return;
            all.Remove(go);
            go.transform.parentT?.children.Remove(go.transform);
            foreach (var ch in go.transform.children.ToArray()) Kill(ch.gameObject);
            foreach (var k in go.components) k.dead = true;
        }

        internal static void RunDestroys()
        {
            foreach (var d in doomed.Where(d => d.at <= Time.time).ToArray()) { doomed.Remove(d); if (d.o) Kill(d.o); }
        }

        internal static void LoadScene()
        {
            foreach (var go in all.Where(g => g.transform.parentT == null && !g.kept).ToArray()) Kill(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool kept;
        private bool active = true;

        public GameObject(string name) { this.name = name; Attach(new Transform()); all.Add(this); }

        public GameObject(string name, Il2CppReferenceArray<Il2CppSystem.Type> types)
        {
            this.name = name;
            var list = types.items.Select(t => t.managed).ToList();
            Attach(list.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in list) if (t != typeof(RectTransform)) AddComponent(t);
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = Attach((Component)(t.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(t)
                : Activator.CreateInstance(t, IntPtr.Zero)));
            // Awake runs at once even on an inactive GameObject, and OnEnable and Start are never
            // called here; Unity waits for activation to call Awake and then calls both.
            t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var ch in t.children) Walk(ch);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal GameObject Copy(Transform parent)
        {
            var go = new GameObject(name) { layer = layer, active = active };
            go.components.Clear();
            foreach (var c in components) go.Attach(c.Clone());
            go.transform.children = new List<Transform>();
            go.transform.parentT = null;
            go.transform.SetParent(parent, false);
            foreach (var ch in transform.children) ch.gameObject.Copy(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? q : parentT.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(localRotation) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        /// <summary>
        /// Only position and rotation are kept when worldPositionStays is true; Unity also adjusts
        /// localScale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Only a direct child with exactly this name is found; Unity's Find also follows paths
        /// such as a/b.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        private N.Quaternion q;
        private Quaternion(N.Quaternion q) { this.q = q; }

        public static Quaternion identity => new(N.Quaternion.Identity);

        public static Quaternion Euler(float x, float y, float z) =>
            new(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward) =>
            Euler(-MathF.Asin(forward.normalized.y) * Mathf.Rad2Deg, MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0f);

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(N.Quaternion.Slerp(a.q, b.q, Math.Clamp(t, 0f, 1f)));
        public static Quaternion Inverse(Quaternion a) => new(N.Quaternion.Inverse(a.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.q * b.q);

        public static Vector3 operator *(Quaternion a, Vector3 v)
        {
            var r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), a.q);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static class Random
    {
        private static readonly System.Random rng = new();
        /// <summary>
        /// NextDouble never reaches 1, so value stays below 1 and the float Range below max, where
        /// Unity's value and float Range include their top.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, whatever the display; Unity reports the real
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode { None = 0, Escape = 27, E = 101 }

    public static class Input
    {
        internal static KeyCode key;
        internal static int button = -1;
        public static Vector3 mousePosition { get; internal set; }
        /// <summary>
        /// At most one key and one mouse button can be down in a frame here, while Unity tracks
        /// every key and button at once.
        /// </summary>
        public static bool GetKeyDown(KeyCode k) => key == k;
        public static bool GetMouseButtonDown(int b) => button == b;
        internal static void Clear() { key = KeyCode.None; button = -1; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        /// <summary>
        /// Only BoxColliders are tested, as axis-aligned boxes at the transform's position plus
        /// center that ignore its rotation and scale; Unity turns and scales box colliders with
        /// their transform and tests every collider type.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (var b in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << b.gameObject.layer)) == 0) continue;
                if (b.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var c = b.transform.position + b.center;
                float tIn = 0f, tOut = best;
                int axis = -1;
                for (int i = 0; i < 3 && tIn <= tOut; i++)
                {
                    float lo = c[i] - b.size[i] / 2f - origin[i], hi = c[i] + b.size[i] / 2f - origin[i];
                    if (MathF.Abs(dir[i]) < 1e-8f) { if (lo > 0f || hi < 0f) tIn = float.MaxValue; continue; }
                    float t1 = lo / dir[i], t2 = hi / dir[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tIn) { tIn = t1; axis = i; }
                    tOut = MathF.Min(tOut, t2);
                }
                // A ray that starts inside a box does not hit it.
                if (tIn > tOut || axis < 0) continue;
                var n = new float[3];
                n[axis] = -MathF.Sign(dir[axis]);
                hitInfo = new RaycastHit { point = origin + dir * tIn, normal = new Vector3(n[0], n[1], n[2]) };
                best = tIn;
                any = true;
            }
            return any;
        }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Il2CppStructArray<Color32> colors) => pixels = (Color32[])colors.items.Clone();
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }

        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                return white;
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Never returns false here: data it cannot read ends in an exception, while Unity's
        /// LoadImage returns false.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            var img = ImageResult.FromMemory(data.items, ColorComponents.RedGreenBlueAlpha);
            var px = new Color32[img.Width * img.Height];
            // PNG rows run top down; Unity's row 0 is the bottom.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.width = img.Width;
            tex.height = img.Height;
            tex.pixels = px;
            return true;
        }
    }

    public class Shader : Object
    {
        private static readonly string[] builtIn = { "Unlit/Texture", "Unlit/Transparent Cutout", "Standard" };
        /// <summary>
        /// Only these three names are found, and each call makes a new Shader, where Unity returns
        /// the same shader object every time.
        /// </summary>
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> props;

        public Material(Shader shader)
        {
            this.shader = shader;
            props = new() { ["_MainTex"] = null, ["_Color"] = Color.white };
        }

        public Material(Material source)
        {
            shader = source.shader;
            props = new(source.props);
        }

        public Shader shader { get; }
        /// <summary>
        /// Any name once given to SetTexture counts as a property here; Unity answers from the
        /// shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture mainTexture { get => (Texture)props["_MainTex"]; set => props["_MainTex"] = value; }
        public Color color { get => (Color)props["_Color"]; set => props["_Color"] = value; }
    }

    public class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<int> triangles { get; set; }
        public void SetVertices(Il2CppSystem.Collections.Generic.List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, Il2CppSystem.Collections.Generic.List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(Il2CppSystem.Collections.Generic.List<int> t, int submesh) => triangles = t.ToArray();
        // Nothing is lit or culled here.
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class Camera : Behaviour { }

    public class AudioClip : Object
    {
        private float[] samples;
        private int channels;
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, channels = channels, samples = new float[lengthSamples * channels], length = (float)lengthSamples / frequency };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            Array.Copy(data.items, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float startedAt = float.MinValue;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public void Play() => startedAt = Time.unscaledTime;
        public bool isPlaying => clip != null && Time.unscaledTime - startedAt < clip.length / pitch;
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }

    public static class Resources
    {
        /// <summary>
        /// Any path gives a new object named after it here; Unity returns its single built-in
        /// resource, or null for a path it does not have.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new() { name = path };
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public string text { get; set; } = "";
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
}

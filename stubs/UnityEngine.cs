// Stand-in for the Unity engine (UnityEngine and its UI, EventSystems, Networking and SceneManagement
// parts): the members the plug-in calls, run the way Unity runs them, plus Engine, the frame loop that the
// host (example/, tests/) drives. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: the frame loop, scenes, messages and triggers.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = [];
        internal static readonly List<Coroutine> Routines = [];
        internal static readonly List<GameObject> Objects = [];
        private static readonly HashSet<(Collider2D, Collider2D)> Touching = [];
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = [];
        public static readonly List<Exception> Errors = [];
        public static int FrameCount;

        public static void Frame(float deltaTime = 1 / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in Behaviours.ToArray())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
                if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
            }
            CheckTriggers();
            foreach (var c in Routines.ToArray())
                if (c.Ready) c.Step();
            Routines.RemoveAll(c => c.done);
            Input.EndFrame();
            FrameCount++;
        }

        public static void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += 1 / 60f) Frame();
        }

        /// <summary>Unloads the active scene's objects and makes a new scene active.</summary>
        public static void LoadScene(string name)
        {
            foreach (var go in Objects.ToArray())
                if (go && go.transform.parent == null && go.scene == SceneManager.Active) Object.Destroy(go);
            SceneManager.Active = new Scene(name, SceneManager.Active.handle + 1);
        }

        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            var key = (b.GetType(), message);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                  BindingFlags.DeclaredOnly);
                Methods[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(b, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        public static void SendMessage(GameObject go, string message, params object[] args)
        {
            foreach (var b in go.GetComponents<MonoBehaviour>()) Send(b, message, args);
        }

        /// <summary>Awake and OnEnable, or OnDisable, for every behaviour whose activeInHierarchy changed.</summary>
        internal static void Activation(GameObject go, bool active)
        {
            if (!go.activeSelf && active) return;
            foreach (var b in go.GetComponents<MonoBehaviour>())
            {
                if (active)
                {
                    if (!b.awoken)
                    {
                        b.awoken = true;
                        Send(b, "Awake");
                    }
                    if (b && b.enabled) Send(b, "OnEnable");
                }
                else if (b.awoken && b.enabled)
                {
                    Send(b, "OnDisable");
                    b.StopAllCoroutines();
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activation(child.gameObject, active);
        }

        private static void CheckTriggers()
        {
            var colliders = Behaviours.OfType<Collider2D>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy)
                .ToArray();
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (var trigger in colliders.OfType<CircleCollider2D>().Where(c => c.isTrigger))
            foreach (var other in colliders.Where(c => !c.isTrigger && c.gameObject != trigger.gameObject))
            {
                var scale = trigger.transform.lossyScale;
                // Only circle triggers are tested, by the distance between centres against the
                // scaled radius, and only OnTriggerEnter2D is sent. Unity tests both colliders'
                // shapes, needs a Rigidbody2D on one of them, and also sends OnTriggerStay2D and
                // OnTriggerExit2D.
                if (Vector2.Distance(trigger.transform.position, other.transform.position) >
                    trigger.radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.y))) continue;
                now.Add((trigger, other));
                if (Touching.Contains((trigger, other))) continue;
                SendMessage(trigger.gameObject, "OnTriggerEnter2D", other);
                SendMessage(other.gameObject, "OnTriggerEnter2D", trigger);
            }
            Touching.Clear();
            Touching.UnionWith(now);
        }
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).transform.root.gameObject.sceneField = Scene.DontDestroy;

        /// <summary>
        /// Destruction happens at once here and no OnDestroy message is ever sent. Unity instead
        /// delays destruction until after the current frame's Update and calls OnDestroy on each
        /// destroyed behaviour.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                if (go.activeInHierarchy) Engine.Activation(go, false);
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null, false);
                Engine.Objects.Remove(go);
                go.destroyed = true;
                return;
            }
            // Nothing here stops a Transform from being destroyed, unlike Unity, which refuses to
            // destroy a Transform component and logs an error.
            var component = (Component)target;
            if (component is MonoBehaviour b)
            {
                if (b.awoken && b.enabled && b.gameObject.activeInHierarchy) Engine.Send(b, "OnDisable");
                b.StopAllCoroutines();
                Engine.Behaviours.Remove(b);
            }
            component.gameObject.components.Remove(component);
            component.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var go = Clone((original as Component)?.gameObject ?? (GameObject)(Object)original, null);
            go.name += "(Clone)";
            if (go.activeSelf) Engine.Activation(go, true);
            return original is GameObject ? (T)(Object)go : (T)(Object)go.GetComponent(original.GetType());
        }

        private static GameObject Clone(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? [typeof(RectTransform)] : [])
                { activeSelf = false };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            go.transform.localAngle = source.transform.localAngle;
            foreach (var c in source.components.Where(c => c is not Transform)) go.Attach(c.CloneFor(go));
            foreach (var child in source.transform.children) Clone(child.gameObject, go.transform);
            go.activeSelf = source.activeSelf;
            return go;
        }

        /// <summary>
        /// Only the behaviour list is searched, so types such as Transform or Renderer are never
        /// found here. Unity's FindObjectOfType finds any active loaded object of the type.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object =>
            Engine.Behaviours.OfType<T>().FirstOrDefault(o => o is Component c && c.gameObject.activeInHierarchy);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        internal Scene sceneField = SceneManager.Active;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.sceneField;
        public GameObject gameObject => this;

        public static GameObject Find(string name) =>
            Engine.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Engine.Activation(this, value);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Behaviours.Add(b);
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type));
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                b.awoken = true;
                Engine.Send(b, "Awake");
                if (b) Engine.Send(b, "OnEnable");
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children and their components are included here. Unity's
        /// GetComponentsInChildren and GetComponentInChildren skip inactive objects unless
        /// includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal virtual Component CloneFor(GameObject go)
        {
            // MemberwiseClone copies fields as they are, so references to the source's own
            // components or children still point at the source. Unity instead remaps references
            // within the cloned hierarchy to the copies.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = go;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here sends neither OnEnable nor OnDisable, unlike Unity, which calls
        /// them when a behaviour is enabled or disabled on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.Routines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Engine.Routines.Where(c => c.owner == this)) c.done = true;
        }

        internal override Component CloneFor(GameObject go)
        {
            var copy = (MonoBehaviour)base.CloneFor(go);
            copy.awoken = copy.started = false;
            return copy;
        }
    }

    public class YieldInstruction;

    public class WaitForSeconds(float seconds) : YieldInstruction
    {
        public readonly float seconds = seconds;
    }

    /// <summary>Runs like Unity's: to the first yield at once, then once a frame while its wait is over.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal bool done;
        private float _until;
        private Coroutine _waitFor;
        private int _frame = -1;

        internal bool Ready => !done && _frame != Engine.FrameCount && Time.time >= _until && (_waitFor == null || _waitFor.done);

        internal void Step()
        {
            _frame = Engine.FrameCount;
            _waitFor = null;
            try
            {
                while (!done && stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case IEnumerator nested:
                            stack.Push(nested);
                            continue;
                        case WaitForSeconds wait:
                            _until = Time.time + wait.seconds - 1e-4f;
                            return;
                        case Coroutine other:
                            _waitFor = other;
                            return;
                        default:
                            return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            done = true;
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e)
        {
            Engine.Errors.Add(e);
            Console.WriteLine($"[Unity] {e}");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];
        internal float localAngle;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + Rotate(Vector3.Scale(parent.lossyScale, localPosition), parent.eulerAngles.z);
            set => localPosition = parent == null ? value : Vector3.Scale(Rotate(value - parent.position, -parent.eulerAngles.z), Inverse(parent.lossyScale));
        }

        public Vector3 eulerAngles
        {
            get => new(0, 0, localAngle + (parent == null ? 0 : parent.eulerAngles.z));
            set => localAngle = value.z - (parent == null ? 0 : parent.eulerAngles.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var (pos, scale, angle) = (position, lossyScale, eulerAngles);
            gameObject.sceneField = gameObject.scene;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            eulerAngles = angle;
            localScale = p == null ? scale : Vector3.Scale(scale, Inverse(p.lossyScale));
        }

        public void SetAsLastSibling()
        {
            parent?.children.Remove(this);
            parent?.children.Add(this);
        }

        private static Vector3 Rotate(Vector3 v, float degrees)
        {
            var r = degrees * Math.PI / 180;
            return new((float)(v.x * Math.Cos(r) - v.y * Math.Sin(r)), (float)(v.x * Math.Sin(r) + v.y * Math.Cos(r)), v.z);
        }

        private static Vector3 Inverse(Vector3 v) => new(1 / v.x, 1 / v.y, 1 / v.z);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, pivot = new(.5f, .5f);

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new(value.x, value.y, localPosition.z);
        }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new(a.x * f, a.y * f);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 left => new(-1, 0, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
    }

    public struct Color(float r, float g, float b, float a = 1)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color red => new(1, 0, 0);

        /// <summary>
        /// The t value is not clamped here, so values outside 0 to 1 extrapolate. Unity's
        /// Color.Lerp clamps t to the range 0 to 1.
        /// </summary>
        public static Color Lerp(Color x, Color y, float t) =>
            new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 center = center, size = size;
        public Vector3 min => center - size * .5f;
        public Vector3 max => center + size * .5f;

        public Vector3 ClosestPoint(Vector3 p) => new(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y),
            Mathf.Clamp(p.z, min.z, max.z));
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        /// <summary>
        /// A fixed absolute tolerance is used here. Unity's Approximately scales its tolerance with
        /// the size of the larger operand.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public static class Time
    {
        public static float deltaTime = 1 / 60f, time;
    }

    /// <summary>A seeded xorshift128 generator: the same seed repeats the same draws.</summary>
    public static class Random
    {
        private static uint _x, _y, _z, _w;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            ulong state = (uint)seed;
            uint Mix()
            {
                var r = state += 0x9E3779B97F4A7C15;
                r = (r ^ (r >> 30)) * 0xBF58476D1CE4E5B9;
                r = (r ^ (r >> 27)) * 0x94D049BB133111EB;
                return (uint)(r ^ (r >> 31));
            }
            (_x, _y, _z, _w) = (Mix(), Mix(), Mix(), Mix());
        }

        private static uint Next()
        {
            var t = _x ^ (_x << 11);
            (_x, _y, _z) = (_y, _z, _w);
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        public static int RandomRangeInt(int min, int max) => max <= min ? min : (int)(min + Next() % (uint)(max - min));
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + value * (max - min);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also serializes public properties and dictionaries. Unity's JsonUtility
        /// handles only serializable fields and ignores properties.
        /// </summary>
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class Application
    {
        public static string persistentDataPath = Path.GetFullPath("game-data");
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public enum KeyCode
    {
        None, LeftArrow, RightArrow, UpArrow, DownArrow, LeftShift, C, E, F, R, Mouse0 = 323
    }

    /// <summary>Keys and mouse that the host sets; a key is "down" in the frame it was first held.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = [], Before = [];
        public static Vector3 mousePosition;

        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }

        internal static void EndFrame()
        {
            Before.Clear();
            Before.UnionWith(Held);
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Before.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingRotation { None, FlipHorizontal, FlipVertical, Rotate180 }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { MiddleCenter, MiddleLeft, MiddleRight, LowerCenter }

    public class Texture2D(int width, int height) : Object
    {
        private Color[] _pixels = new Color[width * height];
        public int width { get; private set; } = width;
        public int height { get; private set; } = height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int mipmapCount => 1 + (int)Math.Log(Math.Max(width, height), 2);

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            (width, height) = (image.Width, image.Height);
            _pixels = Enumerable.Range(0, width * height).Select(i => new Color(image.Data[i * 4] / 255f,
                image.Data[i * 4 + 1] / 255f, image.Data[i * 4 + 2] / 255f, image.Data[i * 4 + 3] / 255f)).ToArray();
            return true;
        }

        /// <summary>Each mip level averages blocks of 2^level pixels, so the last one is the average colour.</summary>
        public Color[] GetPixels(int miplevel)
        {
            var block = 1 << miplevel;
            int w = Math.Max(1, width / block), h = Math.Max(1, height / block);
            var result = new Color[w * h];
            var n = _pixels.Length / (float)result.Length;
            for (var i = 0; i < _pixels.Length; i++)
            {
                var target = Math.Min(i / width / block, h - 1) * w + Math.Min(i % width / block, w - 1);
                var p = _pixels[i];
                result[target] = new(result[target].r + p.r / n, result[target].g + p.g / n, result[target].b + p.b / n,
                    result[target].a + p.a / n);
            }
            return result;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public SpritePackingRotation packingRotation;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// The bounds here are a zero-size box at the transform's position, so a MeshRenderer never
        /// has any extent. Unity bounds the actually rendered mesh in world space.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer;

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                var scale = transform.lossyScale;
                // The box is centred on the transform and ignores the sprite's pivot and the
                // object's rotation. Unity's bounds account for both.
                return new(transform.position, new(sprite.rect.width / sprite.pixelsPerUnit * Math.Abs(scale.x),
                    sprite.rect.height / sprite.pixelsPerUnit * Math.Abs(scale.y), 0));
            }
        }
    }

    public class Collider2D : MonoBehaviour
    {
        public bool isTrigger;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = .5f;
    }

    public class ParticleSystem : Component
    {
        public class MainModule { public int maxParticles = 1000; }
        public class EmissionModule { public float rateOverTime = 10; }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public int particleCount { get; private set; }

        /// <summary>
        /// Particles here only accumulate up to maxParticles and never expire, and rateOverTime has
        /// no effect. In Unity, particleCount drops as particles die and emission adds particles
        /// over time.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(particleCount + count, main.maxParticles);
    }

    /// <summary>Puts its overlay at the screen's centre, so UI world positions are screen pixels.</summary>
    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode;
        private void Awake() => transform.position = new(Screen.width / 2f, Screen.height / 2f, 0);
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene(string name, int handle)
    {
        public readonly string name = name;
        public readonly int handle = handle;
        internal static readonly Scene DontDestroy = new("DontDestroyOnLoad", -1);
        public bool IsValid() => handle > 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static Scene Active = new("Boot", 1);
        public static Scene GetActiveScene() => Active;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
        /// <summary>
        /// The width is estimated from the character count and the font size rather than measured
        /// from glyphs as Unity does. For example, 10 characters at size 14 gives 70.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * .5f;
        public float preferredHeight => fontSize * 1.2f;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand }
        public ScaleMode uiScaleMode;
        public ScreenMatchMode screenMatchMode;
    }

    public class GraphicRaycaster : MonoBehaviour;
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler;
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public class PointerEventData;

    /// <summary>Each frame finds the topmost raycast target under the mouse and calls its pointer handlers.</summary>
    public class EventSystem : MonoBehaviour
    {
        private GameObject _hovered;

        private void Update()
        {
            // The topmost target is the last Graphic added to the behaviour list, and no Canvas or
            // GraphicRaycaster is needed. Unity picks the Graphic drawn last, among canvases that
            // have a raycaster.
            var hit = Engine.Behaviours.OfType<Graphic>().LastOrDefault(g => g && g.raycastTarget &&
                g.gameObject.activeInHierarchy && g.rectTransform != null && Contains(g.rectTransform, Input.mousePosition))?.gameObject;
            var data = new PointerEventData();
            if (hit != _hovered)
            {
                if (_hovered) Call<IPointerExitHandler>(_hovered, h => h.OnPointerExit(data));
                _hovered = hit;
                if (hit) Call<IPointerEnterHandler>(hit, h => h.OnPointerEnter(data));
            }
            // Handlers are looked up only on the hit object itself. Unity passes a click up to the
            // nearest ancestor that has an IPointerClickHandler.
            if (hit && Input.GetMouseButtonDown(0)) Call<IPointerClickHandler>(hit, h => h.OnPointerClick(data));
        }

        private static bool Contains(RectTransform rect, Vector3 point)
        {
            var size = Vector3.Scale(rect.sizeDelta, rect.lossyScale);
            var centre = rect.position;
            return Math.Abs(point.x - centre.x) <= Math.Abs(size.x) / 2 && Math.Abs(point.y - centre.y) <= Math.Abs(size.y) / 2;
        }

        private static void Call<T>(GameObject go, Action<T> call)
        {
            foreach (var handler in go.GetComponents<T>()) call(handler);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        public string url;
        public int timeout;
        public Result result { get; private set; }
        internal byte[] data;

        public void Dispose() => data = null;

        /// <summary>Reads file and http URLs; the download finishes before the yield resumes.</summary>
        public YieldInstruction SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile) data = File.ReadAllBytes(uri.LocalPath);
                else
                {
                    // A timeout of 0 becomes 100 seconds here, unlike Unity, where a timeout of 0
                    // means the request never times out.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeout > 0 ? timeout : 100) };
                    data = client.GetByteArrayAsync(uri).GetAwaiter().GetResult();
                }
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException or UriFormatException or HttpRequestException or
                                          TaskCanceledException or UnauthorizedAccessException)
            {
                // HTTP error statuses also land here, because GetByteArrayAsync throws
                // HttpRequestException for them. Unity reports such responses as ProtocolError, a
                // result this enum lacks.
                result = Result.ConnectionError;
            }
            return new YieldInstruction();
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new() { url = uri };
    }

    public static class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var texture = new Texture2D(2, 2);
            texture.LoadImage(www.data);
            return texture;
        }
    }
}

/*
 * Stand-in for UnityEngine: the engine is not rebuilt. These are the types and members the plugin,
 * the game stand-in and the host call: plain objects with components, transforms, maths, colours,
 * materials holding their shader properties, a seeded xorshift Random and the frame clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    /// <summary>An object in the scene: a name, an active flag and its components (a Transform first).</summary>
    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public override string name { get; set; }
        /// <summary>
        /// activeSelf can be set directly here; in Unity it is read-only and changes only through
        /// SetActive.
        /// </summary>
        public bool activeSelf { get; set; } = true;
        public Transform transform { get; }

        public GameObject(string name, bool rect = false)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
        }

        private void Attach(Component c) { c.gameObject = this; _components.Add(c); }

        /// <summary>
        /// Both AddComponent overloads only construct and attach the component; Unity would also
        /// run Awake and OnEnable on an added MonoBehaviour.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Position and place in the hierarchy; enumerating it gives its children in sibling order.</summary>
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        /// <summary>
        /// A transform without a parent gives 0 here, while Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Min(Math.Max(0, index), _parent._children.Count), this);
        }

        /// <summary>
        /// Matches only the exact name of a direct child; Unity's Find also takes a slash-separated
        /// path down to grandchildren.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in _children)
                if (c.name == n) return c;
            return null;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Always placed at 0,0 with sizeDelta as its size; Unity derives the rect from anchors,
        /// pivot and the parent's size, offsetting x and y by the pivot.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1e-44f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        /// <summary>2D gradient noise in 0..1 on a hashed integer lattice.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            float u = Fade(xf), v = Fade(yf);
            float n00 = Grad(xi, yi, xf, yf), n10 = Grad(xi + 1, yi, xf - 1f, yf);
            float n01 = Grad(xi, yi + 1, xf, yf - 1f), n11 = Grad(xi + 1, yi + 1, xf - 1f, yf - 1f);
            float n = n00 + (n10 - n00) * u + ((n01 + (n11 - n01) * u) - (n00 + (n10 - n00) * u)) * v;
            // This noise is its own, so values differ from Unity's for the same inputs, and it is
            // clamped to 0..1, whereas Unity's can stray slightly outside.
            return Clamp01(0.5f + n * 0.7071f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Grad(int x, int y, float dx, float dy)
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            double angle = (h ^ (h >> 16)) / (double)uint.MaxValue * Math.PI * 2.0;
            return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
        }
    }

    /// <summary>The engine's seeded xorshift generator: four state words chained from the seed.</summary>
    public static class Random
    {
        public struct State { internal uint s0, s1, s2, s3; }

        private static State s_state = Seeded(0);
        public static State state { get => s_state; set => s_state = value; }

        private static State Seeded(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        public static void InitState(int seed) => s_state = Seeded(seed);

        private static uint Next()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1; s_state.s1 = s_state.s2; s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        /// <summary>An integer in min..max-1.</summary>
        public static int Range(int min, int max) => min == max ? min : min + (int)(Next() % (uint)(max - min));

        public static float Range(float min, float max) => min + (max - min) * ((Next() & 0x7FFFFF) / (float)0x7FFFFF);
    }

    public static class Time
    {
        /// <summary>
        /// A fixed step of 0.05 that can be set here; Unity's deltaTime is read-only and measured
        /// each frame.
        /// </summary>
        public static float deltaTime { get; set; } = 0.05f;
    }

    public static class Application
    {
        /// <summary>Set by Quit; the host's frame loop ends when it sees it.</summary>
        public static bool QuitRequested { get; private set; }
        public static void Quit() => QuitRequested = true;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) { Ids[name] = id = Ids.Count + 1; Names[id] = name; }
                return id;
            }
        }
    }

    /// <summary>A material: the float and colour properties its shader has, by name.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        /// <summary>
        /// True only for names already given a value through SetFloat or SetColor; Unity answers
        /// from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => _floats.ContainsKey(n) || _colors.ContainsKey(n);
        public void SetFloat(string n, float v) => _floats[n] = v;
        public void SetFloat(int id, float v) => _floats[Shader.Names[id]] = v;
        public float GetFloat(string n) => _floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetColor(string n, Color c) => _colors[n] = c;
        public Color GetColor(string n) => _colors.TryGetValue(n, out var c) ? c : default;
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    /// <summary>A drop-down: its option texts and the chosen index.</summary>
    public class Dropdown : MonoBehaviour
    {
        public readonly List<string> options = new List<string>();
        public int value { get; set; }
        public void ClearOptions() { options.Clear(); value = 0; }
        public void AddOptions(List<string> add) => options.AddRange(add);
        /// <summary>Nothing is drawn here: the shown entry is always options[value].</summary>
        public void RefreshShownValue() { }
    }
}

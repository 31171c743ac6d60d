// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.Events): the
// component model, Unity's null check, Instantiate, FindObjectsOfType, coroutines, frame time and
// keys, with the members the mod calls. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (UnityAction c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> _calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => _calls.Add(call);
        public void Invoke(T value) { foreach (UnityAction<T> c in _calls.ToArray()) c(value); }
    }
}

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        // Unity's null check: a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Destruction happens at once: the object reads as null and leaves the object list
        /// straight away, whereas Unity destroys it after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o))
                return;
            o._destroyed = true;
            if (o is GameObject go)
            {
                GameObject.All.Remove(go);
                go.transform.SetParent(null);
                foreach (Transform child in go.transform.Children.ToArray())
                    Destroy(child.gameObject);
                foreach (Object c in go.Components)
                    c._destroyed = true;
            }
            else if (o is Component c)
                c.gameObject.Components.Remove(c);
        }

        /// <summary>
        /// Does nothing: in Unity the object's root survives a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Copies the object with its children and components; the copy is named "name(Clone)".</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            // Only a GameObject may be passed, since a component fails this cast, whereas Unity
            // copies the component's object and returns the copy's component; and no Awake runs on
            // the copy, while Unity calls it on the components of an active copy.
            GameObject copy = Copy((GameObject)(Object)original, parent);
            copy.name = original.name + "(Clone)";
            return (T)(Object)copy;
        }

        private static GameObject Copy(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name, src.activeSelf);
            foreach (Component c in src.Components)
            {
                // A shallow copy of every field: lists, arrays and other references are shared
                // with the original, while Unity builds the copy from serialized fields only and
                // gives it its own lists and arrays.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = go;
                if (clone is Transform t)
                {
                    t.Children = new List<Transform>();
                    t.Parent = null;
                }
                go.Components.Add(clone);
            }
            go.transform.SetParent(parent);
            foreach (Transform child in src.transform.Children)
                Copy(child.gameObject, go.transform);
            return go;
        }

        /// <summary>Components of the type on active objects only.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active;

        internal GameObject(string name, bool active)
        {
            this.name = name;
            _active = active;
            All.Add(this);
        }

        public GameObject(string name = "", params Type[] components) : this(name, true)
        {
            Components.Add(new Transform());
            if (components.Contains(typeof(RectTransform)))
                Components[0] = new RectTransform();
            Components[0].gameObject = this;
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: components added while the object was inactive never get Awake,
        /// which Unity calls when the object is first activated, and no OnEnable or OnDisable is
        /// sent.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Unity calls Awake as soon as the component is added to an active object.
            if (activeInHierarchy)
                Call(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return new T[0];
            return Components.OfType<T>()
                .Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message (Awake, Update) that the component's class declares.</summary>
        internal static void Call(Component c, string message)
        {
            Type t = c.GetType();
            if (!Messages.TryGetValue((t, message), out MethodInfo m))
                Messages[(t, message)] = m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new List<Transform>();
        // World placement only: this stand-in has no local space, rotation or scale.
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent => Parent;
        public Vector3 lossyScale => Vector3.one;
        public Vector3 TransformPoint(Vector3 p) => position + p;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>Runs the coroutine up to its first yield now, and on later frames from there.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Coroutines here keep running after their behaviour's object is destroyed or
            // deactivated; Unity stops them then.
            var co = new Coroutine();
            co.Stack.Push(routine);
            Running.Add(co);
            if (!co.Step())
                Running.Remove(co);
            return co;
        }

        public void StopCoroutine(Coroutine co) => Running.Remove(co);

        /// <summary>One frame: Update on every active behaviour, then the coroutines that are due.</summary>
        internal static void RunFrame()
        {
            // Start and LateUpdate are never called, while Unity calls Start once before a
            // behaviour's first Update.
            foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
            {
                if (b.enabled && b)
                    GameObject.Call(b, "Update");
            }
            foreach (Coroutine co in Running.ToArray())
            {
                if (Running.Contains(co) && !co.Step())
                    Running.Remove(co);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        private double _wake;

        /// <summary>Runs to the next yield; false once the routine has ended.</summary>
        internal bool Step()
        {
            if (Time.Now < _wake)
                return true;
            while (Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                if (!top.MoveNext())
                {
                    Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    Stack.Push(nested);
                    continue;
                }
                // Any other yielded value, a Coroutine handle included, waits one frame; Unity
                // waits for a yielded Coroutine to finish.
                if (top.Current is WaitForSecondsRealtime w)
                    _wake = Time.Now + w.Seconds;
                return true;
            }
            return false;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) => Seconds = time;
    }

    public static class Time
    {
        internal static double Now;
        public static float unscaledTime => (float)Now;
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            Now += dt;
        }
    }

    public enum KeyCode { None, F7, F8, F9 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values: Unity gives the current window size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class QualitySettings
    {
        public static float shadowDistance = 80f;
        public static float lodBias = 1f;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes an empty placeholder: the renderer is not rebuilt.</summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, new byte[0]);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3 : IFormattable
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
        public override string ToString() => ToString("F2", null);
        public string ToString(string format, IFormatProvider provider) =>
            string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x.ToString(format, CultureInfo.InvariantCulture),
                y.ToString(format, CultureInfo.InvariantCulture), z.ToString(format, CultureInfo.InvariantCulture));
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion { }

    public struct Matrix4x4
    {
        private readonly Vector4 _c0, _c1, _c2, _c3;
        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            _c0 = column0; _c1 = column1; _c2 = column2; _c3 = column3;
        }
        /// <summary>
        /// Any index other than 0 to 2 gives the last column; Unity throws for one outside 0 to 3.
        /// </summary>
        public Vector4 GetColumn(int i) => i == 0 ? _c0 : i == 1 ? _c1 : i == 2 ? _c2 : _c3;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);

        public float this[int i]
        {
            // Any index other than 0 to 2 reads or writes alpha; Unity throws for one outside 0 to
            // 3.
            get => i == 0 ? r : i == 1 ? g : i == 2 ? b : a;
            set { if (i == 0) r = value; else if (i == 1) g = value; else if (i == 2) b = value; else a = value; }
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 max => center + size * 0.5f;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Shader : Object
    {
        private readonly string[] _properties;
        internal Shader(string name, params string[] properties) { this.name = name; _properties = properties; }
        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int i) => _properties[i];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader { get; }
        internal Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
        }
        public bool HasProperty(string n) => Enumerable.Range(0, shader.GetPropertyCount()).Any(i => shader.GetPropertyName(i) == n);
        public void SetTexture(string n, Texture2D t) => _values[n] = t;
        public void SetColor(string n, Color c) => _values[n] = c;
        public Color color
        {
            get => _values.TryGetValue("_Color", out object c) ? (Color)c : Color.white;
            set => _values["_Color"] = value;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }

    public class Texture2D : Object
    {
        private Color[] _pixels;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => _pixels = new Color[width * height];
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Font : Object { }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

// Stand-in for Unity's engine core (UnityEngine): the object model, math, time, input, screen, GUI
// drawing, cameras and a simple physics line cast. Plain working code for what the plug-in calls;
// the host (example/, tests/) sets the per-frame values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public static implicit operator bool(Object value) => !(value is null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value ? this == value : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives just the name, whereas Unity's Object.ToString adds the type in parentheses after
        /// it.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once, whereas Unity defers destruction to the end of the frame; OnDestroy is
        /// never called here, unlike Unity.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject game)
            {
                foreach (var child in game.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in game.components) component.destroyed = true;
                game.transform.SetParent(null);
                GameObject.all.Remove(game);
            }
            else if (value is Component component) component.gameObject.components.Remove(component);
            value.destroyed = true;
        }

        /// <summary>Every live component of type T on an active object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(game => game.activeInHierarchy).SelectMany(game => game.components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        /// <summary>
        /// Only sets the flag: no OnEnable or OnDisable runs here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and, for a behaviour, runs its Awake as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Awake runs even when the object is inactive, and no OnEnable or Start follows,
            // unlike Unity, which runs Awake only on an active object, then OnEnable and, later,
            // Start.
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour) component.SendTo("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>() => GetComponent<T>() is T found ? found : transform.parent ? transform.parent.gameObject.GetComponentInParent<T>() : default;

        /// <summary>Calls the named method on every behaviour of the object, private ones too.</summary>
        public void SendMessage(string method)
        {
            // A method that no behaviour has is skipped silently, unlike Unity's default for
            // SendMessage, which logs an error when there is no receiver.
            foreach (var component in components.ToArray()) if (component && component is MonoBehaviour) component.SendTo(method);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        internal void SendTo(string method)
        {
            for (var type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) { found.Invoke(this, null); return; }
            }
        }
    }

    /// <summary>Holds world position and rotation directly, and the parent and child links.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// Position and rotation are world values set directly, so moving or turning a parent
        /// leaves its children where they are, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled runs no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public sealed class Sprite : Object { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Sin(float value) => MathF.Sin(value);
        public static float Cos(float value) => MathF.Cos(value);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);

        /// <summary>The shortest signed difference between two angles in degrees.</summary>
        public static float DeltaAngle(float current, float target)
        {
            var delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 ClampMagnitude(Vector2 value, float max) => value.sqrMagnitude > max * max ? value * (max / value.magnitude) : value;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 value) => new Vector2(value.x, value.y);
        public static implicit operator Vector3(Vector2 value) => new Vector3(value.x, value.y, 0);
        public override bool Equals(object other) => other is Vector2 value && this == value;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);

        /// <summary>The angle between two directions in degrees.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            var denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return denominator < 1e-15f ? 0 : MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1, 1)) * Mathf.Rad2Deg;
        }

        /// <summary>Turns current toward target by at most maxRadians; the length moves by at most maxMagnitude.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadians, float maxMagnitude)
        {
            float from = current.magnitude, to = target.magnitude;
            float length = from + Mathf.Clamp(to - from, -maxMagnitude, maxMagnitude);
            var a = current.normalized; var b = target.normalized;
            float angle = MathF.Acos(Mathf.Clamp(Dot(a, b), -1, 1));
            if (angle < 1e-6f) return b * length;
            float t = Mathf.Min(1, maxRadians / angle), sine = MathF.Sin(angle);
            var turned = a * (MathF.Sin((1 - t) * angle) / sine) + b * (MathF.Sin(t * angle) / sine);
            return turned.normalized * length;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 value && this == value;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    /// <summary>Unity's conventions: left-handed, Y up, Z forward; Euler applies Z, then X, then Y.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * Mathf.Deg2Rad * .5f; var unit = axis.normalized * MathF.Sin(half);
            return new Quaternion(unit.x, unit.y, unit.z, MathF.Cos(half));
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        /// <summary>Looks along forward with Vector3.up as up: yaw and pitch, no roll.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-12f) return identity;
            return Euler(MathF.Atan2(-forward.y, MathF.Sqrt(forward.x * forward.x + forward.z * forward.z)) * Mathf.Rad2Deg,
                MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0);
        }

        public static Quaternion Inverse(Quaternion value) => new Quaternion(-value.x, -value.y, -value.z, value.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Matrix4x4
    {
        // Only the 2D part that GUI drawing uses: a 2x2 linear part and a translation.
        float a, b, c, d, tx, ty;
        public static Matrix4x4 identity => new Matrix4x4 { a = 1, d = 1 };

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var right = rotation * Vector3.right * scale.x; var up = rotation * Vector3.up * scale.y;
            return new Matrix4x4 { a = right.x, c = up.x, b = right.y, d = up.y, tx = position.x, ty = position.y };
        }

        public static Matrix4x4 operator *(Matrix4x4 l, Matrix4x4 r) => new Matrix4x4
        {
            a = l.a * r.a + l.c * r.b, c = l.a * r.c + l.c * r.d,
            b = l.b * r.a + l.d * r.b, d = l.b * r.c + l.d * r.d,
            tx = l.a * r.tx + l.c * r.ty + l.tx, ty = l.b * r.tx + l.d * r.ty + l.ty
        };

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(a * point.x + c * point.y + tx, b * point.x + d * point.y + ty, point.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 position => new Vector2(x, y);
        public bool Contains(Vector3 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        /// <summary>
        /// Gives a hex string such as #FFFFFFFF, unlike Unity, whose Color.ToString lists the four
        /// components as RGBA(...).
        /// </summary>
        public override string ToString() => "#" + ColorUtility.ToHtmlStringRGBA(this);
    }

    public static class ColorUtility
    {
        static int Byte(float value) => (int)Math.Round(Mathf.Clamp(value, 0, 1) * 255f);
        public static string ToHtmlStringRGBA(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}{Byte(color.a):X2}";

        /// <summary>Reads #RGB, #RGBA, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(text) || text[0] != '#') return false;
            var hex = text.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(digit => new string(digit, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !hex.All(Uri.IsHexDigit)) return false;
            float Part(int index) => Convert.ToInt32(hex.Substring(index * 2, 2), 16) / 255f;
            color = new Color(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : 1f);
            return true;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    /// <summary>Frame values that the host advances.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    /// <summary>Keys held, and keys pressed this frame, as the host sets them.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    public sealed class Event
    {
        public EventType type { get; set; }
        public static Event current { get; set; } = new Event { type = EventType.Layout };
    }

    /// <summary>Records every texture drawn, as the corners it covers on screen and its colour.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static readonly List<(Vector2[] corners, Color color)> drawn = new List<(Vector2[], Color)>();
        internal static readonly Stack<Vector2> groups = new Stack<Vector2>();
        internal static Vector2 Offset => groups.Count == 0 ? Vector2.zero : groups.Peek();

        public static void BeginGroup(Rect area) => groups.Push(Offset + area.position);
        public static void EndGroup() => groups.Pop();

        public static void DrawTexture(Rect area, Texture texture)
        {
            var offset = Offset;
            drawn.Add((new[] { new Vector2(area.x, area.y), new Vector2(area.xMax, area.y), new Vector2(area.xMax, area.yMax), new Vector2(area.x, area.yMax) }
                .Select(corner => (Vector2)matrix.MultiplyPoint3x4(corner + offset)).ToArray(), color));
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";

        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            var point = pivot + GUI.Offset;
            GUI.matrix = Matrix4x4.TRS(point, Quaternion.Euler(0, 0, angle), Vector3.one)
                * Matrix4x4.TRS(-point, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    /// <summary>A pinhole camera over the whole screen, placed by its transform.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        /// <summary>
        /// Takes the first camera on any active object, with no check of the MainCamera tag or of
        /// enabled, unlike Unity.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            var scale = Screen.height * .5f / MathF.Tan(fieldOfView * Mathf.Deg2Rad * .5f) / local.z;
            return new Vector3(Screen.width * .5f + local.x * scale, Screen.height * .5f + local.y * scale, local.z);
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public abstract class Collider : Behaviour
    {
        public Vector3 center;
        /// <summary>Distance along the unit direction to the first contact, or null.</summary>
        internal abstract float? Cast(Vector3 origin, Vector3 direction);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = .5f;

        internal override float? Cast(Vector3 origin, Vector3 direction)
        {
            var offset = origin - (transform.position + center);
            float b = Vector3.Dot(offset, direction), c = offset.sqrMagnitude - radius * radius;
            // An origin inside the sphere counts as a hit at distance 0, unlike Unity, whose
            // raycasts do not report a collider the ray starts inside.
            if (c <= 0) return 0;
            float discriminant = b * b - c;
            if (discriminant < 0 || b > 0) return null;
            return -b - MathF.Sqrt(discriminant);
        }
    }

    /// <summary>An axis-aligned box; rotation is ignored.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        internal override float? Cast(Vector3 origin, Vector3 direction)
        {
            var middle = transform.position + center;
            float near = 0, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] low = { middle.x - size.x / 2, middle.y - size.y / 2, middle.z - size.z / 2 };
            float[] high = { middle.x + size.x / 2, middle.y + size.y / 2, middle.z + size.z / 2 };
            for (int axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(d[axis]) < 1e-8f) { if (o[axis] < low[axis] || o[axis] > high[axis]) return null; continue; }
                float t1 = (low[axis] - o[axis]) / d[axis], t2 = (high[axis] - o[axis]) / d[axis];
                near = Mathf.Max(near, Mathf.Min(t1, t2)); far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return null;
            }
            // An origin inside the box also gives a hit at distance 0 here, unlike Unity.
            return near;
        }
    }

    public static class Physics
    {
        /// <summary>Every enabled collider on an active object that the ray meets within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
                if (collider.enabled && collider.Cast(origin, direction) is float distance && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = distance, point = origin + direction * distance });
            return hits.ToArray();
        }
    }
}

// Stand-in for the Unity engine: objects and components, a plain perspective camera, time and keys
// set by the host, and what the highlight is built from (Light, LineRenderer, Material, Shader).
// Nothing is rendered; Destroy takes effect at once instead of at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_live = new List<Object>();
        private readonly int m_id = ++s_nextId;
        private bool m_destroyed;

        protected Object()
        {
            s_live.Add(this);
        }

        public string name { get; set; }

        public int GetInstanceID()
        {
            return m_id;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return s_live.OfType<T>().ToArray();
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            // Reference equality only, so a destroyed object never Equals null here; Unity's
            // Equals follows its == and treats destroyed objects as null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_id;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        // Runs the new component's Awake, as the engine does.
        public T AddComponent<T>() where T : Component
        {
            T c = Activator.CreateInstance<T>();
            c.gameObject = this;
            m_components.Add(c);
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// A method that no component has is skipped silently; Unity's SendMessage logs an error
        /// when nothing receives the message.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in m_components.ToArray()) Call(c, methodName);
        }

        // Destroying a game object destroys its components, running their OnDestroy.
        internal override void DestroyNow()
        {
            foreach (Component c in m_components.ToArray()) c.DestroyNow();
            base.DestroyNow();
        }

        internal void Remove(Component c)
        {
            m_components.Remove(c);
        }

        internal static void Call(Component c, string methodName)
        {
            MethodInfo m = c.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public void SendMessage(string methodName)
        {
            gameObject.SendMessage(methodName);
        }

        internal override void DestroyNow()
        {
            GameObject.Call(this, "OnDestroy");
            gameObject.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform
    {
        public Vector3 position { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a - b).sqrMagnitude);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y; }
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public static Vector2 operator *(Vector2 a, float d)
        {
            return new Vector2(a.x * d, a.y * d);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f, 1f); }
        }

        public static Color operator *(Color x, Color y)
        {
            return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        }

        /// <summary>
        /// Two decimals here; Unity's Color.ToString prints three.
        /// </summary>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "RGBA({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", r, g, b, a);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;

        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }
    }

    // Set by the host each frame.
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        // The host puts here the keys held down in this frame, and empties it after the frame.
        public static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>
        /// True for every key in the set, so a key kept in it over several frames would count as
        /// newly pressed each frame; in Unity GetKeyDown is true only in the frame the key goes
        /// down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return pressed.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return pressed.Contains(key);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 x 720 unless set; in Unity these are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    // A plain perspective camera at its transform's position, turned by yaw (degrees clockwise from
    // +z, seen from above), with a vertical field of view. Screen points count y upwards; z is the
    // depth in front of the camera (negative behind it).
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Settable here; Unity's Camera.main is read-only and finds the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get; set; }

        public float fieldOfView { get; set; } = 60f;
        public float yaw { get; set; }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            double rad = yaw * Math.PI / 180.0;
            float sin = (float)Math.Sin(rad), cos = (float)Math.Cos(rad);
            float depth = d.x * sin + d.z * cos;
            float side = d.x * cos - d.z * sin;
            float f = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(Screen.width * 0.5f + side * f / depth, Screen.height * 0.5f + d.y * f / depth, depth);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }

    public sealed class LineRenderer : Component
    {
        private Vector3[] m_positions = new Vector3[0];

        public Material sharedMaterial { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Always returns a new shader of that name; Unity returns null for a name it cannot
            // find.
            return new Shader { name = name };
        }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
    }
}

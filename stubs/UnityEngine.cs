// Stand-in for the Unity engine (UnityEngine), which no registry serves: not the real engine. It holds only
// what the mod and the other stand-ins call: objects that count as null once destroyed, components whose
// Awake, Update and OnDestroy are called as the engine would, plain maths types, time, a falling rigid body,
// and a texture kept in memory (there is no renderer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.components)
                    Destroy(component);
            if (obj is MonoBehaviour)
                MonoBehaviour.Call(obj, "OnDestroy");
        }

        private static bool Dead(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !Dead(obj);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component on this object; a MonoBehaviour's Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                MonoBehaviour.Start(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c);
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal static void Start(MonoBehaviour behaviour)
        {
            Call(behaviour, "Awake");
            live.Add(behaviour);
        }

        /// <summary>One frame of the engine: the time moves on, then each live behaviour's Update runs, oldest first.</summary>
        public static void RunFrame(float now)
        {
            Time.time = Time.unscaledTime = now;
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (behaviour)
                    Call(behaviour, "Update");
            live.RemoveAll(behaviour => !behaviour);
        }

        /// <summary>Calls the object's own method of that name, private ones included, as the engine does.</summary>
        internal static void Call(object target, string method)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Camera : Object
    {
        /// <summary>The camera of the screen; null where there is no screen.</summary>
        public static Camera main;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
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
        public static float Max(float a, float b) => Math.Max(a, b);

        public static bool Approximately(float a, float b)
            => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Time
    {
        /// <summary>Seconds since the start, set by the engine at each frame.</summary>
        public static float time;
        public static float unscaledTime;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    public enum ForceMode
    {
        Acceleration
    }

    /// <summary>A body above flat ground at height 0: gravity and the pushes of a step move it.</summary>
    public class Rigidbody : Component
    {
        public Vector3 position;
        public Vector3 velocity;
        private Vector3 pushed;

        public void AddForce(Vector3 force, ForceMode mode) => pushed = pushed + force;

        internal void Step(float dt)
        {
            velocity = velocity + (Physics.gravity + pushed) * dt;
            pushed = Vector3.zero;
            position = position + velocity * dt;
            if (position.y <= 0f)
            {
                position.y = 0f;
                velocity = Vector3.zero;
            }
        }
    }

    public static class RenderSettings
    {
        public static float fogDensity;
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        private readonly int width;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>Would send the pixels to the GPU: there is none here, they stay in memory.</summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}

// Stand-in for the parts of UnityEngine that the plug-in and the stand-in game call. It is not the
// engine: objects live in plain lists, nothing is drawn, and physics finds nothing.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int instanceId = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => instanceId;
        internal void NewInstanceId() { instanceId = ++nextId; }

        // As in the engine, a destroyed object compares equal to null and tests false.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        /// <summary>
        /// Equals compares plain references, so Equals(null) is false even on a destroyed object.
        /// Unity's Equals treats a destroyed object as equal to null, like its == operator does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity's Instantiate of a component clones the component's whole GameObject and
            // returns the matching component on the copy. Here a component that is not a
            // GameObject is copied alone with MemberwiseClone, and its gameObject still points at
            // the original's object.
            if (original is GameObject go) { return go.Copy(go.name + "(Clone)", true) as T; }
            T copy = (T)original.MemberwiseClone();
            copy.NewInstanceId();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return original.Copy(original.name + "(Clone)", true, position, rotation);
        }

        public static void Destroy(Object obj)
        {
            if (!obj) { return; }
            // Destruction takes effect at once here: the object tests false and OnDestroy runs
            // before Destroy returns. Unity delays the actual destruction until the end of the
            // current frame. Objects whose Transform names this one as parent are not destroyed
            // with it.
            obj.destroyed = true;
            if (obj is GameObject go) { go.DestroyNow(); }
            else if (obj is Component component) { component.gameObject.components.Remove(component); Behaviours.Call(component, "OnDestroy"); }
        }
    }

    public sealed class GameObject : Object
    {
        // Every live object of the world; prefabs are kept out of it, as assets are in the engine.
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool inScene;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            transform = new Transform();
            Attach(transform);
            if (inScene) { Scene.Add(this); }
        }

        public Transform transform { get; }
        public GameObject gameObject => this;

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components) { if (component is T found) { return found; } }
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) { return found; }
            }
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (inScene) { Behaviours.Call(component, "Awake"); }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // Copies the object and its components. Public fields are copied; a [Serializable] class in
        // one of them is copied one level deep, and references to engine objects stay shared.
        internal GameObject Copy(string copyName, bool toScene, Vector3? position = null, Quaternion? rotation = null)
        {
            GameObject copy = new GameObject(copyName, toScene);
            copy.transform.position = position ?? transform.position;
            copy.transform.rotation = rotation ?? transform.rotation;
            foreach (Component original in components)
            {
                if (original is Transform) { continue; }
                Component component = (Component)Activator.CreateInstance(original.GetType(), true);
                for (Type type = original.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    // Only public instance fields are copied. Unity also copies private fields
                    // marked SerializeField, and it serializes nested classes and lists in full
                    // rather than one level deep.
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(original);
                        // A field that points at an engine object keeps pointing at the original's
                        // object. Unity points a reference to part of the cloned hierarchy at the
                        // matching part of the clone instead.
                        if (value != null && !(value is Object) && value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false) && value.GetType().Assembly != typeof(object).Assembly)
                        { value = CloneMethod.Invoke(value, null); }
                        field.SetValue(component, value);
                    }
                }
                copy.Attach(component);
            }
            if (toScene) { foreach (Component component in copy.components.ToArray()) { Behaviours.Call(component, "Awake"); } }
            return copy;
        }

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal void DestroyNow()
        {
            Scene.Remove(this);
            foreach (Component component in components.ToArray())
            {
                component.destroyed = true;
                Behaviours.Call(component, "OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component { }

    // Calls the engine's message methods (Awake, Update, OnDestroy) by name, as the engine does,
    // whatever their access.
    internal static class Behaviours
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component component, string message)
        {
            Type start = component.GetType();
            if (!Found.TryGetValue((start, message), out MethodInfo method))
            {
                for (Type type = start; type != null && method == null; type = type.BaseType)
                { method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); }
                Found[(start, message)] = method;
            }
            if (method == null) { return; }
            try { method.Invoke(component, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; set; }
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Collider : Component { }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
    }

    public static class Physics
    {
        // No world geometry exists here, so a ray hits nothing.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Degrees, applied about z, then x, then y, as in the engine.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }

        // Only the PNG header is read: the size comes from its IHDR chunk. No pixels are kept.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only a PNG passes the signature check, so a JPEG gives false here, although Unity's
            // LoadImage also accepts JPEG data.
            if (data == null || data.Length < 24) { return false; }
            for (int i = 0; i < signature.Length; i++) { if (data[i] != signature[i]) { return false; } }
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }
}

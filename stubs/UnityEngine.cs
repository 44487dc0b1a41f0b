// Stand-in for the Unity engine (a plain stand-in, not the engine): the objects, components and
// maths that the plug-in calls, and a frame runner that does the engine's part of a frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using SN = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private static readonly List<Object> Live = new();
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        internal void Register() => Live.Add(this);

        /// <summary>
        /// Unlike Unity, which finishes destroying an object after the current Update loop, this
        /// takes effect at once, and a GameObject's child objects stay alive.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (var component in go.Components.ToArray()) Destroy(component);
            if (obj is Component c) c.gameObject.Components.Remove(c);
            obj._destroyed = true;
            Live.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var obj in Live)
                if (obj is T t) found.Add(t);
            return found.ToArray();
        }

        // As in Unity, a destroyed object compares equal to null and tests false.
        private static bool Missing(Object obj) => obj is null || obj._destroyed;
        public static bool operator ==(Object a, Object b) => Missing(a) ? Missing(b) : !Missing(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !Missing(obj);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            Register();
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Like the engine, runs the new component's Awake at once.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            component.Register();
            // OnEnable and Start, which Unity also calls on a new component, are never run in this
            // stub.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in Components)
                if (component is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class MonoBehaviour : Component { }

    // Parenting only orders the hierarchy: position and rotation are in world space.
    public class Transform : Component
    {
        public Transform parent;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;

        // True for this transform itself, as in Unity.
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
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

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        internal SN.Vector3 N => new(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new(v.X, v.Y, v.Z);
    }

    // Unity's quaternion maths is System.Numerics' with Unity's axes: +X pitches the nose down.
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        private SN.Quaternion N => new(x, y, z, w);
        private static Quaternion From(SN.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.N, q.N));

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            From(SN.Quaternion.CreateFromAxisAngle(axis.normalized.N, angle * Mathf.Deg2Rad));

        // Z first, then X, then Y, as in Unity.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            SN.Vector3 f = SN.Vector3.Normalize(forward.N);
            SN.Vector3 r = SN.Vector3.Normalize(SN.Vector3.Cross(up.N, f));
            SN.Vector3 u = SN.Vector3.Cross(f, r);
            return From(SN.Quaternion.CreateFromRotationMatrix(new SN.Matrix4x4(
                r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f)));
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = MathF.Min(MathF.Abs(SN.Quaternion.Dot(a.N, b.N)), 1f);
            return dot > 1f - 1e-6f ? 0f : 2f * MathF.Acos(dot) * Mathf.Rad2Deg;
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0f ? to : From(SN.Quaternion.Slerp(from.N, to.N, MathF.Min(1f, maxDegreesDelta / angle)));
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        // Unity's Sign is 1 for zero.
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedDeltaTime = 0.02f;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only the Default layer is known, so GetMask gives 0 for any other name here; Unity also
        /// has its other built-in layers and the project's own layers.
        /// </summary>
        private static readonly string[] Names = { "Default" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var layerName in layerNames)
            {
                int layer = Array.IndexOf(Names, layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>
    /// The engine's part of a frame: one physics step a frame. Time advances, every live behaviour's
    /// FixedUpdate runs, the physics steps, then every Update.
    /// </summary>
    public static class FrameRunner
    {
        public static void Frame()
        {
            Time.time += Time.fixedDeltaTime;
            Call("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Call("Update");
        }

        public static void Run(float seconds)
        {
            for (int i = (int)MathF.Round(seconds / Time.fixedDeltaTime); i > 0; i--) Frame();
        }

        // By reflection, as the engine does: these methods are private in the game and in plug-ins.
        private static void Call(string method)
        {
            // Behaviours have no enabled flag here, so only destroyed ones are skipped, while
            // Unity also skips disabled behaviours and those on inactive objects.
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (behaviour)
                    behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                        ?.Invoke(behaviour, null);
        }
    }
}

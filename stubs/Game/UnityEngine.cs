// Stand-in for the Unity engine: only the members that the plug-in calls, doing the plain math,
// plus the fixed step that the engine would run (see UnityLoop in Game.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public float sqrMagnitude { get { return Dot(this, this); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        // the part of v across the plane whose normal is given
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float n = Dot(normal, normal);
            return n < 1e-12f ? v : v - normal * (Dot(v, normal) / n);
        }

        public void Normalize()
        {
            float m = (float)Math.Sqrt(sqrMagnitude);
            this = m > 1e-5f ? this * (1f / m) : zero;
        }

        public override string ToString() { return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", x, y, z); }
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public void Encapsulate(Bounds o)
        {
            Vector3 a = center - extents, b = center + extents, c = o.center - o.extents, d = o.center + o.extents;
            Vector3 min = new Vector3(Math.Min(a.x, c.x), Math.Min(a.y, c.y), Math.Min(a.z, c.z));
            Vector3 max = new Vector3(Math.Max(b.x, d.x), Math.Max(b.y, d.y), Math.Max(b.z, d.z));
            center = (min + max) * 0.5f;
            extents = (max - min) * 0.5f;
        }
    }

    public static class Mathf
    {
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("WARNING: " + message); }
    }

    public enum ForceMode { Impulse }

    // a rigid pose: position plus orthonormal axes, no scale
    public class Transform
    {
        public Vector3 position;
        public Vector3 right = new Vector3(1f, 0f, 0f), up = new Vector3(0f, 1f, 0f), forward = new Vector3(0f, 0f, 1f);

        public Vector3 TransformPoint(Vector3 p) { return position + right * p.x + up * p.y + forward * p.z; }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position;
            return new Vector3(Vector3.Dot(d, right), Vector3.Dot(d, up), Vector3.Dot(d, forward));
        }
    }

    public class Renderer
    {
        public bool enabled = true;
        public Bounds bounds;                         // world space
    }

    public class WaitForFixedUpdate
    {
    }

    public class MonoBehaviour
    {
        public Transform transform = new Transform();
        public List<object> components = new List<object>();
        internal List<IEnumerator> waiting = new List<IEnumerator>();

        /// <summary>
        /// Only this object's own components list is searched; Unity also searches the children of
        /// the GameObject.
        /// </summary>
        public T[] GetComponentsInChildren<T>() { return components.OfType<T>().ToArray(); }

        // runs the routine to its first yield; a routine that yielded resumes after the next fixed step
        public void StartCoroutine(IEnumerator routine)
        {
            // Every yield resumes after the next fixed step, whatever value it yields; in Unity
            // only WaitForFixedUpdate does that, and StartCoroutine returns a Coroutine.
            if (routine.MoveNext()) waiting.Add(routine);
        }
    }

    public class Rigidbody
    {
        private readonly Transform body;
        public Vector3 impulse;                       // sum of the linear impulses
        public Vector3 angularImpulse;                // sum of the angular impulses about the centre of mass

        public Rigidbody(Transform body) { this.body = body; }

        /// <summary>
        /// The mode is ignored and nothing moves: the force is only added to the sum, whereas Unity
        /// changes the body's velocity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { impulse = impulse + force; }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            impulse = impulse + force;
            // The arm is measured from the transform's position; Unity measures it from the body's
            // centre of mass.
            angularImpulse = angularImpulse + Vector3.Cross(position - body.position, force);
        }
    }
}

// Stand-in for the Unity engine: the few engine types that the plug-in and the game stand-in use.
// EngineLoop plays the engine's part for the host: it advances time frame by frame, fires the due
// InvokeRepeating timers by method name and calls each live MonoBehaviour's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        /// <summary>Destroys a component, or every component of a game object; a MonoBehaviour gets its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            List<Component> gone = obj is GameObject go ? go.components.ToList() : new List<Component> { (Component)obj };
            foreach (Component c in gone)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour mb && MonoBehaviour.live.Remove(mb)) mb.Call("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>Creates the component on this object and, for a MonoBehaviour, runs its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb) { MonoBehaviour.live.Add(mb); mb.Call("Awake"); }
            return c;
        }

        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        // Method name to the game time it is next due and its repeat rate.
        private readonly Dictionary<string, double[]> invokes = new Dictionary<string, double[]>();

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            invokes[methodName] = new double[] { Time.now + time, repeatRate };
        }

        public void CancelInvoke(string methodName) { invokes.Remove(methodName); }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal void Frame()
        {
            foreach (KeyValuePair<string, double[]> due in invokes.ToList())
            {
                for (; due.Value[0] <= Time.now && invokes.ContainsKey(due.Key); due.Value[0] += due.Value[1]) Call(due.Key);
            }
            Call("Update");
        }
    }

    public static class EngineLoop
    {
        /// <summary>Runs frames of frameSeconds each until seconds of game time have passed.</summary>
        public static void Run(float seconds, float frameSeconds = 0.0625f)
        {
            for (double end = Time.now + seconds - frameSeconds / 2; Time.now < end; )
            {
                Time.now += frameSeconds;
                foreach (MonoBehaviour mb in MonoBehaviour.live.ToList()) mb.Frame();
            }
        }
    }

    public static class Time
    {
        internal static double now;
        public static float unscaledTime { get { return (float)now; } }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }
}

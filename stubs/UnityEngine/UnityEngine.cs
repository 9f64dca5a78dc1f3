// Stand-in for the Unity engine, the launcher's host: only the members that the launcher's scripts and
// its start call, and a small player loop (PlayerLoop) that plays frames as a Unity player does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Unity's StartCoroutine returns a Coroutine that can be used to stop the routine; this
        /// stub returns nothing, though the routine's first step still runs at once, as in Unity.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { PlayerLoop.StartCoroutine(routine); }
    }

    public class GameObject
    {
        private readonly List<Component> _components = new List<Component>();
        public string name;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Like Unity's serializer, a public UnityEvent field that is null gets a new UnityEvent.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                if (field.FieldType == typeof(UnityEvent) && field.GetValue(component) == null)
                {
                    field.SetValue(component, new UnityEvent());
                }
            }
            PlayerLoop.Add(component);
            return component;
        }

        public Component GetComponent(Type type) { return _components.Find(type.IsInstanceOfType); }
        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        /// <summary>
        /// This only logs in the stub; in Unity it sets the object's active state, and an inactive
        /// object gets no Update calls.
        /// </summary>
        public void SetActive(bool value)
        {
            Debug.Log(name + (value ? " shown" : " hidden"));
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public void Translate(float x, float y, float z) { position = new Vector3(position.x + x, position.y + y, position.z + z); }
    }

    public class RectTransform : Transform { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Math.Clamp(t, 0f, 1f); }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped; in Unity it labels the field in the Inspector.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation
    {
        internal System.Threading.Tasks.Task task;
        public bool isDone { get { return task.IsCompleted; } }
    }

    public class WWWForm
    {
        internal readonly Dictionary<string, string> fields = new Dictionary<string, string>();
        public void AddField(string fieldName, string value) { fields[fieldName] = value; }
    }

    public static class Application
    {
        internal static bool quitting;
        /// <summary>
        /// This is fixed to Launcher_Data under the working folder in the stub, while Unity gives
        /// the running player's own data folder.
        /// </summary>
        public static string dataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "Launcher_Data"); } }
        /// <summary>
        /// Here it only sets a flag that ends PlayerLoop.Play; a Unity player closes the
        /// application.
        /// </summary>
        public static void Quit() { quitting = true; }
    }

    /// <summary>
    /// Stand-in only: plays frames, about 60 a second. A frame calls the pending Starts, then every Update
    /// in creation order, then moves on the coroutines whose wait is over.
    /// </summary>
    public static class PlayerLoop
    {
        private class Routine { public IEnumerator body; public int frame; public double since; }

        private static readonly List<Component> _components = new List<Component>();
        private static readonly List<Component> _pendingStarts = new List<Component>();
        private static readonly List<Routine> _routines = new List<Routine>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static int _frame;

        /// <summary>Plays frames until Application.Quit(), the frame count or the time limit; true on Quit.</summary>
        public static bool Play(int frames = int.MaxValue, double seconds = double.MaxValue)
        {
            double start = _clock.Elapsed.TotalSeconds, last = start;
            for (int i = 0; i < frames && !Application.quitting && last - start < seconds; i++)
            {
                Thread.Sleep(16);
                Time.deltaTime = (float)(_clock.Elapsed.TotalSeconds - last);
                last = _clock.Elapsed.TotalSeconds;
                _frame++;
                foreach (Component component in _pendingStarts.ToArray())
                {
                    _pendingStarts.Remove(component);
                    Call(component, "Start");
                }
                foreach (Component component in _components.ToArray())
                {
                    Call(component, "Update");
                }
                foreach (Routine routine in _routines.ToArray())
                {
                    if (IsWaitOver(routine)) Step(routine);
                }
            }
            return Application.quitting;
        }

        /// <summary>Forgets every GameObject, coroutine and Quit, so that a new scene starts clean.</summary>
        public static void Clear()
        {
            _components.Clear();
            _pendingStarts.Clear();
            _routines.Clear();
            Application.quitting = false;
        }

        internal static void Add(Component component)
        {
            _components.Add(component);
            _pendingStarts.Add(component);
            Call(component, "Awake");
        }

        internal static void StartCoroutine(IEnumerator body)
        {
            Routine routine = new Routine { body = body };
            _routines.Add(routine);
            Step(routine);
        }

        private static void Step(Routine routine)
        {
            routine.frame = _frame;
            routine.since = _clock.Elapsed.TotalSeconds;
            if (!routine.body.MoveNext()) _routines.Remove(routine);
        }

        private static bool IsWaitOver(Routine routine)
        {
            switch (routine.body.Current)
            {
                // This waits on wall-clock time, while Unity's WaitForSeconds counts scaled game
                // time.
                case WaitForSeconds wait: return _clock.Elapsed.TotalSeconds - routine.since >= wait.seconds;
                case AsyncOperation operation: return operation.isDone;
                default: return _frame > routine.frame;
            }
        }

        private static void Call(Component component, string method)
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
        }
    }
}

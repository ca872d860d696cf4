// Stand-in for the Unity engine, which cannot be had here. It holds only the members that the
// plug-in, the game stand-in, the example and the tests call. AddComponent runs the component's
// Awake as the engine does; MonoBehaviour.ResumeCoroutines() is not Unity's: it plays one frame of
// the engine's loop, resuming every running coroutine once (the length of a wait is not modelled).
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform
    {
        public Transform parent { get; set; }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (awake != null)
                awake.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        // Runs the routine to its first yield, as the engine does, and keeps it for the next frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                running.Add(routine);
        }

        // The engine's frame loop: every running coroutine is resumed once; finished ones are dropped.
        public static void ResumeCoroutines()
        {
            foreach (IEnumerator routine in running.ToArray())
                if (!routine.MoveNext())
                    running.Remove(routine);
        }
    }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        public static float Range(float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }
    }
}

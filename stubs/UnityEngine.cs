// Stand-in for the Unity engine: objects, components and coroutines, with no scene, renderer or
// player loop. RunFrame is this stand-in's own: the host's part calls it for each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        // Calls OnDestroy at once: of the component, or of each component of a GameObject.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            else if (obj != null && !obj.destroyed) { obj.destroyed = true; Call(obj, "OnDestroy"); }
        }

        internal static object Call(object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return method == null ? null : method.Invoke(target, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        // Awake runs at once; a Start that returns IEnumerator runs as a coroutine.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            if (Call(component, "Start") is IEnumerator routine && component is MonoBehaviour behaviour) behaviour.StartCoroutine(routine);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> waiting = new List<(MonoBehaviour, IEnumerator)>();

        // Runs the coroutine up to its first yield; the rest waits for the frames.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) waiting.Add((this, routine));
        }

        // One frame: each waiting coroutine is advanced once; those of a destroyed behaviour end.
        public static void RunFrame()
        {
            var due = waiting.ToArray();
            waiting.Clear();
            foreach (var (owner, routine) in due) if (!owner.destroyed && routine.MoveNext()) waiting.Add((owner, routine));
        }
    }

    public class ScriptableObject : Object { }
}

// Stand-in for the game engine (objects, components, coroutines), written from the mod's call sites.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Equality here is plain reference equality, so a destroyed object is not == null, unlike
    /// Unity, where == null is true once an object is destroyed.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public override string ToString() => name;
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type)
        {
            foreach (var go in GameObject.All)
                if (go.activeSelf) foreach (var c in go.components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        /// <summary>
        /// Takes effect at once, stopping coroutines and calling OnDestroy during the call, whereas
        /// Unity puts off the destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go) { GameObject.All.Remove(go); foreach (var c in go.components.ToArray()) Destroy(c); }
            else if (obj is Component c)
            {
                c.gameObject?.components.Remove(c);
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); PlayerLoop.Call(mb, "OnDestroy"); }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; All.Add(this); }
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) foreach (var c in components) (c as MonoBehaviour)?.StopAllCoroutines();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs when a component is added; Unity would also call OnEnable here for
            // an enabled behaviour on an active object.
            if (c is MonoBehaviour mb) PlayerLoop.Call(mb, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject != null && gameObject.activeSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine ?? throw new ArgumentNullException(nameof(routine)));
            Coroutine.Running.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in Coroutine.Running) if (c.owner == this) c.done = true; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool done;
        internal readonly int startFrame = Time.frameCount;
        double m_until;
        Coroutine m_waitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { this.owner = owner; m_stack.Push(root); }

        internal void Step()
        {
            if (done || (m_waitFor != null && !m_waitFor.done) || PlayerLoop.Now + 1e-6 < m_until) return;
            m_waitFor = null;
            try
            {
                while (m_stack.Count > 0)
                {
                    var top = m_stack.Peek();
                    if (!top.MoveNext()) { m_stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case IEnumerator nested: m_stack.Push(nested); continue;
                        case WaitForSeconds w: m_until = PlayerLoop.Now + w.seconds; return;
                        case Coroutine c: m_waitFor = c; return;
                        default: return;
                    }
                }
            }
            catch (Exception e) { PlayerLoop.Report(e); }
            done = true;
        }
    }
}

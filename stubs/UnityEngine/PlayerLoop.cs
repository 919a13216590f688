// Stand-in for the game engine (frame runner), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static double Now;
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Now += deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.frameCount++;
            // The pass calls only Start and Update, in GameObject.All order; FixedUpdate and
            // LateUpdate are never called here, unlike Unity.
            foreach (var go in GameObject.All.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled)
                    {
                        if (!mb.started) { mb.started = true; Call(mb, "Start"); }
                        if (mb.isActiveAndEnabled) Call(mb, "Update");
                    }
            foreach (var c in Coroutine.Running.ToArray())
                if (c.startFrame != Time.frameCount && !(c.owner.destroyed || !c.owner.gameObject.activeSelf)) c.Step();
            Coroutine.Running.RemoveAll(c => c.done || c.owner.destroyed);
            UIElements.VisualElement.RunFrame(Now * 1000.0);
        }

        internal static void Call(object target, string name)
        {
            var t = target.GetType();
            if (!s_methods.TryGetValue((t, name), out var m))
            {
                for (var k = t; m == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(t, name)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        internal static void Report(Exception e) => Debug.LogError(e.ToString());
    }
}

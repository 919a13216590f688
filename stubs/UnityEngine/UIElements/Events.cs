// Stand-in for the game engine (pointer events, capture, manipulators), written from the mod's call sites.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public VisualElement currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector2 position { get; internal set; }
    }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { public int pointerId { get; internal set; } }

    public abstract class Manipulator
    {
        VisualElement m_target;
        public VisualElement target
        {
            get => m_target;
            set { if (m_target != null) UnregisterCallbacksFromTarget(); m_target = value; if (m_target != null) RegisterCallbacksOnTarget(); }
        }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }
    public abstract class PointerManipulator : Manipulator { }

    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, VisualElement> s_captures = new Dictionary<int, VisualElement>();
        internal static VisualElement Capturing(int pointerId) => s_captures.TryGetValue(pointerId, out var h) ? h : null;
        public static bool HasPointerCapture(this VisualElement handler, int pointerId) => handler != null && Capturing(pointerId) == handler;
        /// <summary>
        /// Sends no PointerCaptureEvent to the new holder, unlike Unity; only the release side
        /// raises an event, a PointerCaptureOutEvent.
        /// </summary>
        public static void CapturePointer(this VisualElement handler, int pointerId)
        {
            var old = Capturing(pointerId);
            if (old == handler) return;
            if (old != null) ReleasePointer(old, pointerId);
            s_captures[pointerId] = handler;
        }
        public static void ReleasePointer(this VisualElement handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId)) return;
            s_captures.Remove(pointerId);
            PointerInput.Send(new PointerCaptureOutEvent { pointerId = pointerId }, handler);
        }
        internal static List<int> HeldBy(VisualElement handler)
        {
            var ids = new List<int>();
            foreach (var kv in s_captures) if (kv.Value == handler) ids.Add(kv.Key);
            return ids;
        }
    }

    // Host side: a player's pointer reaching the UI. An event goes to the element holding the pointer's capture,
    // else to the given target, and bubbles up through enabled ancestors until propagation is stopped.
    public static class PointerInput
    {
        public static void Down(VisualElement target, Vector2 position, int button = 0, int pointerId = 0) =>
            Send(new PointerDownEvent { position = position, button = button, pointerId = pointerId }, PointerCaptureHelper.Capturing(pointerId) ?? target);
        public static void Move(VisualElement target, Vector2 position, int pointerId = 0) =>
            Send(new PointerMoveEvent { position = position, button = -1, pointerId = pointerId }, PointerCaptureHelper.Capturing(pointerId) ?? target);
        public static void Up(VisualElement target, Vector2 position, int button = 0, int pointerId = 0) =>
            Send(new PointerUpEvent { position = position, button = button, pointerId = pointerId }, PointerCaptureHelper.Capturing(pointerId) ?? target);
        public static void CaptureOut(VisualElement element)
        {
            var held = PointerCaptureHelper.HeldBy(element);
            foreach (var id in held) PointerCaptureHelper.ReleasePointer(element, id);
            if (held.Count == 0) Send(new PointerCaptureOutEvent(), element);
        }
        /// <summary>
        /// Only the bubble-up pass runs, starting at the target; Unity first runs a trickle-down
        /// pass from the root, and callbacks here have no way to register for it.
        /// </summary>
        internal static void Send(EventBase e, VisualElement to)
        {
            e.target = to;
            for (var el = to; el != null && !e.isPropagationStopped; el = el.parent)
                if (el.enabledInHierarchy) { e.currentTarget = el; el.Invoke(e); }
        }
    }
}

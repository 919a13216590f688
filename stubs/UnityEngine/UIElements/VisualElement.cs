// Stand-in for the game engine (UI elements, scheduler, plain vertical layout), written from the mod's call sites.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        public const float RowHeight = 20f;
        static readonly List<VisualElement> s_dirty = new List<VisualElement>();
        readonly List<VisualElement> m_children = new List<VisualElement>();
        readonly List<(Type type, Delegate orig, Action<EventBase> call)> m_callbacks = new List<(Type, Delegate, Action<EventBase>)>();

        public string name { get; set; }
        public string tooltip { get; set; }
        public ElementStyle style { get; } = new ElementStyle();
        public VisualElement parent { get; private set; }
        internal IPanel m_panelOfRoot;
        public IPanel panel => m_panelOfRoot ?? parent?.panel;
        public int childCount => m_children.Count;
        public VisualElement this[int index] => m_children[index];
        public VisualElement ElementAt(int index) => m_children[index];
        public int IndexOf(VisualElement element) => m_children.IndexOf(element);
        public IEnumerable<VisualElement> Children() => m_children.ToArray();

        public void Add(VisualElement child) { Detach(child); m_children.Add(child); child.parent = this; }
        public void Insert(int index, VisualElement child) { Detach(child); m_children.Insert(index, child); child.parent = this; }
        public void Remove(VisualElement child)
        {
            if (child == null || child.parent != this) throw new ArgumentException("The element is not a child of this element.");
            m_children.Remove(child); child.parent = null;
        }
        public void Clear() { foreach (var c in m_children) c.parent = null; m_children.Clear(); }
        public void RemoveFromHierarchy() => parent?.Remove(this);
        public bool Contains(VisualElement child) { for (var p = child?.parent; p != null; p = p.parent) if (p == this) return true; return false; }
        static void Detach(VisualElement child) => (child ?? throw new ArgumentNullException(nameof(child))).RemoveFromHierarchy();

        public bool visible { get => style.visibility.value != Visibility.Hidden; set => style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent?.enabledInHierarchy ?? true);
        public void SetEnabled(bool value) => enabledSelf = value;
        internal bool Shown => style.display.value != DisplayStyle.None && visible;
        internal bool ShownInHierarchy => Shown && (parent?.ShownInHierarchy ?? true);

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase<T>, new()
        {
            foreach (var c in m_callbacks) if (c.orig.Equals(callback)) return;
            m_callbacks.Add((typeof(T), callback, e => callback((T)e)));
        }
        public void UnregisterCallback<T>(EventCallback<T> callback) where T : EventBase<T>, new() =>
            m_callbacks.RemoveAll(c => c.type == typeof(T) && c.orig.Equals(callback));
        internal void Invoke(EventBase e)
        {
            foreach (var c in m_callbacks.ToArray())
                if (c.type == e.GetType()) c.call(e);
        }

        public IVisualElementScheduler schedule => new Scheduler(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() { if (!s_dirty.Contains(this)) s_dirty.Add(this); }

        // Layout: width from style width (percent of the parent's), else the parent's width; height from style height,
        // else the sum of the heights of the children in the flow, else RowHeight; never below a pixel minHeight.
        // Elements stack vertically; hidden, display:none and absolutely positioned ones take no space.
        public Rect contentRect => new Rect(0, 0, Px(style.width, parent?.LayoutWidth ?? 0) ?? 0, Px(style.height, 0) ?? 0);
        public Rect worldBound
        {
            get
            {
                float x = 0, y = 0;
                if (parent != null)
                {
                    var pb = parent.worldBound; x = pb.x; y = pb.y;
                    foreach (var s in parent.m_children) { if (s == this) break; if (s.InFlow) y += s.LayoutHeight; }
                }
                return new Rect(x, y, LayoutWidth, LayoutHeight);
            }
        }
        bool InFlow => Shown && style.position.value != Position.Absolute;
        float LayoutWidth => Px(style.width, parent?.LayoutWidth ?? 0) ?? parent?.LayoutWidth ?? 0;
        /// <summary>
        /// A percent height or minHeight counts as unset here, so height comes from the children or
        /// RowHeight and the minimum is 0, unlike Unity, which resolves percentages against the
        /// parent; flexDirection, flexGrow, margins, padding and borders play no part either,
        /// unlike Unity's flexbox layout.
        /// </summary>
        float LayoutHeight
        {
            get
            {
                float? h = style.height.value.unit == LengthUnit.Pixel ? Px(style.height, 0) : null;
                if (h == null) { float sum = 0; bool any = false; foreach (var c in m_children) if (c.InFlow) { sum += c.LayoutHeight; any = true; } h = any ? sum : RowHeight; }
                float min = style.minHeight.value.unit == LengthUnit.Pixel ? Px(style.minHeight, 0) ?? 0 : 0;
                return Math.Max(h.Value, min);
            }
        }
        static float? Px(StyleLength s, float basis) => !s.has ? null : s.value.unit == LengthUnit.Percent ? basis * s.value.value / 100f : s.value.value;

        internal static void RunFrame(double nowMs)
        {
            // An item runs only while its element is attached to a panel; it waits while detached.
            foreach (var i in ScheduledItem.Items.ToArray()) if (i.isActive && i.element.panel != null && i.Due(nowMs)) i.Run(nowMs);
            foreach (var e in s_dirty.ToArray())
            {
                // Needs no panel: a shown element that belongs to no panel is still repainted,
                // unlike Unity, which draws only elements in a panel; a hidden element stays
                // queued until it is shown again.
                if (!e.ShownInHierarchy) continue;
                s_dirty.Remove(e);
                if (e.generateVisualContent == null) continue;
                var ctx = new MeshGenerationContext(e);
                MeshGenerationContext.History.Add(ctx);
                try { e.generateVisualContent(ctx); } catch (Exception x) { PlayerLoop.Report(x); }
            }
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; }
    }

    public interface IPanel { VisualElement visualTree { get; } }
    // A panel the host makes for its UI root: the root and all its descendants are attached to it.
    public sealed class RuntimePanel : IPanel
    {
        public VisualElement visualTree { get; }
        public RuntimePanel(VisualElement root) { visualTree = root ?? throw new ArgumentNullException(nameof(root)); root.m_panelOfRoot = this; }
    }

    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action timerUpdateEvent); }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement m_element;
        internal Scheduler(VisualElement element) => m_element = element;
        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var i = new ScheduledItem(m_element, timerUpdateEvent ?? throw new ArgumentNullException(nameof(timerUpdateEvent)));
            i.Resume();
            return i;
        }
    }

    // Runs once at start + delay, then every interval (when one is set); times in milliseconds of frame time.
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> Items = new List<ScheduledItem>();
        readonly Action m_action;
        long m_delay, m_interval;
        double m_start = PlayerLoop.Now * 1000.0, m_last = -1;
        internal ScheduledItem(VisualElement element, Action action) { this.element = element; m_action = action; }
        public VisualElement element { get; }
        public bool isActive { get; private set; }
        public IVisualElementScheduledItem ExecuteLater(long delayMs) { m_delay = delayMs; m_start = PlayerLoop.Now * 1000.0; m_last = -1; Resume(); return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { m_interval = intervalMs; return this; }
        public void Pause() { isActive = false; Items.Remove(this); }
        public void Resume() { if (!isActive) Items.Add(this); isActive = true; }
        internal bool Due(double now) => m_last < 0 ? now >= m_start + m_delay : m_interval > 0 && now >= m_last + m_interval;
        internal void Run(double now)
        {
            m_last = now;
            if (m_interval <= 0) Pause();
            try { m_action(); } catch (Exception e) { PlayerLoop.Report(e); }
        }
    }
}

// Stand-in for the host game (UI toolkit: components, widgets, windows), written from the mod's call sites.
using System;
using System.Collections.Generic;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        public readonly float Value;
        public readonly bool IsPercent, IsAuto;
        public Px(float value) : this(value, false, false) { }
        Px(float value, bool isPercent, bool isAuto) { Value = value; IsPercent = isPercent; IsAuto = isAuto; }
        public static readonly Px Auto = new Px(0, false, true);
        public static Px Percent(float value) => new Px(value, true, false);
        public static implicit operator Px(Percent p) => Percent(p.ToFloat() * 100f);
        public StyleLength ToStyle() => IsAuto ? new StyleLength(StyleKeyword.Auto) : new StyleLength(new Length(Value, IsPercent ? LengthUnit.Percent : LengthUnit.Pixel));
        public override string ToString() => ToStyle().ToString();
    }

    public static class PxExtensions
    {
        public static Px pt(this int value) => new Px(value);
        public static Px Px(this float value) => new Px(value);
    }

    // A component owns one root element; its children are added to its content element (the root unless overridden).
    public class UiComponent
    {
        readonly List<UiComponent> m_children = new List<UiComponent>();
        public VisualElement RootElement { get; }
        public UiComponent Parent { get; private set; }
        public LocStrFormatted? TooltipText { get; internal set; }
        public ColorRgba? TextColor { get; internal set; }
        public UiComponent(VisualElement root = null) => RootElement = root ?? new VisualElement();
        protected virtual VisualElement ContentElement => RootElement;
        public int ChildrenCount => m_children.Count;
        public IEnumerable<UiComponent> AllChildren => m_children.ToArray();
        public bool IsVisible => RootElement.style.display.value != DisplayStyle.None;
        public bool IsEnabled => RootElement.enabledInHierarchy;

        public void Add(params UiComponent[] components) { foreach (var c in components) InsertAt(m_children.Count, c); }

        public void InsertAt(int index, UiComponent component, bool appendWhenUsedSize = true)
        {
            if (component == null) return;
            component.Parent?.Remove(component);
            if (index > m_children.Count && !appendWhenUsedSize) throw new ArgumentOutOfRangeException(nameof(index));
            index = Math.Clamp(index, 0, m_children.Count);
            var before = index < m_children.Count ? m_children[index].RootElement : null;
            m_children.Insert(index, component);
            component.Parent = this;
            if (before != null && before.parent == ContentElement) ContentElement.Insert(ContentElement.IndexOf(before), component.RootElement);
            else ContentElement.Add(component.RootElement);
        }

        public void Remove(UiComponent component)
        {
            if (component == null || !m_children.Remove(component)) return;
            component.Parent = null;
            component.RootElement.RemoveFromHierarchy();
        }

        public void Clear()
        {
            foreach (var c in m_children) c.Parent = null;
            m_children.Clear();
            ContentElement.Clear();
        }
    }

    public static class UiComponentExtensions
    {
        public static T Visible<T>(this T c, bool visible) where T : UiComponent { c.RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None; return c; }
        public static T Tooltip<T>(this T c, LocStrFormatted text) where T : UiComponent { c.TooltipText = text; c.RootElement.tooltip = text.Value; return c; }
        public static T Width<T>(this T c, Px v) where T : UiComponent { c.RootElement.style.width = v.ToStyle(); return c; }
        public static T Height<T>(this T c, Px v) where T : UiComponent { c.RootElement.style.height = v.ToStyle(); return c; }
        public static T MinWidth<T>(this T c, Px v) where T : UiComponent { c.RootElement.style.minWidth = v.ToStyle(); return c; }
        public static T MinHeight<T>(this T c, Px v) where T : UiComponent { c.RootElement.style.minHeight = v.ToStyle(); return c; }
        public static T MaxWidth<T>(this T c, Px v) where T : UiComponent { c.RootElement.style.maxWidth = v.ToStyle(); return c; }
        public static T MarginLeft<T>(this T c, Px v) where T : UiComponent { c.RootElement.style.marginLeft = v.ToStyle(); return c; }
        public static T AlignItemsCenter<T>(this T c) where T : UiComponent { c.RootElement.style.alignItems = Align.Center; return c; }
        public static T AlignItemsStretch<T>(this T c) where T : UiComponent { c.RootElement.style.alignItems = Align.Stretch; return c; }
        public static T Color<T>(this T c, ColorRgba color) where T : UiComponent
        {
            c.TextColor = color;
            c.RootElement.style.color = new UnityEngine.Color(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            return c;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public class Column : UiComponent
    {
        public Px Spacing { get; }
        public Column(Px spacing = default) : this(spacing, FlexDirection.Column) { }
        protected Column(Px spacing, FlexDirection direction, VisualElement root = null) : base(root) { Spacing = spacing; RootElement.style.flexDirection = direction; }
    }

    public class Row : Column { public Row(Px spacing = default) : base(spacing, FlexDirection.Row) { } }

    /// <summary>
    /// No scrollbar or scrolling exists in this stub. Children go into an inner element, and the
    /// root's hidden overflow only clips whatever does not fit.
    /// </summary>
    public class ScrollColumn : Column
    {
        readonly VisualElement m_content = new VisualElement { name = "scroll-content" };
        public ScrollColumn(Px spacing = default) : base(spacing) { RootElement.style.overflow = Overflow.Hidden; RootElement.Add(m_content); }
        protected override VisualElement ContentElement => m_content;
    }

    public class Label : UiComponent
    {
        LocStrFormatted m_text;
        public Label(LocStrFormatted text = default) : base(new TextElement()) => Value(text);
        public Label Value(LocStrFormatted text) { m_text = text; ((TextElement)RootElement).text = text.Value ?? ""; return this; }
        public LocStrFormatted GetText() => m_text;
    }

    public class Title : Label { public Title(LocStrFormatted text = default) : base(text) => RootElement.style.unityFontStyleAndWeight = UnityEngine.FontStyle.Bold; }

    public class Icon : UiComponent
    {
        public string Path { get; }
        // Full path of the asset file, or null when the assets database does not know the path.
        public string AssetFile { get; }
        /// <summary>
        /// No image is loaded or drawn. The icon only keeps its path and, when the assets database
        /// resolves it, the file path.
        /// </summary>
        public Icon(string path)
        {
            Path = path;
            if (AssetsDb.Current != null && AssetsDb.Current.TryGetAssetPath(path, out var file)) AssetFile = file;
        }
    }

    public sealed class Button
    {
        public static readonly Button General = new Button("General"), ToggleGroup = new Button("ToggleGroup");
        public string Name { get; }
        Button(string name) => Name = name;
        public override string ToString() => Name;
    }

    public abstract class ButtonBase : UiComponent
    {
        readonly Action m_onClick;
        protected ButtonBase(Action onClick, VisualElement root = null) : base(root) => m_onClick = onClick;
        // What a player's click does: nothing while the button or one of its parents is disabled.
        internal bool Click()
        {
            if (!IsEnabled) return false;
            m_onClick?.Invoke();
            return true;
        }
    }

    public class ButtonText : ButtonBase
    {
        public Button Style { get; }
        public bool IsSelected { get; private set; }
        public string Text => ((TextElement)RootElement).text;
        public ButtonText(Button style, LocStrFormatted text, Action onClick = null) : base(onClick, new TextElement { text = text.Value ?? "" }) => Style = style;
        /// <summary>
        /// Only the flag changes. Being selected gives the button no different look in this stub.
        /// </summary>
        public ButtonText Selected(bool selected) { IsSelected = selected; return this; }
    }

    public class ButtonIconGlow : ButtonBase
    {
        public Icon Icon { get; }
        public ButtonIconGlow(string iconPath, Action onClick) : base(onClick) => Add(Icon = new Icon(iconPath));
    }

    /// <summary>
    /// There is no clickable control. The state changes only through Value and SetByPlayer, and
    /// only SetByPlayer calls the callbacks.
    /// </summary>
    public class Toggle : UiComponent
    {
        Action<bool> m_onChanged;
        public bool IsSwitch { get; }
        public bool IsOn { get; private set; }
        public Toggle(bool isSwitch = false) => IsSwitch = isSwitch;
        public Toggle Value(bool value) { IsOn = value; return this; }
        public Toggle OnValueChanged(Action<bool> onChanged) { m_onChanged += onChanged; return this; }
        internal void SetByPlayer(bool value) { if (value == IsOn) return; IsOn = value; m_onChanged?.Invoke(value); }
    }

    /// <summary>
    /// There is no draggable track, only two labels. Moves by a player arrive only through
    /// SetByPlayer.
    /// </summary>
    public class Slider : UiComponent
    {
        readonly Label m_label = new Label(), m_valueLabel = new Label();
        Func<Percent, LocStrFormatted> m_formatter;
        Action<float, float> m_onChanged;
        public float Min { get; private set; }
        public float Max { get; private set; } = 1f;
        public float CurrentValue { get; private set; }
        // The text shown next to the slider: the value formatter's text for the current position.
        public string DisplayedValue => m_valueLabel.GetText().Value;
        public string LabelText => m_label.GetText().Value;

        public Slider() { RootElement.style.flexDirection = FlexDirection.Row; Add(m_label, m_valueLabel); refresh(); }
        public Slider Range(float min, float max) { Min = min; Max = max; return Value(CurrentValue); }
        public Slider Label(LocStrFormatted text) { m_label.Value(text); return this; }
        public Slider LabelWidth(Px width) { m_label.Width(width); return this; }
        public Slider ValueFormatter(Func<Percent, LocStrFormatted> formatter) { m_formatter = formatter; refresh(); return this; }
        public Slider Value(float value) { CurrentValue = Math.Clamp(value, Min, Math.Max(Min, Max)); refresh(); return this; }
        public Slider OnValueChanged(Action<float, float> onChanged) { m_onChanged += onChanged; return this; }
        public Percent Position => Percent.FromFloat(Max > Min ? (CurrentValue - Min) / (Max - Min) : 0f);

        void refresh() => m_valueLabel.Value(m_formatter != null ? m_formatter(Position) : new LocStrFormatted(CurrentValue.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        internal void SetByPlayer(float value)
        {
            float old = CurrentValue;
            Value(value);
            if (old != CurrentValue) m_onChanged?.Invoke(old, CurrentValue);
        }
    }

    /// <summary>
    /// The root is a plain text element, not an editable box. The placeholder is stored but never
    /// shown.
    /// </summary>
    public class TextField : UiComponent
    {
        Action<string> m_onChanged, m_onSubmitted;
        public string PlaceholderText { get; private set; }
        public TextField() : base(new TextElement { text = "" }) { }
        public TextField Placeholder(LocStrFormatted text) { PlaceholderText = text.Value; return this; }
        public TextField Value(LocStrFormatted text) => Text(text.Value);
        public TextField Text(string text) { ((TextElement)RootElement).text = text ?? ""; return this; }
        public string GetText() => ((TextElement)RootElement).text;
        // onlyOnSubmit: the callback runs when the player finishes editing rather than on every change.
        public TextField OnValueChanged(Action<string> onChanged, bool onlyOnSubmit = false)
        {
            if (onlyOnSubmit) m_onSubmitted += onChanged; else m_onChanged += onChanged;
            return this;
        }
        internal void TypeByPlayer(string text)
        {
            if (!IsEnabled) return;
            bool changed = GetText() != (text ?? "");
            Text(text);
            if (changed) m_onChanged?.Invoke(GetText());
            m_onSubmitted?.Invoke(GetText());
        }
    }

    /// <summary>
    /// No list of options ever opens. The factory is called only to build the view of the selected
    /// option, with isSelectedView set to true.
    /// </summary>
    public class Dropdown<T> : UiComponent
    {
        public delegate UiComponent OptionFactory(T value, int index, bool isSelectedView);
        readonly OptionFactory m_factory;
        readonly List<T> m_options = new List<T>();
        readonly Label m_label = new Label();
        readonly Row m_selectedView = new Row();
        Action<T, int> m_onChanged;
        public int SelectedIndex { get; private set; } = -1;
        public T SelectedValue => SelectedIndex >= 0 ? m_options[SelectedIndex] : default;
        public IReadOnlyList<T> Options => m_options;
        public string LabelText => m_label.GetText().Value;
        // The option view the factory built for the selected value.
        public UiComponent SelectedView { get; private set; }

        public Dropdown(OptionFactory optionFactory)
        {
            m_factory = optionFactory;
            RootElement.style.flexDirection = FlexDirection.Row;
            Add(m_label, m_selectedView);
        }
        public Dropdown<T> SetOptions(IEnumerable<T> options) { m_options.Clear(); m_options.AddRange(options); select(-1); return this; }
        public Dropdown<T> Label(LocStrFormatted text) { m_label.Value(text); return this; }
        public Dropdown<T> LabelWidth(Px width) { m_label.Width(width); return this; }
        public Dropdown<T> OnValueChanged(Action<T, int> onChanged) { m_onChanged += onChanged; return this; }
        public Dropdown<T> SetValue(T value, bool notify = false)
        {
            int i = m_options.IndexOf(value);
            if (i < 0) return this;
            bool changed = i != SelectedIndex;
            select(i);
            if (notify && changed) m_onChanged?.Invoke(value, i);
            return this;
        }
        // A player picks an option: only options of the list can be picked, and only while enabled.
        internal bool Pick(T value) { if (!IsEnabled || !m_options.Contains(value)) return false; SetValue(value, true); return true; }

        void select(int index)
        {
            SelectedIndex = index;
            m_selectedView.Clear();
            SelectedView = index >= 0 && m_factory != null ? m_factory(m_options[index], index, true) : null;
            m_selectedView.Add(SelectedView);
        }
    }

    public sealed class Tab
    {
        public LocStrFormatted Title { get; internal set; }
        public UiComponent Content { get; internal set; }
        public string IconPath { get; internal set; }
        public LocStrFormatted? Tooltip { get; internal set; }
        public bool Enabled { get; internal set; }
        public ButtonText Button { get; internal set; }
        public Icon Icon { get; internal set; }
    }

    public class TabContainer : Column
    {
        readonly Row m_header = new Row();
        readonly Column m_body = new Column();
        readonly List<Tab> m_tabs = new List<Tab>();
        public IReadOnlyList<Tab> Tabs => m_tabs;
        public Tab SelectedTab { get; private set; }
        public TabContainer() { Add(m_header, m_body); }

        public Tab AddTab(LocStrFormatted title, UiComponent content, string iconPath = null, LocStrFormatted? tooltip = null, bool selected = false, bool enabled = true, int? insertAtIndex = null)
        {
            var tab = new Tab { Title = title, Content = content, IconPath = iconPath, Tooltip = tooltip, Enabled = enabled };
            tab.Button = new ButtonText(Library.Button.ToggleGroup, title, () => SelectTab(tab));
            if (!enabled) tab.Button.RootElement.SetEnabled(false);
            var item = new Row();
            if (iconPath != null) item.Add(tab.Icon = new Icon(iconPath));
            item.Add(tab.Button);
            int index = Math.Clamp(insertAtIndex ?? m_tabs.Count, 0, m_tabs.Count);
            m_tabs.Insert(index, tab);
            m_header.InsertAt(index, item);
            m_body.InsertAt(index, content);
            content.Visible(false);
            if (selected || SelectedTab == null) SelectTab(tab);
            return tab;
        }

        public void SelectTab(int index) => SelectTab(m_tabs[index]);
        public void SelectTab(Tab tab)
        {
            if (!tab.Enabled || !m_tabs.Contains(tab)) return;
            SelectedTab = tab;
            foreach (var t in m_tabs) { t.Content.Visible(t == tab); t.Button.Selected(t == tab); }
        }
    }

    // A window shows in the UI root; one that can close with Escape registers as a root escape handler while open.
    public class Window : UiComponent, IRootEscapeHandler
    {
        readonly UiComponent m_frameShadow;
        readonly Label m_titleLabel;
        public Column Body { get; }
        public LocStrFormatted WindowTitle { get; }
        public bool CanCloseWithEscape { get; }
        public bool IsOpen { get; private set; }
        public bool IsMovable { get; private set; }
        public UiRoot Root { get; private set; }
        public event Action<Window> OnCloseStart;

        public Window(LocStrFormatted title, bool canCloseWithEscape = true)
        {
            WindowTitle = title;
            CanCloseWithEscape = canCloseWithEscape;
            m_frameShadow = new Column();
            m_frameShadow.Add(m_titleLabel = new Title(title), Body = new Column());
            Add(m_frameShadow);
        }

        public Window WindowSize(Px width, Px height) { RootElement.style.width = width.ToStyle(); RootElement.style.height = height.ToStyle(); return this; }
        /// <summary>
        /// Only the flag is set. The window cannot be dragged in this stub.
        /// </summary>
        public void MakeMovable() => IsMovable = true;

        public void Open(UiRoot root)
        {
            if (IsOpen) return;
            Root = root ?? throw new ArgumentNullException(nameof(root));
            IsOpen = true;
            root.Show(this);
            if (CanCloseWithEscape) root.EscapeManager?.AddRootEscapeHandler(this);
        }

        public void Close()
        {
            if (!IsOpen) return;
            OnCloseStart?.Invoke(this);
            IsOpen = false;
            if (CanCloseWithEscape) Root.EscapeManager?.ClearRootEscapeHandler(this);
            Root.Hide(this);
        }

        // The stand-in has no fade animation, so both closes are the same.
        public void CloseNoFade() => Close();

        public virtual bool OnEscape()
        {
            if (!IsOpen) return false;
            Close();
            return true;
        }
    }
}

namespace Mafi.Unity.UiToolkit
{
    using Mafi.Unity.UiToolkit.Library;

    // The root of the host's UI: the HUD and the open windows live under its element, the root of the UI panel.
    public class UiRoot
    {
        readonly List<Window> m_openWindows = new List<Window>();
        public VisualElement RootElement { get; } = new RuntimePanel(new VisualElement { name = "ui-root" }).visualTree;
        public IRootEscapeManager EscapeManager { get; }
        public IReadOnlyList<Window> OpenWindows => m_openWindows;
        public UiRoot(IRootEscapeManager escapeManager) => EscapeManager = escapeManager;

        internal void Show(Window window) { m_openWindows.Add(window); RootElement.Add(window.RootElement); }
        internal void Hide(Window window) { m_openWindows.Remove(window); window.RootElement.RemoveFromHierarchy(); }
        public void AddComponent(UiComponent component) => RootElement.Add(component.RootElement);
        public void CloseAllWindows() { for (int i = m_openWindows.Count - 1; i >= 0; i--) if (i < m_openWindows.Count) m_openWindows[i].CloseNoFade(); }
    }
}

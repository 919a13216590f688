// Stand-in for the host game (panels, product picker, pan-and-zoom, HUD, inspectors), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.Ui.Library
{
    public class Panel : Column { public Panel(params UiComponent[] components) => Add(components); }
    public class PanelRow : Row { public PanelRow(params UiComponent[] components) => Add(components); }

    // A panel with a title row above a body; added components go into the body.
    public class PanelWithHeader : UiComponent
    {
        readonly Label m_title = new Label();
        readonly Column m_body = new Column();
        public PanelWithHeader(params UiComponent[] components)
        {
            RootElement.Add(m_title.RootElement);
            RootElement.Add(m_body.RootElement);
            Add(components);
        }
        protected override VisualElement ContentElement => m_body.RootElement;
        public PanelWithHeader Title(LocStrFormatted title) { m_title.Value(title); return this; }
        public PanelWithHeader TitleTooltip(LocStrFormatted tooltip) { m_title.Tooltip(tooltip); return this; }
        public LocStrFormatted? TitleTooltipText => m_title.TooltipText;
    }

    public class SingleProductPickerUi : UiComponent
    {
        readonly Func<IEnumerable<ProductProto>> m_products;
        readonly Action<ProductProto> m_onSelected;
        readonly Func<Option<ProductProto>> m_selected;
        readonly Action m_onClear;
        readonly Label m_selectedLabel = new Label();
        public bool AllowClear { get; }

        /// <summary>
        /// The showFilter argument is ignored. This picker shows only a label with the selected
        /// product's name, with no product list or filter to choose from. Picks arrive only through
        /// Pick.
        /// </summary>
        public SingleProductPickerUi(Func<IEnumerable<ProductProto>> products, Action<ProductProto> onSelected, Func<Option<ProductProto>> selected,
            Action onClear, LocStrFormatted tooltip, bool showFilter, bool allowClear)
        {
            m_products = products; m_onSelected = onSelected; m_selected = selected; m_onClear = onClear;
            AllowClear = allowClear;
            this.Tooltip(tooltip);
            Add(m_selectedLabel);
            refresh();
        }

        public IReadOnlyList<ProductProto> AvailableProducts => (m_products?.Invoke() ?? Enumerable.Empty<ProductProto>()).ToList();

        // A player picks a product from the offered list, or clears the pick with null when clearing is allowed.
        internal bool Pick(ProductProto product)
        {
            if (!IsEnabled) return false;
            if (product == null)
            {
                if (!AllowClear) return false;
                m_onClear?.Invoke();
            }
            else
            {
                if (!AvailableProducts.Contains(product)) return false;
                m_onSelected?.Invoke(product);
            }
            refresh();
            return true;
        }

        void refresh()
        {
            var sel = m_selected != null ? m_selected() : Option<ProductProto>.None;
            m_selectedLabel.Value(new LocStrFormatted(sel.HasValue ? sel.Value.Strings.Name.TranslatedString : ""));
        }
    }

    // Zoom state of a view; zoom stays within [minZoom, maxZoom].
    public class PanAndZoom
    {
        public VisualElement Content { get; }
        public float MinZoom { get; }
        public float MaxZoom { get; }
        public float Zoom { get; private set; }

        /// <summary>
        /// The viewport argument is ignored and nothing pans. Only a zoom value is kept, clamped on
        /// every set; with the world map's 0.5 to 1.5 range, a request for 3 gives 1.5.
        /// </summary>
        public PanAndZoom(VisualElement viewport, VisualElement content, float minZoom, float maxZoom, float defaultZoom)
        {
            Content = content; MinZoom = minZoom; MaxZoom = maxZoom;
            SetZoom(defaultZoom);
        }

        public void SetZoom(float zoom) => Zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
    }

    public class WorldMapView : UiComponent
    {
        readonly UiComponent m_map = new UiComponent();
        public PanAndZoom PanAndZoom { get; }
        public WorldMapView()
        {
            Add(m_map);
            PanAndZoom = new PanAndZoom(RootElement, m_map.RootElement, 0.5f, 1.5f, 1.0f);
        }
    }
}

namespace Mafi.Unity.Ui.Hud
{
    // The HUD: calendar controls with the game-speed buttons.
    public class HudController
    {
        readonly UiComponent m_calendarControls;
        readonly List<ButtonIconGlow> m_speedButtons = new List<ButtonIconGlow>();
        public Column Root { get; } = new Column();
        public int GameSpeed { get; private set; } = 1;

        /// <summary>
        /// Each speed button only records its index, 0 to 3, in GameSpeed. Pressing one does not
        /// change how fast the game runs.
        /// </summary>
        public HudController()
        {
            var speeds = new Row();
            string[] icons = { "Pause", "Play", "Fast", "Fastest" };
            for (int i = 0; i < icons.Length; i++)
            {
                int speed = i;
                var b = new ButtonIconGlow("Assets/Unity/UserInterface/General/" + icons[i] + ".svg", () => GameSpeed = speed);
                m_speedButtons.Add(b);
                speeds.Add(b);
            }
            var controls = new Column();
            controls.Add(speeds);
            m_calendarControls = controls;
            Root.Add(controls);
        }

        public IReadOnlyList<ButtonIconGlow> SpeedButtons => m_speedButtons;
        public void Show(UiRoot root) => root.AddComponent(Root);
        public void Hide() => Root.RootElement.RemoveFromHierarchy();
    }
}

namespace Mafi.Unity.Ui.Inspectors
{
    // A window showing one entity; the host reuses it for every entity of its kind.
    public abstract class EntityInspector : Window
    {
        public IEntity Entity { get; private set; }
        protected EntityInspector(LocStrFormatted title) : base(title, true) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PanelWithHeader AddPanelWithHeader(params UiComponent[] components) { var p = new PanelWithHeader(components); Body.Add(p); return p; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PanelRow AddPanelRow(params UiComponent[] components) { var p = new PanelRow(components); Body.Add(p); return p; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected Panel AddPanel(params UiComponent[] components) { var p = new Panel(components); Body.Add(p); return p; }

        public void ShowEntity(IEntity entity, UiRoot root)
        {
            Entity = entity;
            Open(root);
            OnActivated();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnActivated() { }
    }

    public class ShipyardInspector : EntityInspector
    {
        readonly Column m_cargo = new Column();

        public ShipyardInspector() : base(new LocStrFormatted("Shipyard"))
        {
            WindowSize(new Px(700f), Px.Auto);
            AddPanelWithHeader(m_cargo).Title(Tr.CargoTitle.AsFormatted).TitleTooltip(Tr.ShipyardCargo__Tooltip.AsFormatted);
            AddPanelRow(new Label(new LocStrFormatted("Fuel for ship")));
            // This button gets no click action, so clicking it does nothing here.
            AddPanel(new ButtonText(Button.General, new LocStrFormatted("Ship designer")));
        }

        public Shipyard Shipyard => Entity as Shipyard;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated()
        {
            m_cargo.Clear();
            if (Shipyard == null) return;
            foreach (var b in Shipyard.Cargo)
                m_cargo.Add(new Label(new LocStrFormatted(b.Product.Strings.Name.TranslatedString + ": " + b.Quantity)));
        }
    }
}

/*
 * Extends the game's shipyard inspector through Harmony postfixes so that, on the trade shipyard
 * prototype only, it shows three extra panels: one for loading trade cargo, one for trade timing
 * and one for an animated ship voyage. Apply finds the inspector type by reflection and patches
 * its constructors, its panel-adding methods, OnActivated and Shipyard.CanBePrimary. The
 * constructor postfix builds the extra panels and one InspectorState per inspector, and the
 * panel-adding postfixes record every panel the inspector creates. OnActivated uses those records
 * to show or hide panels, move the Cargo panel and resize the window for the selected shipyard. A
 * one-second UI schedule refreshes the live text, the status grid and the hidden rows, with all
 * per-inspector data kept in static dictionaries keyed by the inspector object and emptied only by
 * ClearStatesForReset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using HarmonyLib;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = Mafi.Unity.UiToolkit.Library.TextField;
using Column = Mafi.Unity.UiToolkit.Library.Column;
using Row = Mafi.Unity.UiToolkit.Library.Row;
using Icon = Mafi.Unity.UiToolkit.Library.Icon;
using Window = Mafi.Unity.UiToolkit.Library.Window;
using VisualElement = UnityEngine.UIElements.VisualElement;
using TextElement = UnityEngine.UIElements.TextElement;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Adds Trade Cargo Loader, Trade Status and Ship Voyage panels to the shipyard
    /// inspector for the registered Trade Shipyard prototype. Other shipyards stay unchanged.
    /// </summary>
    public static class HomeShipyardTradeInspectorPatch
    {
        /// <summary>
        /// Set when Apply reaches its end, or when it stops early because the inspector type or its
        /// members are missing, so later calls return at once. It stays false if Apply throws, so a
        /// later call tries again.
        /// </summary>
        private static bool s_applied;
        /// <summary>
        /// Harmony instance that owns every patch made here, registered under its own id rather
        /// than the parent instance passed to Apply.
        /// </summary>
        private static Harmony s_persistent;
        /// <summary>
        /// The game's ShipyardInspector type, found by short name. While it is null the capture
        /// postfixes ignore every call.
        /// </summary>
        private static Type s_inspectorType;
        /// <summary>
        /// The AddPanelWithHeader overload that takes a UiComponent array, invoked directly by
        /// AddCustomPanel to build the trade panels.
        /// </summary>
        private static System.Reflection.MethodInfo s_addPanelMethod;
        /// <summary>
        /// Entity property of the inspector, read on activation, on each click and on each refresh
        /// tick to get the shipyard being shown.
        /// </summary>
        private static PropertyInfo s_entityProp;
        /// <summary>
        /// Lazily filled by ApplyWindowSize with the Window's private m_frameShadow field.
        /// </summary>
        private static System.Reflection.FieldInfo s_frameShadowField;

        /// <summary>
        /// Read by CanBePrimaryPostfix: while false, the trade shipyard never becomes primary; when
        /// true, the game's own answer goes through unchanged.
        /// </summary>
        public static bool s_allowPrimaryOverride = false;

        public static void Apply(Harmony parent)
        {
            // Once a run has finished or given up, repeated calls do nothing.
            if (s_applied) return;
            // Created anew on each call until a run completes, so patches from an earlier failed
            // run stay under an older instance.
            s_persistent = new Harmony("com.worldgen-plus-plus.shipyard-persistent");

            try
            {
                // CanBePrimary override
                var canBePrim = typeof(Mafi.Core.Buildings.Shipyard.Shipyard)
                    .GetMethod("CanBePrimary", BindingFlags.Public | BindingFlags.Instance);
                // If the method is absent, this step is skipped without stopping the inspector
                // patches below.
                if (canBePrim != null)
                {
                    // The postfix sees the game's result and can only narrow it.
                    s_persistent.Patch(canBePrim,
                        postfix: new HarmonyMethod(typeof(HomeShipyardTradeInspectorPatch),
                                                  nameof(CanBePrimaryPostfix)));
                }

                // Find ShipyardInspector in Unity assembly
                foreach (var t in typeof(PanelWithHeader).Assembly.GetTypes())
                {
                    // Takes the first type whose short name matches, from the assembly that holds
                    // PanelWithHeader; the namespace is not checked.
                    if (t.Name == "ShipyardInspector") { s_inspectorType = t; break; }
                }
                if (s_inspectorType == null)
                {
                    UnityEngine.Debug.Log("[WG++] HomeShipyardTradeInspectorPatch: ShipyardInspector type not found");
                    // Marked as applied so later calls don't repeat the assembly scan; only the
                    // CanBePrimary patch exists in this case.
                    s_applied = true;
                    return;
                }

                // Walks up the base types because Entity may be declared on an ancestor; the loop
                // stops at the first type that exposes it.
                Type searchTypeEnt = s_inspectorType;
                while (searchTypeEnt != null && s_entityProp == null)
                {
                    s_entityProp = searchTypeEnt.GetProperty("Entity",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    searchTypeEnt = searchTypeEnt.BaseType;
                }

                // Same walk, for the overload whose single parameter is UiComponent[]; other
                // overloads are not matched here.
                Type searchTypeAdd = s_inspectorType;
                while (searchTypeAdd != null && s_addPanelMethod == null)
                {
                    s_addPanelMethod = searchTypeAdd.GetMethod("AddPanelWithHeader",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new[] { typeof(UiComponent[]) }, null);
                    searchTypeAdd = searchTypeAdd.BaseType;
                }

                // Both members are required: without Entity the trade check can't be made, and
                // without AddPanelWithHeader no custom panel can be built.
                if (s_entityProp == null || s_addPanelMethod == null)
                {
                    UnityEngine.Debug.Log("[WG++] HomeShipyardTradeInspectorPatch: Entity prop or AddPanelWithHeader not found");
                    s_applied = true;
                    return;
                }

                // Patch the ShipyardInspector constructor(s) to add our panel after base init
                foreach (var ctor in s_inspectorType.GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Each constructor gets its own try, so one failing patch doesn't stop the
                    // rest from being patched.
                    try
                    {
                        // Postfix goes on every constructor, so whichever one the game uses ends
                        // with the custom panels built.
                        s_persistent.Patch(ctor,
                            postfix: new HarmonyMethod(typeof(HomeShipyardTradeInspectorPatch),
                                                      nameof(CtorPostfix)));
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.Log("[WG++] ShipyardInspector ctor patch EXCEPTION: "
                            + ex.Message);
                    }
                }

                // Patch all AddPanelWithHeader overrides to capture panel references,
                // used for visibility toggling and reordering.
                var ancestors = new List<Type>();
                // Collects the inspector type and every ancestor up to object, so methods declared
                // on base classes are patched too.
                for (Type a = s_inspectorType; a != null; a = a.BaseType) ancestors.Add(a);
                foreach (var ancestor in ancestors)
                {
                    // DeclaredOnly lists each override only on the type that declares it, so each
                    // method body is patched once.
                    foreach (var m in ancestor.GetMethods(
                        BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != "AddPanelWithHeader") continue;
                        // Only overloads that return PanelWithHeader are patched, matching the
                        // __result type of AddPanelPostfix.
                        if (m.ReturnType != typeof(PanelWithHeader)) continue;
                        try
                        {
                            s_persistent.Patch(m,
                                postfix: new HarmonyMethod(typeof(HomeShipyardTradeInspectorPatch),
                                                          nameof(AddPanelPostfix)));
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.Log("[WG++] AddPanelWithHeader patch EXCEPTION: "
                                + ex.Message);
                        }
                    }

                    // Also capture AddPanelRow() and AddPanel() results — the game uses these
                    // for row-style panels (like the "Fuel for ship" SelectableProductDepotPanelAdderRow)
                    // and Default-style panels (like the "Ship designer" link). Store as
                    // UiComponent so captured rows can also be hidden via $display.
                    foreach (var m in ancestor.GetMethods(
                        BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Names are compared as short names only. Any method with these names
                        // whose return type is named PanelRow or Panel gets the object-typed
                        // postfix.
                        if (m.Name != "AddPanelRow" && m.Name != "AddPanel") continue;
                        Type rt = m.ReturnType;
                        if (rt.Name != "PanelRow" && rt.Name != "Panel") continue;
                        try
                        {
                            s_persistent.Patch(m,
                                postfix: new HarmonyMethod(typeof(HomeShipyardTradeInspectorPatch),
                                                          nameof(AnyPanelPostfix)));
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.Log("[WG++] AddPanel/Row patch EXCEPTION: "
                                + ex.Message);
                        }
                    }
                }

                // Patch OnActivated on the first type in the hierarchy that declares it
                var bindingFlags = BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                // Stops at the most derived type that declares OnActivated. The break runs only
                // after a successful patch, so if that patch throws, the search goes on to the
                // base types.
                for (Type typeToSearch = s_inspectorType; typeToSearch != null; typeToSearch = typeToSearch.BaseType)
                {
                    var onAct = typeToSearch.GetMethod("OnActivated", bindingFlags);
                    if (onAct != null)
                    {
                        try
                        {
                            s_persistent.Patch(onAct,
                                postfix: new HarmonyMethod(typeof(HomeShipyardTradeInspectorPatch),
                                                          nameof(OnActivatedPostfix)));
                            break;
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.Log("[WG++] ShipyardInspector OnActivated patch EXCEPTION: "
                                + ex.Message);
                        }
                    }
                }

                // Reached only when every lookup succeeded. Patch failures logged above still
                // count as applied.
                s_applied = true;
            }
            catch (Exception ex)
            {
                // Any other failure leaves s_applied false, so Apply may be called again.
                UnityEngine.Debug.Log("[WG++] HomeShipyardTradeInspectorPatch.Apply EXCEPTION: " + ex.Message);
            }
        }

        // Clear per-inspector UI state on game reset so the static maps don't keep
        // pointing at elements and panels from the prior session.
        public static void ClearStatesForReset()
        {
            try
            {
                // All four inspector-keyed maps are cleared together. Afterwards the refresh
                // methods and OnActivatedPostfix find no state for an old inspector and return
                // early.
                s_states.Clear();
                s_capturedPanels.Clear();
                s_capturedAnyPanels.Clear();
                s_hiddenShipPanels.Clear();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] ClearStatesForReset EXCEPTION: " + ex.Message);
            }
        }

        // When CanBePrimary returns true for our shipyard, block it unless the player
        // explicitly opts in via the toggle (s_allowPrimaryOverride). Default: false.
        public static void CanBePrimaryPostfix(Mafi.Core.Buildings.Shipyard.Shipyard __instance, ref bool __result)
        {
            try
            {
                // The postfix only ever turns true into false; a false result from the game is
                // left as it is.
                if (!__result) return;
                if (__instance == null || __instance.Prototype == null) return;
                // Other shipyard prototypes keep the game's answer.
                if (__instance.Prototype.Id != HomeShipyardTradeData.HomeShipyardTradeId) return;
                if (s_allowPrimaryOverride) return;
                __result = false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] CanBePrimaryPostfix EXCEPTION: " + ex.Message);
            }
        }

        // ----- Instance-keyed state -----
        // Static dictionaries map each inspector instance to its state, created at
        // window construction time, so multiple shipyard windows can coexist.

        private class InspectorState
        {
            /// <summary>
            /// Trade Cargo Loader panel; OnActivatedPostfix does nothing for an inspector whose
            /// CustomPanel is null.
            /// </summary>
            public PanelWithHeader CustomPanel;
            public PanelWithHeader HubPanel;
            public PanelWithHeader VoyagePanel;
            public PanelWithHeader CargoPanel;   // captured game "Cargo" panel; null until found per-inspector
            /// <summary>
            /// Stays -1 until the first move on a trade shipyard, and the restore step runs only
            /// when it is 0 or more.
            /// </summary>
            public int CargoIndex = -1;          // Cargo's place before it was moved below Voyage
            public SingleProductPickerUi ProductPicker;
            public TextField QuantityField;
            public Label StatusLabel;
            public Label HubTimerLabel;
            public Label HubOtherHomeLabel;
            public Label HubLastShippedLabel;
            public Mafi.Unity.UiToolkit.Library.Column HubStatusGrid; // grid for ⛴/⚓/📦 active-product + count rows
            /// <summary>
            /// Filled with the Ship Voyage panel's ship icon, not the Trade Status icon; RefreshHub
            /// moves it.
            /// </summary>
            public Mafi.Unity.UiToolkit.Library.Icon HubShip;         // animated ship icon, slides L→R as countdown progresses
            public Mafi.Unity.UiToolkit.Library.Column InFlightContainer;
            /// <summary>
            /// Set and cleared by the product picker callbacks; OnLoadClick refuses to load while
            /// it is null.
            /// </summary>
            public ProductProto SelectedProduct;
        }

        /// <summary>
        /// Entry is created in AddCustomPanel. Its presence also tells CtorPostfix that the panels
        /// were already built.
        /// </summary>
        private static readonly Dictionary<object, InspectorState> s_states
            = new Dictionary<object, InspectorState>();

        // Per-inspector panel capture: every PanelWithHeader the inspector adds, in call order.
        // Used at show-time to locate the game's "Cargo" panel by matching its title text
        // (avoids depending on hardcoded child indices into the inspector's component list).
        private static readonly Dictionary<object, List<PanelWithHeader>> s_capturedPanels
            = new Dictionary<object, List<PanelWithHeader>>();

        // Per-inspector ANY UiComponent the inspector adds via AddPanel() or AddPanelRow().
        // Covers the game's custom-widget rows like "Fuel for ship" (SelectableProductDepotPanelAdderRow)
        // and "Ship designer" (simple Panel) which don't go through AddPanelWithHeader.
        private static readonly Dictionary<object, List<UiComponent>> s_capturedAnyPanels
            = new Dictionary<object, List<UiComponent>>();

        // Panels (both panel-with-header and custom UiComponent rows) that we've hidden
        // via inline display:none — tracked so we can restore them on non-trade shipyards.
        private static readonly Dictionary<object, HashSet<VisualElement>> s_hiddenShipPanels
            = new Dictionary<object, HashSet<VisualElement>>();

        /// <summary>
        /// Runs after each patched constructor. The ContainsKey guard keeps one panel set per
        /// inspector if the postfix fires twice for the same object, for example when one
        /// constructor chains to another.
        /// </summary>
        public static void CtorPostfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                if (s_states.ContainsKey(__instance)) return;
                AddCustomPanel(__instance);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] ShipyardInspector CtorPostfix EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the trade or vanilla layout on every activation. The restore branches below
        /// handle an inspector that shows a trade shipyard on one activation and a vanilla one on
        /// the next.
        /// </summary>
        public static void OnActivatedPostfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                InspectorState state;
                if (!s_states.TryGetValue(__instance, out state)) return;
                // No state, or no custom panel, means the constructor postfix never finished
                // building the extra panels for this inspector.
                if (state.CustomPanel == null) return;

                Mafi.Core.Buildings.Shipyard.Shipyard ent = s_entityProp.GetValue(__instance) as Mafi.Core.Buildings.Shipyard.Shipyard;
                // isTrade drives every branch below; a missing entity or prototype counts as
                // vanilla.
                bool isTrade = ent != null && ent.Prototype != null
                    && ent.Prototype.Id == HomeShipyardTradeData.HomeShipyardTradeId;

                // Show trade panels only on the trade shipyard. On vanilla shipyards hide
                // them so the original inspector layout is unchanged.
                state.CustomPanel.Visible(isTrade);
                // Null checks cover a state whose hub or voyage panel was never assigned.
                if (state.HubPanel != null) state.HubPanel.Visible(isTrade);
                if (state.VoyagePanel != null) state.VoyagePanel.Visible(isTrade);

                // Has its own try, so a sizing failure doesn't block the panel moves and hiding
                // that follow.
                try { ApplyWindowSize(__instance, isTrade); }
                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] WindowSize EXCEPTION: " + ex.Message); }

                // Cargo panel: located by scanning captured panels for a title match.
                if (state.CargoPanel == null)
                {
                    // Retried on every activation while null; once found, the panel is kept for
                    // later activations.
                    state.CargoPanel = FindCargoPanel(__instance);
                }
                // Set the Cargo panel tooltip to warn about the keep-empty checkbox
                // being a footgun for our trade flow. On trade inspectors set a
                // custom tooltip; on vanilla inspectors restore the original
                // "Transfers all products…" description so vanilla players aren't
                // confused by a leftover trade hint.
                if (state.CargoPanel != null)
                {
                    // The tooltip is rewritten on every activation, so switching from a trade
                    // shipyard to a vanilla one puts the game's own text back.
                    if (isTrade)
                    {
                        state.CargoPanel.TitleTooltip(LocOf("Holds products for trade with the other home. Products you've requested via the Trade Cargo Loader above are delivered here by trucks, then ship at the next trade timer cycle. Do NOT enable 'Keep empty' below — that would make trucks remove products before they ship."));
                    }
                    else
                    {
                        state.CargoPanel.TitleTooltip(Mafi.Core.Tr.ShipyardCargo__Tooltip.AsFormatted);
                    }
                }

                // Reorder panels so Cargo sits below our Ship Voyage panel, and back in its place
                // on a vanilla shipyard. Match by root element rather than by wrapper object.
                if (state.CargoPanel != null && state.VoyagePanel != null)
                {
                    try
                    {
                        var cargoEl = ((UiComponent)state.CargoPanel).RootElement;
                        var voyageEl = ((UiComponent)state.VoyagePanel).RootElement;
                        // The move happens only when both elements exist and share this same
                        // parent.
                        var parent = voyageEl?.parent;
                        if (cargoEl != null && voyageEl != null && parent != null
                            && cargoEl.parent == parent)
                        {
                            // Indices are read from the parent each time, so the move reacts to
                            // the current order rather than a stored one.
                            int voyageIdx = parent.IndexOf(voyageEl);
                            int cargoIdx = parent.IndexOf(cargoEl);
                            // Trade case: if Cargo sits before Voyage, for example Cargo at 3 and
                            // Voyage at 7, index 3 is saved and Cargo is appended at the end of
                            // the parent. If Cargo is already after Voyage, nothing moves.
                            if (isTrade && voyageIdx >= 0 && cargoIdx >= 0 && cargoIdx < voyageIdx)
                            {
                                state.CargoIndex = cargoIdx;
                                // Remove followed by Add puts the element in the last position
                                // among its siblings.
                                parent.Remove(cargoEl);
                                parent.Add(cargoEl);
                            }
                            else if (!isTrade && state.CargoIndex >= 0 && cargoIdx > voyageIdx)
                            {
                                // Vanilla case: Cargo goes back to its saved index only while it
                                // is still after Voyage. CargoIndex is kept and is overwritten by
                                // the next trade move.
                                parent.Remove(cargoEl);
                                parent.Insert(state.CargoIndex, cargoEl);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.Log("[WG++] Cargo reorder EXCEPTION: " + ex.Message);
                    }
                }

                // Hide game's "Fuel for ship" and "Ship designer" panels on the trade shipyard,
                // identified by matching their inner label text.
                try { HideShipPanelsByLabelText(__instance, isTrade); }
                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] HideShipPanelsByLabelText EXCEPTION: " + ex.Message); }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] ShipyardInspector OnActivatedPostfix EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Methods on base types are patched, so this postfix can fire for any window sharing those
        /// ancestors; the type check keeps only ShipyardInspector instances and subclasses. Panels
        /// are appended in call order.
        /// </summary>
        public static void AddPanelPostfix(object __instance, PanelWithHeader __result)
        {
            if (__instance == null || __result == null) return;
            if (s_inspectorType == null || !s_inspectorType.IsAssignableFrom(__instance.GetType())) return;
            List<PanelWithHeader> list;
            // The list is created on the first panel captured for an inspector.
            if (!s_capturedPanels.TryGetValue(__instance, out list))
            {
                list = new List<PanelWithHeader>();
                s_capturedPanels[__instance] = list;
            }
            list.Add(__result);
        }

        // Generic capture for any UiComponent returned from AddPanel()/AddPanelRow().
        // Records per-inspector so OnActivatedPostfix can iterate and hide rows like
        // the game's "Fuel for ship" / "Ship designer" on the trade shipyard.
        public static void AnyPanelPostfix(object __instance, object __result)
        {
            if (__instance == null || __result == null) return;
            if (s_inspectorType == null || !s_inspectorType.IsAssignableFrom(__instance.GetType())) return;
            // Results that aren't UiComponent are dropped, since only UiComponents can be hidden
            // later.
            UiComponent comp = __result as UiComponent;
            if (comp == null) return;
            List<UiComponent> list;
            if (!s_capturedAnyPanels.TryGetValue(__instance, out list))
            {
                list = new List<UiComponent>();
                s_capturedAnyPanels[__instance] = list;
            }
            list.Add(comp);
        }

        // Find the game's "Cargo" panel for this inspector. Matches captured panels by
        // comparing each captured panel's title Label text against the localized
        // CargoTitle string. Returns null if not found.
        private static PanelWithHeader FindCargoPanel(object inspector)
        {
            try
            {
                List<PanelWithHeader> captured;
                // Without captured panels for this inspector the search can't run, and null is
                // returned.
                if (!s_capturedPanels.TryGetValue(inspector, out captured)) return null;
                // Reads PanelWithHeader's private m_title Label by reflection; if the field is
                // missing, nothing can match.
                var titleField = typeof(PanelWithHeader).GetField("m_title",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (titleField == null) return null;
                // Compared ordinally with the current translation of the game's Cargo title, so
                // any difference in characters or case means no match.
                string cargoTitle = Mafi.Core.Tr.CargoTitle.TranslatedString;
                foreach (var p in captured)
                {
                    if (p == null) continue;
                    Label title = titleField.GetValue(p) as Label;
                    if (title == null) continue;
                    if (string.Equals(title.GetText().Value, cargoTitle, StringComparison.Ordinal))
                        return p;
                }
                // Reached only when no panel matched; the log line is written on each failed
                // attempt.
                UnityEngine.Debug.Log("[WG++] Trade: Cargo panel not found among " + captured.Count + " captured panels (looking for '" + cargoTitle + "')");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] FindCargoPanel EXCEPTION: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Adds the three trade panels to every shipyard inspector and stores their widgets in a
        /// new InspectorState; OnActivatedPostfix later shows or hides them. If construction throws
        /// partway, the state stays registered with the remaining fields null.
        /// </summary>
        private static void AddCustomPanel(object inspector)
        {
            var state = new InspectorState();
            s_states[inspector] = state; // register BEFORE panel construction so captures route correctly
            // Product picker: lists products that have stock somewhere.
            state.ProductPicker = new SingleProductPickerUi(
                () => GetAvailableTradeProducts(),
                p => state.SelectedProduct = p,
                () => state.SelectedProduct != null ? Option.Some(state.SelectedProduct) : Option<ProductProto>.None,
                () => { state.SelectedProduct = null; },
                LocOf("Pick a product to trade"),  // tooltip
                false,                              // showFilter
                true);                              // allowClear

            // Quantity starts at 100 and is parsed only when Load is clicked; OnLoadClick lists
            // the inputs it rejects.
            var qty = new TextField();
            qty.Placeholder(LocOf("Quantity"));
            qty.Text("100");
            qty.MaxWidth(new Px(100f));

            // Status text stays empty until OnLoadClick writes a result.
            var status = new Label(LocOf(""));
            status.Color(new ColorRgba(170, 180, 200, 255));

            // The click handler captures the inspector rather than the state and looks the state
            // up again on each click.
            var loadBtn = new ButtonText(
                Mafi.Unity.UiToolkit.Library.Button.General, LocOf("Load"),
                onClick: () => OnLoadClick(inspector));
            loadBtn.Width(new Px(80f));

            var pickerRow = new Row(spacing: new Px(8f)).AlignItemsCenter();
            pickerRow.Add(state.ProductPicker);
            pickerRow.Add(qty);
            pickerRow.Add(loadBtn);

            var helpLabel = new Label(LocOf("Pick a product, type a quantity, click Load. Trucks pick up that product from existing storage and deliver it here. Cargo ships to the other home on the trade timer."));
            helpLabel.Color(new ColorRgba(150, 160, 180, 255));

            var inFlightLabel = new Label(LocOf("Trucks delivering:"));
            inFlightLabel.Color(new ColorRgba(255, 200, 80, 255));

            // Emptied and refilled once per second by RefreshInFlight.
            var inFlightContainer = new Column(spacing: new Px(2f)).AlignItemsStretch();

            var content = new Column(spacing: new Px(6f)).AlignItemsStretch();
            content.Add(helpLabel);
            content.Add(pickerRow);
            content.Add(status);
            content.Add(inFlightLabel);
            content.Add(inFlightContainer);

            // Invoked by reflection. If the result isn't a PanelWithHeader, the cast throws and
            // CtorPostfix logs it, leaving the state registered without panels.
            var panel = (PanelWithHeader)s_addPanelMethod.Invoke(
                inspector, new object[] { new UiComponent[] { content } });
            panel.Title(LocOf("Trade Cargo Loader"));

            // ----- Hub window: icon (left) + timer over other-home name (right), statuses below -----
            var hubIcon = new Icon("WorldGenPP/Icons/TradeIcon.png");
            hubIcon.Width(new Px(96f));
            hubIcon.Height(new Px(96f));

            // Placeholder text only; RefreshHub replaces it on the first tick.
            var hubTimer = new Label(LocOf("--:-- until next ship"));
            hubTimer.Color(new ColorRgba(255, 200, 80, 255));
            hubTimer.RootElement.style.fontSize = new StyleLength(26f);
            hubTimer.RootElement.style.unityFontStyleAndWeight = new StyleEnum<UnityEngine.FontStyle>(UnityEngine.FontStyle.Bold);

            var hubOtherHome = new Label(LocOf(""));
            hubOtherHome.Color(new ColorRgba(170, 180, 200, 255));

            // Right column: timer at top, other-home name below, vertically centered.
            var hubRightCol = new Column(spacing: new Px(2f)).AlignItemsStretch();
            hubRightCol.Add(hubTimer);
            hubRightCol.Add(hubOtherHome);
            // flexGrow lets the text column fill the row width left after the 96px icon.
            hubRightCol.RootElement.style.flexGrow = 1;
            hubRightCol.RootElement.style.justifyContent = new StyleEnum<Justify>(Justify.Center);

            var hubContent = new Row(spacing: new Px(12f)).AlignItemsCenter();
            hubContent.Add(hubIcon);
            hubContent.Add(hubRightCol);

            var hubHelp = new Label(LocOf("Cargo loaded below ships every 2 real-time minutes to the other home."));
            hubHelp.Color(new ColorRgba(150, 160, 180, 255));
            hubHelp.RootElement.style.marginTop = new StyleLength(6f);

            var hubLastShipped = new Label(LocOf(""));
            hubLastShipped.Color(new ColorRgba(140, 220, 140, 255));
            hubLastShipped.RootElement.style.marginTop = new StyleLength(4f);

            // Emptied and rebuilt on every RefreshHub tick.
            var hubStatusGrid = new Column(spacing: new Px(2f)).AlignItemsStretch();
            hubStatusGrid.RootElement.style.marginTop = new StyleLength(4f);

            var hubBody = new Column(spacing: new Px(4f)).AlignItemsStretch();
            hubBody.Add(hubContent);
            hubBody.Add(hubHelp);
            hubBody.Add(hubLastShipped);
            hubBody.Add(hubStatusGrid);

            var hubPanel = (PanelWithHeader)s_addPanelMethod.Invoke(
                inspector, new object[] { new UiComponent[] { hubBody } });
            hubPanel.Title(LocOf("Trade Status"));

            // ----- Ship Voyage panel: desert + blue ocean strip background + animated ship -----
            var voyageDesert = new Icon("WorldGenPP/Icons/Progressbarsea.png");
            // The 840px strip width minus the 80px ship width gives the 760px track used in
            // RefreshHub. At the track's end, the ship's right edge meets the strip's right edge.
            voyageDesert.Width(new Px(840f));
            voyageDesert.Height(new Px(48f));
            // Absolute positioning stacks the strip and the ship inside the same body container,
            // both anchored at its left and bottom.
            voyageDesert.RootElement.style.position = new StyleEnum<UnityEngine.UIElements.Position>(UnityEngine.UIElements.Position.Absolute);
            voyageDesert.RootElement.style.left = new StyleLength(0f);
            voyageDesert.RootElement.style.bottom = new StyleLength(0f);

            var voyageShip = new Icon("WorldGenPP/Icons/shipmoving.png");
            voyageShip.Width(new Px(80f));
            voyageShip.Height(new Px(80f));
            voyageShip.RootElement.style.position = new StyleEnum<UnityEngine.UIElements.Position>(UnityEngine.UIElements.Position.Absolute);
            voyageShip.RootElement.style.left = new StyleLength(0f);
            // A bottom offset of 24 raises the ship to half the height of the 48px strip.
            voyageShip.RootElement.style.bottom = new StyleLength(24f);

            var voyagePanel = (PanelWithHeader)s_addPanelMethod.Invoke(
                inspector, new object[] { new UiComponent[] { voyageDesert, voyageShip } });
            voyagePanel.Title(LocOf("Ship Voyage"));

            // Pin the voyage panel's body container (parent of the background +
            // ship icons) to relative positioning with a fixed 80px height.
            try
            {
                // The parent is read after AddPanelWithHeader has placed the icons into the panel
                // body.
                var voyageBody = voyageDesert.RootElement.parent;
                if (voyageBody != null)
                {
                    // Absolutely positioned children take no space in layout, so the fixed 80px
                    // height, equal to the ship's height, keeps the body from collapsing.
                    voyageBody.style.position = new StyleEnum<UnityEngine.UIElements.Position>(UnityEngine.UIElements.Position.Relative);
                    voyageBody.style.height = new StyleLength(80f);
                    voyageBody.style.minHeight = new StyleLength(80f);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] Voyage body anchor EXCEPTION: " + ex.Message);
            }

            // Widgets are stored only after all three panels exist.
            state.CustomPanel = panel;
            state.HubPanel = hubPanel;
            state.VoyagePanel = voyagePanel;
            state.HubTimerLabel = hubTimer;
            state.HubOtherHomeLabel = hubOtherHome;
            state.HubLastShippedLabel = hubLastShipped;
            state.HubStatusGrid = hubStatusGrid;
            // HubShip receives the voyage ship, which RefreshHub slides along the strip.
            state.HubShip = voyageShip;
            state.QuantityField = qty;
            state.StatusLabel = status;
            state.InFlightContainer = inFlightContainer;

            // Hook a 1s schedule on the panel root for live "trucks delivering" refresh.
            try
            {
                // Every(1000L) repeats the callback every 1000 ms. Each of the three steps has its
                // own try, so one failing step doesn't skip the others.
                VisualElement root = panel.RootElement;
                if (root != null)
                {
                    root.schedule.Execute(() =>
                    {
                        try { RefreshInFlight(inspector); }
                        catch (Exception ex) { UnityEngine.Debug.Log("[WG++] Trade in-flight refresh EXCEPTION: " + ex.Message); }
                        try { RefreshHub(inspector); }
                        catch (Exception ex) { UnityEngine.Debug.Log("[WG++] Trade hub refresh EXCEPTION: " + ex.Message); }
                        // Keep hiding the "Fuel for ship" / "Ship designer" rows on the trade shipyard.
                        try
                        {
                            // Trade status is read again on every tick, so hiding follows
                            // whichever shipyard the inspector currently shows.
                            Mafi.Core.Buildings.Shipyard.Shipyard ent = s_entityProp.GetValue(inspector) as Mafi.Core.Buildings.Shipyard.Shipyard;
                            bool isTrade = ent != null && ent.Prototype != null
                                && ent.Prototype.Id == HomeShipyardTradeData.HomeShipyardTradeId;
                            HideShipPanelsByLabelText(inspector, isTrade);
                        }
                        catch (Exception ex) { UnityEngine.Debug.Log("[WG++] hide refresh EXCEPTION: " + ex.Message); }
                    }).Every(1000L);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] HookInFlightSchedule EXCEPTION: " + ex.Message);
            }
        }

        // Update the Trade Status window: timer, ship position, other-home name and
        // the cargo status grid.
        private static void RefreshHub(object inspector)
        {
            // Returns early on a missing state, a non-trade entity or no active campaign; the
            // panel then keeps its previous text.
            InspectorState state;
            if (!s_states.TryGetValue(inspector, out state)) return;
            if (state.HubPanel == null) return;
            Mafi.Core.Buildings.Shipyard.Shipyard ent = s_entityProp.GetValue(inspector) as Mafi.Core.Buildings.Shipyard.Shipyard;
            if (ent == null) return;
            if (ent.Prototype.Id != HomeShipyardTradeData.HomeShipyardTradeId) return;
            CampaignManager m = CampaignManager.Current;
            if (m == null || m.ActiveCampaign == null) return;

            long remaining = CampaignTrade.RemainingSeconds(m.ActiveCampaign);
            // A busy ship takes priority over the countdown. Otherwise 0 or less shows the firing
            // text, and a positive value is split into minutes and seconds: 125 gives 02:05 until
            // next ship.
            string timerText;
            // While the ship is busy, show "Ship in transit…" instead of the countdown.
            if (TradeGhostDepotManager.Current != null && TradeGhostDepotManager.Current.IsShipBusy())
                timerText = "Ship in transit…";
            else if (remaining <= 0)
                timerText = "Firing now…";
            else
                timerText = string.Format("{0:D2}:{1:D2} until next ship", remaining / 60, remaining % 60);
            if (state.HubTimerLabel != null)
                state.HubTimerLabel.Value(LocOf(timerText));

            // Slide the ship icon across the 760px track to match timer progress.
            // t = 1 - remaining/cycle, clamped [0,1]; left = 760*t.
            try
            {
                if (state.HubShip != null)
                {
                    // The cycle is floored at 1 second so the ratio is always finite. With a
                    // 120-second cycle, 30 seconds remaining gives t = 1 - 30/120 = 0.75 and left
                    // = 570px; 0 or less remaining gives t = 1 and left = 760px.
                    long cycleSecs = (long)CampaignTrade.CYCLE.TotalSeconds;
                    if (cycleSecs <= 0) cycleSecs = 1;
                    double t = 1.0 - ((double)Math.Max(0L, remaining) / cycleSecs);
                    if (t < 0) t = 0;
                    if (t > 1) t = 1;
                    float left = (float)(t * 760.0);
                    if (left < 0f) left = 0f;
                    state.HubShip.RootElement.style.left = new StyleLength(left);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] HubShip position EXCEPTION: " + ex.Message);
            }

            // An empty or null name shows the not-registered text; the same name feeds the status
            // headers below.
            string otherName = m.OtherHomeName;
            if (state.HubOtherHomeLabel != null)
                state.HubOtherHomeLabel.Value(LocOf(string.IsNullOrEmpty(otherName)
                    ? "Other home: (not registered yet)"
                    : "Other home: " + otherName));

            // Status grid: ⚓ "Loading on ship:", ⛴ "On ship to X:" or
            // 📦 "Pending delivery to X:" rows; cleared/repopulated on every refresh.
            try
            {
                if (state.HubLastShippedLabel != null)
                {
                    ProtosDb protosDb = m.ProtosDb;

                    // Clear stale trip cargo once the ship is idle.
                    if (!(TradeGhostDepotManager.Current != null && TradeGhostDepotManager.Current.IsShipBusy()))
                    {
                        // While the ship is idle, any trip cargo still recorded is cleared and the
                        // campaign is saved, with LastWriterReason set first. This refresh
                        // therefore writes campaign data, not only UI.
                        var tripCheck = CampaignTrade.GetCurrentTripCargo(m.ActiveCampaign);
                        if (tripCheck.Count > 0)
                        {
                            CampaignTrade.ClearCurrentTripCargo(m.ActiveCampaign);
                            m.ActiveCampaign.LastWriterReason = "trade_trip_cleared";
                            m.ActiveCampaign.Save();
                        }
                    }

                    var loadedOnShip = CampaignTrade.GetLoadedOnShip(m.ActiveCampaign);
                    var tripCargo = CampaignTrade.GetCurrentTripCargo(m.ActiveCampaign);

                    List<KeyValuePair<string, int>> displayList = null;
                    string statusHeader = "";
                    // The header colour is the same green in every case.
                    var statusHeaderColor = new ColorRgba(140, 220, 140, 255);
                    // Header priority: cargo being loaded, then cargo on the ship, then cargo
                    // pending for the other home; pending is checked only when the other home has
                    // a name. If none applies, the header is empty and the grid stays cleared.
                    if (loadedOnShip.Count > 0)
                    {
                        displayList = loadedOnShip;
                        statusHeader = "⚓ Loading on ship:";
                    }
                    else if (tripCargo.Count > 0)
                    {
                        displayList = tripCargo;
                        statusHeader = "⛴ On ship to " + otherName + ":";
                    }
                    else if (!string.IsNullOrEmpty(otherName))
                    {
                        var pend = CampaignTrade.GetPending(m.ActiveCampaign, otherName);
                        if (pend.Count > 0)
                        {
                            displayList = pend;
                            statusHeader = "📦 Pending delivery to " + otherName + ":";
                        }
                    }

                    // The header label is rewritten every tick and set to empty text when there is
                    // nothing to show.
                    state.HubLastShippedLabel.Value(LocOf(statusHeader));
                    state.HubLastShippedLabel.Color(statusHeaderColor);

                    // Rebuild grid: up to 4 columns per row, each cell = [icon] + qty + name.
                    if (state.HubStatusGrid != null)
                    {
                        state.HubStatusGrid.Clear();
                        if (displayList != null)
                        {
                            const int cols = 4;
                            // Ceiling division: 9 entries give (9 + 3) / 4 = 3 rows holding 4, 4
                            // and 1 cells, and zero entries give zero rows.
                            int rows = (displayList.Count + cols - 1) / cols;
                            int dataCursor = 0;
                            for (int r = 0; r < rows; r++)
                            {
                                var row = new Row(spacing: new Px(6f)).AlignItemsCenter();
                                row.RootElement.style.paddingTop = new StyleLength(4f);
                                row.RootElement.style.paddingBottom = new StyleLength(4f);
                                // Dividers go under rows 0 to rows-2, so with 3 rows only the
                                // first two get one.
                                if (r < rows - 1)
                                {
                                    // Horizontal divider below each row except the last.
                                    row.RootElement.style.borderBottomWidth = new StyleFloat(1f);
                                    row.RootElement.style.borderBottomColor = new StyleColor(new UnityEngine.Color(0.32f, 0.36f, 0.42f, 0.6f));
                                }
                                // The inner bound stops at the list end: with 9 entries, row 2
                                // starts at index 8 and holds one cell.
                                for (int c = 0; c < cols && dataCursor + c < displayList.Count; c++)
                                {
                                    var kv = displayList[dataCursor + c];
                                    row.Add(BuildGridEntry(kv.Key, kv.Value, protosDb));
                                }
                                state.HubStatusGrid.Add(row);
                                dataCursor += cols;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] HubLastShipped EXCEPTION: " + ex.Message);
            }
        }

        // Build one grid cell: [product icon] + qty + localized product name.
        // Each cell takes 25% of the row width so 4 cells fill it. Falls back to
        // qty+name only if the product proto can't be resolved.
        private static Mafi.Unity.UiToolkit.Library.Row BuildGridEntry(string prodId, int qty, ProtosDb protosDb)
        {
            // At 25% width, four cells fill a row; a last row with fewer cells leaves the rest
            // blank.
            var row = new Mafi.Unity.UiToolkit.Library.Row(spacing: new Px(6f)).AlignItemsCenter();
            row.RootElement.style.width = new StyleLength(UnityEngine.UIElements.Length.Percent(25f));
            row.RootElement.style.paddingRight = new StyleLength(6f);

            // The product id string is wrapped as a ProductProto.ID; an unknown id or a null
            // database leaves proto null.
            Mafi.Core.Products.ProductProto proto = null;
            if (protosDb != null)
                protosDb.TryGetProto<Mafi.Core.Products.ProductProto>(new Mafi.Core.Products.ProductProto.ID(prodId), out proto);

            string iconPath = proto?.Graphics?.IconPath;
            // The icon is skipped when there is no proto, no graphics or an empty path. An icon
            // that throws on creation is logged, and the cell keeps its text.
            if (!string.IsNullOrEmpty(iconPath))
            {
                try
                {
                    var icon = new Mafi.Unity.UiToolkit.Library.Icon(iconPath);
                    icon.Width(new Px(27f));
                    icon.Height(new Px(27f));
                    row.Add(icon);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("[WG++] BuildGridEntry icon EXCEPTION: " + ex.Message);
                }
            }

            // The name falls back to the raw id when the proto is unknown, so 40 of an unresolved
            // product reads as 40 followed by the id.
            string displayName = proto?.Strings.Name.TranslatedString ?? prodId;
            var lbl = new Mafi.Unity.UiToolkit.Library.Label(LocOf(qty + " " + displayName));
            lbl.Color(new ColorRgba(255, 255, 255, 255));
            // flexShrink with hidden overflow clips long names instead of widening the cell.
            lbl.RootElement.style.flexShrink = new StyleFloat(1f);
            lbl.RootElement.style.overflow = new StyleEnum<UnityEngine.UIElements.Overflow>(UnityEngine.UIElements.Overflow.Hidden);
            row.Add(lbl);

            return row;
        }

        // Refresh the in-flight panel from the shipyard's current trade buffer,
        // showing "count / capacity name" per product.
        private static void RefreshInFlight(object inspector)
        {
            // Clears and rebuilds the container on every tick from the trade buffer of the
            // shipyard being shown.
            InspectorState state;
            if (!s_states.TryGetValue(inspector, out state)) return;
            if (state.InFlightContainer == null) return;

            Mafi.Core.Buildings.Shipyard.Shipyard ent = s_entityProp.GetValue(inspector) as Mafi.Core.Buildings.Shipyard.Shipyard;
            if (ent == null) return;
            if (ent.Prototype.Id != HomeShipyardTradeData.HomeShipyardTradeId) return;

            Dictionary<string, int> capByProd;
            // capByProd may come back null. Entries without a capacity show 0, so 40 units of such
            // a product read 40 / 0 followed by the name.
            List<KeyValuePair<string, int>> inFlightRaw = TradeBufferManager.ReadCurrentWithCapacity(ent, out capByProd);

            state.InFlightContainer.Clear();
            // An empty buffer shows a single (none) line.
            if (inFlightRaw.Count == 0)
            {
                var none = new Label(LocOf("(none)"));
                none.Color(new ColorRgba(150, 160, 180, 255));
                state.InFlightContainer.Add(none);
                return;
            }

            ProtosDb protosDb = CampaignManager.Current?.ProtosDb;
            foreach (var kv in inFlightRaw)
            {
                ProductProto prodProto = null;
                if (protosDb != null)
                    protosDb.TryGetProto<ProductProto>(new ProductProto.ID(kv.Key), out prodProto);
                string displayName = prodProto?.Strings.Name.TranslatedString ?? kv.Key;
                int cap = capByProd != null && capByProd.TryGetValue(kv.Key, out int cv) ? cv : 0;
                var lbl = new Label(LocOf(kv.Value + " / " + cap + " " + displayName));
                lbl.Color(new ColorRgba(220, 220, 220, 255));
                state.InFlightContainer.Add(lbl);
            }
        }

        // List of storable products with stored quantity somewhere, for the inspector picker.
        private static IEnumerable<ProductProto> GetAvailableTradeProducts()
        {
            // On any failure, the products gathered so far are returned (an empty list if none),
            // so the picker gets fewer entries instead of an exception.
            var result = new List<ProductProto>();
            try
            {
                CampaignManager mgr = CampaignManager.Current;
                ProtosDb db = mgr?.ProtosDb;
                ProductsManager pm = mgr?.Products;
                if (db == null || pm == null) return result;

                // Ids of products with a positive stored-available quantity, used to filter the
                // prototype list below.
                var available = new HashSet<string>();
                try
                {
                    Mafi.Collections.ImmutableCollections.ImmutableArray<ProductStats> stats = pm.ProductStats;
                    for (int i = 0; i < stats.Length; i++)
                    {
                        ProductStats ps = stats[i];
                        long qty = 0;
                        // A quantity that can't be converted to long counts as zero, so that
                        // product is left out.
                        try { qty = Convert.ToInt64(ps.StoredAvailableQuantity.Value); } catch { qty = 0; }
                        if (qty > 0 && ps.Product != null)
                            available.Add(ps.Product.Id.Value);
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("[WG++] GetAvailableTradeProducts stats EXCEPTION: " + ex.Message);
                }

                // A prototype is offered only if it is not virtual, is storable and appeared in
                // the available set; order follows the database enumeration.
                foreach (ProductProto proto in db.All<ProductProto>())
                {
                    if (proto == null) continue;
                    if (proto is VirtualProductProto) continue;
                    if (!proto.IsStorable) continue;  // not tradable cargo
                    if (!available.Contains(proto.Id.Value)) continue;
                    result.Add(proto);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] GetAvailableTradeProducts EXCEPTION: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, each writing its own status text:
        /// missing entity, non-trade shipyard, no product, then quantity.
        /// </summary>
        private static void OnLoadClick(object inspector)
        {
            try
            {
                InspectorState state;
                if (!s_states.TryGetValue(inspector, out state)) return;
                Mafi.Core.Buildings.Shipyard.Shipyard ent = s_entityProp.GetValue(inspector) as Mafi.Core.Buildings.Shipyard.Shipyard;
                if (ent == null) { if (state.StatusLabel != null) state.StatusLabel.Value(LocOf("No shipyard entity")); return; }
                if (ent.Prototype.Id != HomeShipyardTradeData.HomeShipyardTradeId)
                {
                    if (state.StatusLabel != null) state.StatusLabel.Value(LocOf("Not a trade shipyard"));
                    return;
                }
                if (state.SelectedProduct == null)
                {
                    if (state.StatusLabel != null) state.StatusLabel.Value(LocOf("Pick a product first"));
                    return;
                }
                int qty;
                string qtyText = state.QuantityField != null ? state.QuantityField.GetText() : "0";
                // TryParse rejects empty text, non-numeric text and values beyond int range, and
                // the second test rejects 0 and negatives. So 100 passes, while 0 or -5 do not.
                if (!int.TryParse(qtyText, out qty) || qty <= 0)
                {
                    if (state.StatusLabel != null) state.StatusLabel.Value(LocOf("Enter a positive quantity"));
                    return;
                }

                // The bool from RequestDelivery alone chooses the message; the typed quantity is
                // passed through as is.
                bool ok = TradeBufferManager.RequestDelivery(ent, state.SelectedProduct, qty);
                if (ok)
                {
                    if (state.StatusLabel != null)
                        state.StatusLabel.Value(LocOf("Trucks dispatched to deliver up to " + qty + " " + state.SelectedProduct.Strings.Name.TranslatedString));
                }
                else
                {
                    if (state.StatusLabel != null) state.StatusLabel.Value(LocOf("Failed to register trade request (see Player.log)"));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] OnLoadClick EXCEPTION: " + ex.Message);
                // The state is looked up again here because the variable from the try block is out
                // of scope.
                InspectorState state;
                if (s_states.TryGetValue(inspector, out state) && state.StatusLabel != null)
                    state.StatusLabel.Value(LocOf("Load failed (see Player.log)"));
            }
        }

        // ----- Window size enforcement -----

        // Applies the larger size to the trade shipyard window (850 x 1150, frame min
        // 850 x 1050) and restores 700px width with auto height on vanilla shipyards.
        private static void ApplyWindowSize(object inspector, bool isTrade)
        {
            // Returns early when the inspector isn't a Window, leaving its size untouched.
            var window = inspector as Mafi.Unity.UiToolkit.Library.Window;
            if (window == null) return;
            // Trade gets 850 by 1150. Vanilla gets 700 wide with automatic height, which undoes an
            // earlier trade size on the same window.
            if (isTrade)
                window.WindowSize(new Px(850f), new Px(1150f));
            else
                window.WindowSize(new Px(700f), Px.Auto);

            // Write to the inner m_frameShadow element (the 'unity-mafi-window' container).
            try
            {
                // The field lookup happens on first use and is cached. If the field is missing,
                // the method ends after the outer size is set.
                if (s_frameShadowField == null)
                    s_frameShadowField = typeof(Mafi.Unity.UiToolkit.Library.Window).GetField("m_frameShadow",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                if (s_frameShadowField == null) return;
                UiComponent frameShadow = s_frameShadowField.GetValue(window) as UiComponent;
                if (frameShadow == null) return;
                // Minimum sizes on the inner frame are 850 by 1050 for trade and reset to auto for
                // vanilla.
                if (isTrade)
                {
                    frameShadow.MinWidth(new Px(850f));
                    frameShadow.MinHeight(new Px(1050f));
                }
                else
                {
                    frameShadow.MinWidth(Px.Auto);
                    frameShadow.MinHeight(Px.Auto);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] ApplyWindowSize frame EXCEPTION: " + ex.Message);
            }
        }

        // Hides game panels identified by their inner-child label text. For each captured
        // panel (PanelWithHeader OR UiComponent), walks the DOM looking for a TextElement
        // whose text matches a target substring. If found → set display:none and track
        // the element so it can be restored when the player navigates to a non-trade shipyard.
        private static void HideShipPanelsByLabelText(object inspector, bool isTrade)
        {
            // The hidden set is created per inspector on the first call, even for a vanilla
            // shipyard.
            HashSet<VisualElement> hidden;
            if (!s_hiddenShipPanels.TryGetValue(inspector, out hidden))
            {
                hidden = new HashSet<VisualElement>();
                s_hiddenShipPanels[inspector] = hidden;
            }

            // Vanilla case: StyleKeyword.Null drops the inline display value so each element falls
            // back to its stylesheet display, then the set is emptied.
            if (!isTrade)
            {
                foreach (VisualElement h in hidden)
                {
                    try { h.style.display = new StyleEnum<UnityEngine.UIElements.DisplayStyle>(StyleKeyword.Null); }
                    catch { }
                }
                hidden.Clear();
                return;
            }

            // Matched as case-insensitive substrings of any text in a panel's tree, so a longer
            // label containing either phrase also matches.
            string[] targets = new[] { "Fuel for ship", "Ship designer" };

            void TryHide(UiComponent panel)
            {
                if (panel == null) return;
                VisualElement root = panel.RootElement;
                if (root == null) return;
                // Roots that are already hidden are skipped, which keeps the once-per-second call
                // from walking their trees again.
                if (hidden.Contains(root)) return;
                if (!ContainsTextDescendant(root, targets)) return;
                try
                {
                    // The whole panel root is hidden, not just the matching label.
                    root.style.display = new StyleEnum<UnityEngine.UIElements.DisplayStyle>(UnityEngine.UIElements.DisplayStyle.None);
                    hidden.Add(root);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("[WG++] hide panel EXCEPTION: " + ex.Message);
                }
            }

            List<PanelWithHeader> captured;
            if (s_capturedPanels.TryGetValue(inspector, out captured))
            {
                // Both capture lists are scanned; a panel present in both is handled once because
                // of the hidden-set check.
                foreach (PanelWithHeader p in captured) TryHide(p);
            }
            List<UiComponent> capturedAny;
            if (s_capturedAnyPanels.TryGetValue(inspector, out capturedAny))
            {
                foreach (UiComponent c in capturedAny) TryHide(c);
            }
        }

        /// <summary>
        /// Depth-first search: the element's own text is tested first, then each child in order,
        /// returning true at the first match. Null elements and empty texts never match.
        /// </summary>
        private static bool ContainsTextDescendant(VisualElement elem, string[] targets)
        {
            if (elem == null) return false;
            // Check if this element is itself a TextElement with matching text
            TextElement te = elem as TextElement;
            if (te != null && !string.IsNullOrEmpty(te.text))
            {
                foreach (string t in targets)
                    if (te.text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            }
            // Children() gives direct children only; the recursion covers deeper levels.
            foreach (VisualElement c in elem.Children())
            {
                if (ContainsTextDescendant(c, targets)) return true;
            }
            return false;
        }

        /// <summary>
        /// Translates the English text through ModTranslation, then registers it as an
        /// already-localized string keyed by WGP_SY_ plus the hex hash of the translated text, so
        /// identical text maps to the same key. Used for every string these panels show, including
        /// empty ones.
        /// </summary>
        private static LocStrFormatted LocOf(string text)
        {
            string translated = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "WGP_SY_" + translated.GetHashCode().ToString("X"), translated).AsFormatted;
        }
    }
}

/*
 * Adds a WorldGen tab to the game's new-game window. Apply patches the window's constructor with
 * Harmony, and the postfix reaches the window's private tab container by reflection and inserts a
 * UI built here. The UI is made of nested columns kept in static fields, so callbacks can clear
 * and rebuild single sections in place. Every control writes straight into the static
 * WorldGenSettings, and changes to ranges cascade: world size rebuilds the Max Nodes slider, the
 * node count clamps and rebuilds the entity sliders, and each of these recomputes the map preview
 * from a hash of the settings. The tab appears only on windows constructed after Apply has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.Ecs;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using WorldGenPP.Campaign;
using WorldGenPP.WorldGen;
using WorldGenPP.Ui;

namespace WorldGenPP
{
    public static class WorldGenTabPatch
    {
        /// <summary>
        /// Shared by every labelled row, slider and dropdown, so their labels take half the row and
        /// the controls line up in one column.
        /// </summary>
        private static readonly Percent LABEL_WIDTH = 50.Percent();

        /// <summary>
        /// Set in the postfix before the tab content is built, because the shipyard row reads it
        /// both when it is built and on every edit.
        /// </summary>
        public static bool CheatPlusPlusLoaded { get; private set; }
        /// <summary>
        /// Each container below is replaced whenever its parent section is rebuilt, so these fields
        /// always point at the copy that is currently shown; callbacks go through them rather than
        /// through captured locals.
        /// </summary>
        private static Column? s_entityContainer;
        private static Column? s_mainContainer;
        private static Column? s_maxNodesContainer;
        private static Column? s_entityAndRestContainer;
        private static Column? s_poiDropdownContainer;
        private static Column? s_profilePanel;
        private static Label? s_profileStatus;
        /// <summary>
        /// Read by RebuildProfilePanel to decide which slot rows to draw. The Save and Load buttons
        /// set it to 1 or 2; at 0 the panel stays empty.
        /// </summary>
        private static int s_profileMode = 0; // 0 = closed, 1 = save, 2 = load
        private static VisualElement? s_previewElement;
        /// <summary>
        /// Written by RefreshPreview and BuildPreviewSection and read by DrawPreview on each
        /// repaint. If a layout build fails, the previous result stays in place.
        /// </summary>
        private static WorldGenGenerator.PreviewResult? s_previewData;
        private static TextField? s_shipyardCapField;

        /// <summary>
        /// Folds every setting that shapes the preview into one int with the usual 17/31 scheme, so
        /// identical settings always give the same preview layout. For example, with WorldSize 4096
        /// the first step gives 17*31+4096 = 4623. unchecked lets the repeated multiply wrap around
        /// instead of throwing. Enabled and ShipyardCargoCapacity are not part of the hash, so they
        /// never change the preview.
        /// </summary>
        private static int PreviewSeed()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + WorldGenSettings.WorldSize;
                h = h * 31 + WorldGenSettings.MaxNodes;
                h = h * 31 + WorldGenSettings.NodeSpacing;
                h = h * 31 + WorldGenSettings.MaxVillages;
                h = h * 31 + WorldGenSettings.MaxPOI;
                h = h * 31 + WorldGenSettings.MaxPirates;
                h = h * 31 + WorldGenSettings.CargoShipWrecks;
                h = h * 31 + WorldGenSettings.TreasureNodes;
                h = h * 31 + WorldGenSettings.LootMultiplier;
                // Each POI slot is folded in by position, so the same types in a different slot
                // order give a different seed.
                if (WorldGenSettings.POISelections != null)
                    for (int i = 0; i < WorldGenSettings.POISelections.Length; i++)
                        h = h * 31 + WorldGenSettings.POISelections[i];
                return h;
            }
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                // Resolves the window type by its assembly-qualified name. When it cannot be
                // found, the method returns without patching and the game runs without the tab.
                var ngw = WorldGenReflection.GetTypeOrWarn(
                    "Mafi.Unity.MainMenu.NewGame.NewGameWindow, Mafi.Unity",
                    "WorldGen++ new game tab");
                if (ngw == null) return;
                // Takes the first public instance constructor; the postfix then runs after that
                // constructor finishes on every new window. Any exception here is logged rather
                // than thrown, so a failed patch does not stop mod loading.
                var ctor = ngw.GetConstructors(BindingFlags.Public | BindingFlags.Instance)[0];
                harmony.Patch(
                    ctor,
                    postfix: new HarmonyMethod(typeof(WorldGenTabPatch).GetMethod(nameof(NewGameWindowPostfix), BindingFlags.Public | BindingFlags.Static)));
            }
            catch (Exception ex) { UnityEngine.Debug.Log($"[WG++] WorldGenTabPatch.Apply EXCEPTION: {ex}"); }
        }

        /// <summary>
        /// Harmony fills __instance with the window that was just constructed. Each reflection
        /// lookup that fails ends the method quietly, and anything thrown is logged, so the window
        /// still opens without the tab.
        /// </summary>
        public static void NewGameWindowPostfix(object __instance)
        {
            try
            {
                var tabField = __instance.GetType().GetField("m_tabContainer",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (tabField == null) return;

                var tabContainer = tabField.GetValue(__instance);
                // The overload is matched on this exact parameter list, nullable types included.
                // An AddTab with any other signature returns null, which skips the tab.
                var addTab = tabContainer.GetType().GetMethod("AddTab",
                    new Type[] { typeof(LocStrFormatted), typeof(UiComponent), typeof(string),
                                  typeof(LocStrFormatted?), typeof(bool), typeof(bool), typeof(int?) });
                if (addTab == null) return;

                // Must run before BuildWorldGenContent, because the shipyard row decides during
                // construction whether to disable itself.
                CheatPlusPlusLoaded = DetectCheatPlusPlusPresent(__instance);

                var content = BuildWorldGenContent();
                // The array order must match the Type list in the lookup above, since Invoke
                // passes the arguments by position.
                addTab.Invoke(tabContainer, new object[] {
                    Loc("WorldGen"),
                    content,
                    "WorldGenPP/Icons/BradelinPP.png",
                    null,   // actualTab (LocStrFormatted?)
                    false,  // selected
                    true,   // enabled
                    3       // insertAtIndex
                });
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log($"[WG++] WorldGenTabPatch.NewGameWindowPostfix EXCEPTION: {ex}");
            }
        }

        /// <summary>
        /// Builds the tab's root in the order campaign panel, profile section, enable toggle,
        /// shipyard row, then main settings. s_mainContainer has to be assigned before
        /// RebuildMainContent runs, because that method returns early while the field is null.
        /// </summary>
        private static Column BuildWorldGenContent()
        {
            var root = new Column(2.pt()).AlignItemsStretch();

            // Campaign panel (build order, units, combat) — only when Campaign System is on
            if (WorldGenSettings.CampaignEnabled)
            {
                // A failure in the campaign panel is logged and skipped, so the rest of the tab
                // still builds.
                try
                {
                    root.Add(CampaignNewGamePanel.Build());
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log($"[WG++] CampaignNewGamePanel.Build EXCEPTION: {ex}");
                }
            }

            root.Add(BuildProfileSection());

            var toggle = new Toggle(true);
            toggle.Value(WorldGenSettings.Enabled);

            var toggleRow = new Row(2.pt()).AlignItemsCenter();
            toggleRow.Add(new Label(Loc("Enable Custom WorldGen")));
            toggleRow.Add(toggle);
            root.Add(toggleRow);

            s_mainContainer = new Column(2.pt()).AlignItemsStretch();
            s_mainContainer.Visible(WorldGenSettings.Enabled);

            // Only the main container follows the toggle. The profile section and shipyard row are
            // added to the root itself, so they stay visible while custom WorldGen is off.
            toggle.OnValueChanged(newVal =>
            {
                WorldGenSettings.Enabled = newVal;
                s_mainContainer.Visible(newVal);
            });

            root.Add(BuildShipyardCapacityRow());
            RebuildMainContent();
            root.Add(s_mainContainer);

            return root;
        }

        /// <summary>
        /// Tries two checks in turn. The first walks the window's m_main object, reads its
        /// LoadedMods collection, and compares each mod manifest's Id by reflection. The second
        /// scans the assembly names loaded in the AppDomain. Each check swallows its own
        /// exceptions, so a failure in the first still lets the second run, and false is returned
        /// only when neither matches. Both comparisons are ordinal, so they are case-sensitive.
        /// </summary>
        private static bool DetectCheatPlusPlusPresent(object newGameWindow)
        {
            try
            {
                var mainField = newGameWindow.GetType().GetField("m_main", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var mainVm = mainField?.GetValue(newGameWindow);
                if (mainVm != null)
                {
                    var loadedModsProp = mainVm.GetType().GetProperty("LoadedMods", BindingFlags.Instance | BindingFlags.Public);
                    if (loadedModsProp?.GetValue(mainVm) is IEnumerable loaded)
                    {
                        foreach (var mod in loaded)
                        {
                            // Null mods and mods without a readable Manifest or Id are skipped
                            // instead of ending the loop.
                            if (mod == null) continue;
                            var manifestProp = mod.GetType().GetProperty("Manifest");
                            var manifest = manifestProp?.GetValue(mod);
                            if (manifest == null) continue;
                            var idProp = manifest.GetType().GetProperty("Id");
                            var id = idProp?.GetValue(manifest);
                            if (id != null && string.Equals(id.ToString(), "cheat-plus-plus", StringComparison.Ordinal))
                                return true;
                        }
                    }
                }
            }
            catch
            {
                /* ignore */
            }

            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(asm.GetName().Name, "Cheat++", StringComparison.Ordinal))
                        return true;
                }
            }
            catch
            {
                /* ignore */
            }

            return false;
        }

        /// <summary>
        /// A zero capacity is shown as an empty field so that the placeholder is visible. Edits
        /// take effect only while Cheat++ was detected for this window.
        /// </summary>
        private static Row BuildShipyardCapacityRow()
        {
            var row = new Row(2.pt()).AlignItemsCenter();
            var lbl = new Label(Loc("Shipyard cargo (Cheat++)")).Width(LABEL_WIDTH);
            lbl.Tooltip(
                Loc(
                    "Requires Cheat++ for this new game. Writes Cheat++ shipyard capacity when you launch (same as Cheat++ Shipyard tab). 0 = vanilla."));
            row.Add(lbl);

            var field = new TextField();
            field.Placeholder(Loc("0 = vanilla"));
            field.Value(Loc(WorldGenSettings.ShipyardCargoCapacity > 0
                ? WorldGenSettings.ShipyardCargoCapacity.ToString()
                : ""));
            field.MaxWidth(140f.Px());
            field.OnValueChanged(val =>
            {
                // Without Cheat++ the edit is dropped and the stored capacity keeps its value.
                if (!CheatPlusPlusLoaded) return;
                var s = val?.Trim() ?? "";
                if (string.IsNullOrEmpty(s))
                {
                    WorldGenSettings.ShipyardCargoCapacity = 0;
                    return;
                }

                // Text that does not parse, or a negative number, leaves both the setting and the
                // typed text unchanged.
                if (!int.TryParse(s, out var n) || n < 0) return;
                // The negative case has already returned, so only 0 maps to 0 here. For example,
                // typing 12000000 stores 9,999,999, and the field is rewritten with that value
                // below.
                int clamped = n <= 0 ? 0 : Math.Min(n, 9_999_999);
                WorldGenSettings.ShipyardCargoCapacity = clamped;
                if (n > 9_999_999)
                    field.Value(Loc(clamped.ToString()));
            }, false);
            // Kept so RefreshShipyardCapField can show values that a loaded profile or a preset
            // writes into the setting.
            s_shipyardCapField = field;

            row.Add(field.MarginLeft(8f.Px()));
            if (!CheatPlusPlusLoaded)
            {
                row.Tooltip(Loc("Enable Cheat++ in the mod list for this game — this field only applies with Cheat++."));
                try
                {
                    // The row is disabled on a best-effort basis; a failure here leaves the row
                    // enabled, and the tooltip above still explains it.
                    row.RootElement.SetEnabled(false);
                }
                catch
                {
                    /* ignore */
                }
            }

            return row;
        }

        /// <summary>
        /// Copies the stored capacity back into the field, shown blank for 0, the same way the row
        /// shows it when first built. It does nothing before the row exists, and it swallows errors
        /// from setting the value.
        /// </summary>
        private static void RefreshShipyardCapField()
        {
            if (s_shipyardCapField == null) return;
            try
            {
                s_shipyardCapField.Value(Loc(
                    WorldGenSettings.ShipyardCargoCapacity > 0
                        ? WorldGenSettings.ShipyardCargoCapacity.ToString()
                        : ""));
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// The Save and Load buttons only switch s_profileMode and redraw s_profilePanel beneath
        /// them. The status label is shared with the slot buttons, which write their success
        /// messages into it.
        /// </summary>
        private static Column BuildProfileSection()
        {
            var profileSection = new Column(2.pt()).AlignItemsStretch();

            var btnRow = new Row(2.pt()).AlignItemsCenter();
            var saveBtn = new ButtonText(Button.General, Loc("Save Profile"), () =>
            {
                s_profileMode = 1;
                RebuildProfilePanel();
            });
            var loadBtn = new ButtonText(Button.General, Loc("Load Profile"), () =>
            {
                s_profileMode = 2;
                RebuildProfilePanel();
            });
            btnRow.Add(saveBtn);
            btnRow.Add(loadBtn);
            profileSection.Add(btnRow);

            s_profilePanel = new Column(2.pt()).AlignItemsStretch();
            profileSection.Add(s_profilePanel);

            s_profileStatus = new Label(Loc(""));
            s_profileStatus.Color(new ColorRgba(180, 220, 180, 255));
            profileSection.Add(s_profileStatus);

            return profileSection;
        }

        /// <summary>
        /// Clears the panel first so that repeated clicks replace the slot rows instead of stacking
        /// them, then draws three slots for the current mode. The slot number shown is the index
        /// plus one.
        /// </summary>
        private static void RebuildProfilePanel()
        {
            if (s_profilePanel == null) return;
            s_profilePanel.Clear();
            if (s_profileMode == 0) return;

            for (int i = 0; i < 3; i++)
            {
                // The loop variable is copied so that each button's closure captures its own slot
                // rather than the final value of i.
                int slotIdx = i;
                bool hasProfile = WorldGenSettings.HasProfile(slotIdx);
                string existingName = WorldGenSettings.GetProfileName(slotIdx) ?? "";

                var slotRow = new Row(2.pt()).AlignItemsCenter();

                var slotLabel = new Label(Loc(ModTranslation.GetFmt("Slot {0}", slotIdx + 1)));
                slotLabel.Width(60f.Px());
                slotRow.Add(slotLabel);

                if (s_profileMode == 1) // Save mode
                {
                    var nameField = new TextField();
                    nameField.Placeholder(Loc("Profile name..."));
                    if (!string.IsNullOrEmpty(existingName)) nameField.Value(Loc(existingName));
                    // Starts as the stored name, so pressing Save without typing keeps the
                    // existing name. The handler below updates it on every edit.
                    string typedName = existingName;
                    nameField.OnValueChanged(val => { typedName = val ?? ""; });
                    slotRow.Add(nameField.MaxWidth(220f.Px()));

                    var saveBtn = new ButtonText(Button.General, Loc("Save"), () =>
                    {
                        // The status text changes only on success; a failed save leaves the
                        // previous message. The panel is then redrawn so its rows show the stored
                        // names again.
                        bool ok = WorldGenSettings.SaveProfile(slotIdx, typedName);
                        if (ok)
                            s_profileStatus.Value(Loc(ModTranslation.GetFmt("Saved to slot {0}", slotIdx + 1)));
                        RebuildProfilePanel();
                    });
                    slotRow.Add(saveBtn.MarginLeft(8f.Px()));
                }
                else // Load mode
                {
                    var nameLabel = new Label(Loc(hasProfile ? existingName : "(Empty)"));
                    nameLabel.Color(hasProfile ? new ColorRgba(220, 220, 220, 255) : new ColorRgba(140, 140, 140, 255));
                    slotRow.Add(nameLabel);

                    var loadBtn = new ButtonText(Button.General, Loc("Load"), () =>
                    {
                        // After a successful load the main content is rebuilt, so that every
                        // slider, dropdown and the shipyard field show the loaded values.
                        bool ok = WorldGenSettings.LoadProfile(slotIdx);
                        if (ok)
                        {
                            s_profileStatus.Value(Loc(ModTranslation.GetFmt("Loaded slot {0}", slotIdx + 1)));
                            RebuildMainContent();
                        }
                    });
                    // Empty slots keep the row but have their Load button disabled.
                    if (!hasProfile) loadBtn.RootElement.SetEnabled(false);
                    slotRow.Add(loadBtn.MarginLeft(Px.Auto));
                }

                s_profilePanel.Add(slotRow);
            }
        }

        /// <summary>
        /// Throws away and rebuilds the whole settings area; the Max Nodes, entity and preview
        /// containers are recreated, and their static fields are reassigned. The Max Nodes slider
        /// must be built before the entities, because it clamps MaxNodes and the entity budget
        /// depends on that value. The preview section is rebuilt too, so after a preset or profile
        /// load it starts hidden again.
        /// </summary>
        private static void RebuildMainContent()
        {
            if (s_mainContainer == null) return;
            s_mainContainer.Clear();

            // --- Preset row ---
            s_mainContainer.Add(MakePresetRow());

            // --- World Shape ---
            s_mainContainer.Add(new Title(Loc("World Shape")));
            // The formatter maps the slider position onto the range. For example, at 50% it shows
            // 2048 + 0.5 × 3952 = 4024.
            s_mainContainer.Add(MakeSlider(
                "World Size", 2048f, 6000f, WorldGenSettings.WorldSize,
                pct => Mathf.RoundToInt(2048f + pct.ToFloat() * (6000f - 2048f)).ToString().AsLoc(),
                val =>
                {
                    var newV = Mathf.RoundToInt(val);
                    // Small drags that round to the same size are ignored, so they do not trigger
                    // the slider and entity rebuilds below.
                    if (newV == WorldGenSettings.WorldSize) return;
                    WorldGenSettings.WorldSize = newV;
                    // World size sets the node range, so the Max Nodes slider is rebuilt, and
                    // MaxNodes is clamped to the new range there; the entities then follow its budget.
                    RebuildMaxNodesSlider();
                    BuildRestAndEntities();
                    RefreshPreview();
                },
                "How big the world map is. Larger = more room for nodes. Vanilla: 4096"));

            // A dedicated container lets a world size change swap out just this slider instead of
            // rebuilding the whole main content.
            s_maxNodesContainer = new Column(2.pt()).AlignItemsStretch();
            s_mainContainer.Add(s_maxNodesContainer);
            RebuildMaxNodesSlider();

            // --- Preview ---
            s_mainContainer.Add(BuildPreviewSection());

            // --- Entities and hostiles ---
            s_entityAndRestContainer = new Column(2.pt()).AlignItemsStretch();
            s_mainContainer.Add(s_entityAndRestContainer);
            BuildRestAndEntities();
        }

        /// <summary>
        /// Recomputes the node range for the current world size and clamps MaxNodes into it before
        /// building the slider; for example, 120 nodes with a range of 40..100 becomes 100.
        /// Math.Clamp throws if the minimum exceeds the maximum, so the two size functions must
        /// keep min ≤ max.
        /// </summary>
        private static void RebuildMaxNodesSlider()
        {
            if (s_maxNodesContainer == null) return;
            s_maxNodesContainer.Clear();
            var maxNodes = WorldGenSettings.GetMaxNodesForSize(WorldGenSettings.WorldSize);
            var minNodes = WorldGenSettings.GetMinNodesForSize(WorldGenSettings.WorldSize);
            WorldGenSettings.MaxNodes = Math.Clamp(WorldGenSettings.MaxNodes, minNodes, maxNodes);
            s_maxNodesContainer.Add(MakeSlider(
                "Max Nodes", minNodes, maxNodes, WorldGenSettings.MaxNodes,
                pct => Mathf.RoundToInt(minNodes + pct.ToFloat() * (maxNodes - minNodes)).ToString().AsLoc(),
                val =>
                {
                    var newV = Mathf.RoundToInt(val);
                    if (newV == WorldGenSettings.MaxNodes) return;
                    WorldGenSettings.MaxNodes = newV;
                    // The entities are clamped to the new budget and their sliders rebuilt with
                    // the new maximums. This is skipped while the entity section does not exist
                    // yet.
                    if (s_entityContainer != null)
                    {
                        WorldGenSettings.ClampEntitiesToBudget();
                        s_entityContainer.Clear();
                        BuildEntitySliders();
                    }
                    RefreshPreview();
                },
                "Total locations on the world map. Range depends on world size. Vanilla: 71"));
        }

        /// <summary>
        /// Gives the entity section a fresh column on each call. Entity counts are clamped to the
        /// budget before the sliders read them as starting values.
        /// </summary>
        private static void BuildRestAndEntities()
        {
            if (s_entityAndRestContainer == null) return;
            s_entityAndRestContainer.Clear();
            s_entityContainer = new Column(2.pt()).AlignItemsStretch();
            s_entityAndRestContainer.Add(s_entityContainer);
            WorldGenSettings.ClampEntitiesToBudget();
            BuildEntitySliders();
        }

        /// <summary>
        /// Each maximum is raised to at least its minimum, so the Math.Clamp calls below cannot
        /// receive min &gt; max. Equal bounds are then widened inside MakeSlider. The strings
        /// passed in are the setting keys used by WorldGenSettings.
        /// </summary>
        private static void BuildEntitySliders()
        {
            if (s_entityContainer == null) return;

            var minVillages = WorldGenSettings.GetMinForSetting("Villages");
            var minPOI = WorldGenSettings.GetMinForSetting("POI");
            var minWrecks = WorldGenSettings.GetMinForSetting("Wrecks");
            var minTreasure = WorldGenSettings.GetMinForSetting("Treasure");
            var minPirates = WorldGenSettings.GetMinForSetting("Pirates");

            var maxVillages = Math.Max(minVillages, WorldGenSettings.GetMaxForSetting("Villages"));
            var maxPOI = Math.Max(minPOI, WorldGenSettings.GetMaxForSetting("POI"));
            var maxWrecks = Math.Max(minWrecks, WorldGenSettings.GetMaxForSetting("Wrecks"));
            var maxTreasure = Math.Max(minTreasure, WorldGenSettings.GetMaxForSetting("Treasure"));
            var maxPirates = Math.Max(minPirates, WorldGenSettings.GetMaxForSetting("Pirates"));

            int totalBudget = WorldGenSettings.GetAvailableEntityBudget();

            s_entityContainer.Add(new Title(Loc("Entities")));
            s_entityContainer.Add(new Label(Loc(ModTranslation.GetFmt("Available node budget: {0} (from {1} nodes)", totalBudget, WorldGenSettings.MaxNodes))).Color(new ColorRgba(200, 200, 140, 255)));

            s_entityContainer.Add(MakeSlider("Mines & Rigs", minPOI, maxPOI,
                Math.Clamp(WorldGenSettings.MaxPOI, minPOI, maxPOI),
                pct => Mathf.RoundToInt(minPOI + pct.ToFloat() * (maxPOI - minPOI)).ToString().AsLoc(),
                val =>
                {
                    var newV = Mathf.RoundToInt(val);
                    if (newV == WorldGenSettings.MaxPOI) return;
                    WorldGenSettings.MaxPOI = newV;
                    // The selections array is resized to the new count. The dropdown list is then
                    // rebuilt on a later scheduler tick rather than inside this slider's change
                    // handler.
                    WorldGenSettings.ResizePOISelections();
                    if (s_poiDropdownContainer != null)
                        s_poiDropdownContainer.RootElement.schedule.Execute(() => RebuildPOIDropdowns()).ExecuteLater(0);
                    RefreshPreview();
                },
                ModTranslation.GetFmt("Total mines and oil rigs on the map. Max: {0}. Vanilla: 18", maxPOI)));

            s_entityContainer.Add(MakeSlider("Cargo Ship Wrecks", minWrecks, maxWrecks,
                Math.Clamp(WorldGenSettings.CargoShipWrecks, minWrecks, maxWrecks),
                pct => Mathf.RoundToInt(minWrecks + pct.ToFloat() * (maxWrecks - minWrecks)).ToString().AsLoc(),
                val =>
                {
                    // MakeSlider only calls this when the rounded value changes, so no
                    // unchanged-value check is needed here.
                    WorldGenSettings.CargoShipWrecks = Mathf.RoundToInt(val);
                    RefreshPreview();
                },
                ModTranslation.GetFmt("Discoverable ship wrecks that unlock cargo ship tech. Max: {0}. Vanilla: 4", maxWrecks)));

            s_entityContainer.Add(MakeSlider("Treasure Nodes", minTreasure, maxTreasure,
                Math.Clamp(WorldGenSettings.TreasureNodes, minTreasure, maxTreasure),
                pct => Mathf.RoundToInt(minTreasure + pct.ToFloat() * (maxTreasure - minTreasure)).ToString().AsLoc(),
                val =>
                {
                    WorldGenSettings.TreasureNodes = Mathf.RoundToInt(val);
                    RefreshPreview();
                },
                ModTranslation.GetFmt("Locations with extra loot, always guarded by pirates. Max: {0}. Vanilla: 10", maxTreasure)));

            s_entityContainer.Add(MakeSlider("Max Villages", minVillages, maxVillages,
                Math.Clamp(WorldGenSettings.MaxVillages, minVillages, maxVillages),
                pct => Mathf.RoundToInt(minVillages + pct.ToFloat() * (maxVillages - minVillages)).ToString().AsLoc(),
                val =>
                {
                    WorldGenSettings.MaxVillages = Mathf.RoundToInt(val);
                    RefreshPreview();
                },
                ModTranslation.GetFmt("Trading settlements on the map. Max: {0}. Vanilla: 8", maxVillages)));

            // The value is stored in tenths and shown as a multiplier: the range 5..30 displays as
            // 0.5x..3.0x, and a 20% position gives 5 + 5 = 10, shown as "1.0x".
            s_entityContainer.Add(MakeSlider("Loot Multiplier", 5f, 30f, WorldGenSettings.LootMultiplier,
                pct => $"{(5f + pct.ToFloat() * (30f - 5f)) / 10f:F1}x".AsLoc(),
                val => WorldGenSettings.LootMultiplier = Mathf.RoundToInt(val),
                "Multiplies the amount of resources found at locations. Vanilla: 1.0x"));

            s_entityContainer.Add(new Title(Loc("Hostiles")));
            s_entityContainer.Add(MakeSlider("Max Pirates", minPirates, maxPirates,
                Math.Clamp(WorldGenSettings.MaxPirates, minPirates, maxPirates),
                pct => Mathf.RoundToInt(minPirates + pct.ToFloat() * (maxPirates - minPirates)).ToString().AsLoc(),
                val =>
                {
                    WorldGenSettings.MaxPirates = Mathf.RoundToInt(val);
                    RefreshPreview();
                },
                ModTranslation.GetFmt("Total pirate encounters on the map. Max: {0}. Vanilla: ~35", maxPirates)));

            // --- POI dropdown list ---
            s_entityContainer.Add(new Title(Loc("Mines & Rigs Selection")));
            s_poiDropdownContainer = new Column(2.pt()).AlignItemsStretch();
            s_entityContainer.Add(s_poiDropdownContainer);
            // The resize comes before the dropdowns are built, so each slot's change handler
            // writes to an index that exists in POISelections.
            WorldGenSettings.ResizePOISelections();
            RebuildPOIDropdowns();

            // This method also runs after profile loads and presets through RebuildMainContent, so
            // the shipyard field is refreshed here to match the setting.
            RefreshShipyardCapField();
        }

        /// <summary>
        /// Draws one dropdown per POI slot. The options are type indices 0..N-1, each shown as an
        /// icon and a name from the parallel POITypeIcons and POITypeNames arrays. A selection
        /// writes its index straight into that slot of POISelections.
        /// </summary>
        private static void RebuildPOIDropdowns()
        {
            if (s_poiDropdownContainer == null) return;
            s_poiDropdownContainer.Clear();
            for (int i = 0; i < WorldGenSettings.MaxPOI; i++)
            {
                int slotIndex = i;
                // A slot past the end of the array shows type 0. A stored index outside the name
                // list is not applied, so the dropdown keeps its default.
                int current = (i < WorldGenSettings.POISelections.Length) ? WorldGenSettings.POISelections[i] : 0;
                var dd = new Dropdown<int>(new Dropdown<int>.OptionFactory((typeIdx, _, __) =>
                    {
                        var optionRow = new Row(2.pt()).AlignItemsCenter();
                        var icon = new Icon(WorldGenSettings.POITypeIcons[typeIdx]);
                        icon.Height(40f.Px()).Width(40f.Px());
                        optionRow.Add(icon);
                        optionRow.Add(new Label(Loc(WorldGenSettings.POITypeNames[typeIdx])));
                        return optionRow;
                    }))
                    .SetOptions(MakePOIIndexArray())
                    .Label(Loc(ModTranslation.GetFmt("Slot {0}", slotIndex + 1)))
                    .LabelWidth(LABEL_WIDTH)
                    .OnValueChanged((typeIdx, _) => { WorldGenSettings.POISelections[slotIndex] = typeIdx; });
                if (current >= 0 && current < WorldGenSettings.POITypeNames.Length)
                    dd.SetValue(current, false);
                s_poiDropdownContainer.Add(dd);
            }
        }

        /// <summary>
        /// Returns the identity list of POI type indices; with three type names it returns {0, 1,
        /// 2}.
        /// </summary>
        private static int[] MakePOIIndexArray()
        {
            var arr = new int[WorldGenSettings.POITypeNames.Length];
            for (int j = 0; j < arr.Length; j++) arr[j] = j;
            return arr;
        }

        /// <summary>
        /// The buttons list is filled while the loop runs, so by the time any button is clicked its
        /// closure sees every button. A click applies the preset, marks only that button as
        /// selected, and rebuilds the main content, which replaces this row with fresh buttons.
        /// </summary>
        private static Row MakePresetRow()
        {
            var row = new Row(2.pt()).AlignItemsCenter();
            row.Add(new Label(Loc("Preset")).Width(LABEL_WIDTH)
                            .Tooltip(Loc("Pick a preset to quickly set all values. You can still adjust individual settings after.")));

            var buttons = new List<ButtonText>();
            for (int i = 0; i < WorldGenSettings.PresetLabels.Length; i++)
            {
                int idx = i;
                var btn = new ButtonText(Button.ToggleGroup, Loc(WorldGenSettings.PresetLabels[i]), () =>
                {
                    WorldGenSettings.ApplyPreset(idx);
                    for (int b = 0; b < buttons.Count; b++)
                        if (b == idx) buttons[b].Selected(true);
                        else buttons[b].Selected(false);
                    RebuildMainContent();
                });
                buttons.Add(btn);
                row.Add(btn);
            }

            return row;
        }

        /// <summary>
        /// Builds a row of toggle-group buttons. The button at index selected starts marked, and a
        /// click calls onChange with its index before moving the mark to that button. A selected
        /// value outside the options leaves every button unmarked.
        /// </summary>
        private static Row MakeButtonGroup(string label, string[] options, int selected, Action<int> onChange, string? tooltip = null)
        {
            var row = new Row(2.pt()).AlignItemsCenter();
            var lbl = new Label(Loc(label)).Width(LABEL_WIDTH);
            if (tooltip != null)
                lbl.Tooltip(Loc(tooltip));
            row.Add(lbl);

            var buttons = new List<ButtonText>();
            for (int i = 0; i < options.Length; i++)
            {
                int idx = i;
                var btn = new ButtonText(Button.ToggleGroup, Loc(options[i]), () =>
                {
                    onChange(idx);
                    for (int b = 0; b < buttons.Count; b++)
                        if (b == idx) buttons[b].Selected(true);
                        else buttons[b].Selected(false);
                });
                if (i == selected) btn.Selected(true);
                buttons.Add(btn);
                row.Add(btn);
            }
            return row;
        }

        private static Slider MakeSlider(string label, float min, float max, float value,
            Func<Percent, LocStrFormatted> formatter, Action<float> onChange, string? tooltip = null)
        {
            // A degenerate range such as min == max == 3 is widened to 3..4 so the slider always
            // has a span; a drag past the real maximum snaps back to it. The callers pass
            // Math.Max(min, max), which can produce equal bounds when the budget is exhausted.
            float realMax = max;
            // With max widened, the clamp below lets values up to min + 1, while the change
            // handler caps at realMax.
            if (max <= min) max = min + 1f;
            float clamped = Mathf.Clamp(value, min, max);
            var slider = new Slider()
                .Range(min, max)
                .Label(Loc(label))
                .LabelWidth(LABEL_WIDTH)
                .ValueFormatter(formatter);

            // Round values to integers to avoid floating-point drag spam
            int lastRounded = Mathf.RoundToInt(clamped);
            slider.Value(lastRounded);
            slider.OnValueChanged((oldVal, newVal) =>
            {
                // Example: bounds of 3..3 are widened to 3..4 with realMax 3. A drag to 3.8 gives
                // Min(3.8, 3) = 3, which rounds to 3 and matches lastRounded, so the slider is set
                // back to 3 and onChange is not called.
                int newRounded = Mathf.RoundToInt(Math.Min(newVal, realMax));
                if (newRounded == lastRounded)
                {
                    // Float noise, not a real integer change — silently correct to prevent loop
                    if (Mathf.Abs(newVal - newRounded) > 0.001f)
                        slider.Value(newRounded);
                    return;
                }
                lastRounded = newRounded;
                // The slider is snapped to the integer before the callback runs. If setting the
                // value re-enters this handler, newRounded then equals lastRounded and the handler
                // returns early.
                slider.Value(newRounded);
                onChange(newRounded);
            });

            if (tooltip != null)
            {
                // The tooltip is attached to the slider's private label field, found by
                // reflection. If that field is missing, the slider is built without a tooltip.
                var labelField = typeof(Slider).GetField("m_label",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (labelField != null)
                {
                    var mafiLabel = (Label)labelField.GetValue(slider);
                    mafiLabel.Tooltip(Loc(tooltip));
                }
            }

            return slider;
        }
        /// <summary>
        /// Does nothing before the preview section exists. If the layout build fails, only the
        /// exception message is logged and the previous data is kept, but a repaint is still
        /// requested.
        /// </summary>
        private static void RefreshPreview()
        {
            if (s_previewElement == null) return;
            try { s_previewData = WorldGenGenerator.BuildPreviewLayout(PreviewSeed()); }
            catch (Exception ex) { UnityEngine.Debug.Log($"[WG++] BuildPreviewLayout EXCEPTION: {ex.Message}"); }
            s_previewElement.MarkDirtyRepaint();
        }

        /// <summary>
        /// Works in three states. With the toggle off, nothing is shown. With the toggle on, only
        /// the confirm button is shown. After the confirm click, the legend and map are shown and
        /// the layout is recomputed. Turning the toggle off hides both rows again. The layout is
        /// still computed once while building, even though it stays hidden.
        /// </summary>
        private static Column BuildPreviewSection()
        {
            var section = new Column(2.pt()).AlignItemsStretch();

            try
            {
                section.Add(new Title(Loc("Map Preview")));

                // Inner content — hidden by default
                var previewContent = new Column(2.pt()).AlignItemsStretch();
                previewContent.Visible(false);

                // Confirm row: shown when toggle is ON but content hidden yet
                var confirmRow = new Row(2.pt()).AlignItemsCenter();
                confirmRow.Visible(false);

                // Toggle row: "Show Preview [●]"
                var toggleRow = new Row(2.pt()).AlignItemsCenter();
                toggleRow.Add(new Label(Loc("Show Preview")));
                var toggle = new Toggle(true);
                toggle.Value(false); // default off
                toggle.OnValueChanged(show =>
                {
                    if (show)
                    {
                        confirmRow.Visible(true);
                    }
                    else
                    {
                        // Toggled off: hide confirm + content
                        confirmRow.Visible(false);
                        previewContent.Visible(false);
                    }
                });
                toggleRow.Add(toggle);
                section.Add(toggleRow);

                // Confirm button: "This will spoil the map! Are you sure?"
                var confirmBtn = new ButtonText(Button.General, Loc("This will spoil the map! Are you sure?"), () =>
                {
                    // Hide confirm row, show preview content
                    confirmRow.Visible(false);
                    previewContent.Visible(true);
                    RefreshPreview();
                });
                confirmRow.Add(confirmBtn);
                section.Add(confirmRow);

                var legendRow = new Row(8.pt()).AlignItemsCenter();
                // The legend colours are the 0..255 forms of the node colours in DrawPreview; for
                // example, Village 0.9 × 255 ≈ 230.
                AddLegendItem(legendRow, "Home", new ColorRgba(255, 255, 255, 255));
                AddLegendItem(legendRow, "Village", new ColorRgba(255, 230, 50, 255));
                AddLegendItem(legendRow, "Mine/Rig", new ColorRgba(77, 153, 255, 255));
                AddLegendItem(legendRow, "Pirate", new ColorRgba(255, 50, 50, 255));
                AddLegendItem(legendRow, "Treasure", new ColorRgba(50, 230, 77, 255));
                AddLegendItem(legendRow, "Wreck", new ColorRgba(255, 153, 25, 255));
                AddLegendItem(legendRow, "Empty", new ColorRgba(128, 128, 128, 255));
                previewContent.Add(legendRow);

                // A fixed 350×350 element whose mesh is drawn by DrawPreview whenever it is marked
                // dirty. It replaces any element from an earlier rebuild.
                s_previewElement = new VisualElement();
                s_previewElement.style.width = 350f;
                s_previewElement.style.height = 350f;
                s_previewElement.style.alignSelf = Align.FlexStart;
                s_previewElement.style.backgroundColor = StyleKeyword.None;
                s_previewElement.style.marginTop = 8f;
                s_previewElement.style.borderTopLeftRadius = 4f;
                s_previewElement.style.borderTopRightRadius = 4f;
                s_previewElement.style.borderBottomLeftRadius = 4f;
                s_previewElement.style.borderBottomRightRadius = 4f;
                s_previewElement.generateVisualContent += DrawPreview;

                try { s_previewData = WorldGenGenerator.BuildPreviewLayout(PreviewSeed()); }
                catch (Exception ex) { UnityEngine.Debug.Log($"[WG++] BuildPreviewLayout EXCEPTION: {ex.Message}"); }

                previewContent.RootElement.Add(s_previewElement);
                s_previewElement.MarkDirtyRepaint();

                section.Add(previewContent);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log($"[WG++] BuildPreviewSection EXCEPTION: {ex}");
            }

            return section;
        }

        private static void AddLegendItem(Row row, string text, ColorRgba color)
        {
            // The text is translated before the bullet is added, so the bullet itself is never
            // looked up for translation.
            row.Add(new Label(Loc("● " + ModTranslation.Get(text))).Color(color));
        }

        /// <summary>
        /// Paints the background, then the edges, then the nodes, so nodes sit on top of the lines.
        /// Each normalised coordinate v maps to pad + v × (size − 2 × pad); for example, with width
        /// 350, x = 0.5 lands at 25 + 150 = 175. Xs, Ys and Kinds are indexed together, so they
        /// must have equal lengths.
        /// </summary>
        private static void DrawPreview(MeshGenerationContext mgc)
        {
            if (s_previewData == null || s_previewElement == null) return;
            var r = s_previewElement.contentRect;
            // Returns until layout has given the element a real size, since a zero-sized rect has
            // nothing to draw.
            if (r.width < 1f || r.height < 1f) return;

            var painter = mgc.painter2D;
            float w = r.width, h = r.height;
            float pad = 25f;

            // Fourteen horizontal bands form a gradient. t runs from 0 on the top band to 1 on the
            // bottom band (i / 13), shading from the darker blue to the lighter one.
            int bandCount = 14;
            float bandH = h / bandCount;
            for (int i = 0; i < bandCount; i++)
            {
                float t = (float)i / (bandCount - 1);
                float red   = Mathf.Lerp(0.04f, 0.10f, t);
                float green = Mathf.Lerp(0.08f, 0.18f, t);
                float blue  = Mathf.Lerp(0.18f, 0.35f, t);
                painter.fillColor = new Color(red, green, blue);
                painter.BeginPath();
                painter.MoveTo(new Vector2(0, i * bandH));
                painter.LineTo(new Vector2(w, i * bandH));
                painter.LineTo(new Vector2(w, (i + 1) * bandH));
                painter.LineTo(new Vector2(0, (i + 1) * bandH));
                painter.ClosePath();
                painter.Fill();
            }

            painter.lineWidth = 1f;
            painter.strokeColor = new Color(1f, 1f, 1f, 0.6f);
            if (s_previewData.Edges != null)
            {
                foreach (var edge in s_previewData.Edges)
                {
                    int a = edge[0], b = edge[1];
                    // Edges whose endpoints fall outside the node list are skipped instead of
                    // throwing.
                    if (a < 0 || b < 0 || a >= s_previewData.Xs.Count || b >= s_previewData.Xs.Count) continue;
                    float x1 = pad + s_previewData.Xs[a] * (w - 2 * pad);
                    float y1 = pad + s_previewData.Ys[a] * (h - 2 * pad);
                    float x2 = pad + s_previewData.Xs[b] * (w - 2 * pad);
                    float y2 = pad + s_previewData.Ys[b] * (h - 2 * pad);
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(x1, y1));
                    painter.LineTo(new Vector2(x2, y2));
                    painter.Stroke();
                }
            }

            for (int i = 0; i < s_previewData.Xs.Count; i++)
            {
                float px = pad + s_previewData.Xs[i] * (w - 2 * pad);
                float py = pad + s_previewData.Ys[i] * (h - 2 * pad);
                float radius; Color color;
                // Each kind gets the colour shown in the legend. Any kind not listed, including
                // empty nodes, falls through to the small grey dot.
                switch (s_previewData.Kinds[i])
                {
                    case WorldGenGenerator.NodeKind.Home:    color = new Color(1.0f, 1.0f, 1.0f); radius = 6f; break;
                    case WorldGenGenerator.NodeKind.Village: color = new Color(1.0f, 0.9f, 0.2f); radius = 4f; break;
                    case WorldGenGenerator.NodeKind.Mine:    color = new Color(0.3f, 0.6f, 1.0f); radius = 4f; break;
                    case WorldGenGenerator.NodeKind.Pirate:  color = new Color(1.0f, 0.2f, 0.2f); radius = 3.5f; break;
                    case WorldGenGenerator.NodeKind.Treasure:color = new Color(0.2f, 0.9f, 0.3f); radius = 4f; break;
                    case WorldGenGenerator.NodeKind.Wreck:   color = new Color(1.0f, 0.6f, 0.1f); radius = 3.5f; break;
                    default:                                 color = new Color(0.5f, 0.5f, 0.5f); radius = 2.5f; break;
                }
                painter.fillColor = color;
                painter.BeginPath();
                painter.Arc(new Vector2(px, py), radius, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Fill();
            }
        }

        // ---- Helpers ----

        private static LocStrFormatted Loc(string text)
        {
            // The text is translated first, then registered as an already-localised string. Its
            // key comes from the translated text's hash, so identical texts share a key.
            text = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr("WGP_" + text.GetHashCode().ToString("X"), text).AsFormatted;
        }
    }
}

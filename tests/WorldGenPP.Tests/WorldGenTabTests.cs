/*
 * Drives the new-game window's WorldGen tab through a simulated player and checks that toggles,
 * presets, sliders, mine-slot dropdowns, profiles, the map preview and the shipyard cap field
 * write into the static WorldGenSettings and refresh the other controls. Each test first resets
 * those shared static settings and then opens the window through Open, which stores it so Dispose
 * can close it. Controls are located by walking the component tree and matching a label, text or
 * placeholder. The last two tests call the budget and node-range rules on the settings directly,
 * with no UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mafi.Core.Mods;
using Mafi.Unity;
using Mafi.Unity.MainMenu.NewGame;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;
using WorldGenPP.Campaign;
using Xunit;
using S = WorldGenPP.WorldGenSettings;

namespace WorldGenPP.Tests;

/// <summary>
/// xUnit creates a fresh instance for each test and disposes it afterwards, so the window a test
/// opened is closed even when one of its assertions throws.
/// </summary>
public class WorldGenTabTests : IDisposable
{
    /// <summary>
    /// Holds the window most recently opened by Open. It stays null if a test never opens one,
    /// which is why Dispose uses the null-conditional call.
    /// </summary>
    private NewGameWindow m_window;

    public void Dispose() => m_window?.Close();

    /// <summary>
    /// Opens the new-game window on the given host, or on the shared TestHost.Main by default. It
    /// then selects the tab at index 3 and returns that tab's content as the root for every control
    /// lookup.
    /// </summary>
    private UiComponent Open(Main main = null)
    {
        m_window = (main ?? TestHost.Main).OpenNewGameWindow();
        Player.SelectTab(m_window.Tabs, 3);
        return m_window.Tabs.Tabs[3].Content;
    }

    /// <summary>
    /// Lists descendants depth-first: each child comes before its own descendants because of
    /// Prepend. The root itself is not included.
    /// </summary>
    private static IEnumerable<UiComponent> All(UiComponent c) => c.AllChildren.SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// First throws when nothing matches, so a control that is missing fails the test with an
    /// exception rather than returning null.
    /// </summary>
    private static T Find<T>(UiComponent root, Func<T, bool> match) where T : UiComponent => All(root).OfType<T>().First(match);
    private static Slider Slider(UiComponent tab, string label) => Find<Slider>(tab, s => s.LabelText == label);
    private static ButtonText Button(UiComponent tab, string text) => Find<ButtonText>(tab, b => b.Text == text);
    private static bool HasLabel(UiComponent c, string text) => All(c).OfType<Label>().Any(l => l.GetText().Value == text);
    /// <summary>
    /// A toggle has no text of its own here, so it is matched by a label anywhere under its parent.
    /// </summary>
    private static Toggle ToggleBy(UiComponent tab, string label) => Find<Toggle>(tab, t => HasLabel(t.Parent, label));
    private static TextField CapField(UiComponent tab) => Find<TextField>(tab, f => f.PlaceholderText == "0 = vanilla");
    private static List<Dropdown<int>> Slots(UiComponent tab) => All(tab).OfType<Dropdown<int>>().ToList();
    /// <summary>
    /// A component counts as shown only when it and every ancestor are visible. The recursion ends
    /// at a null parent, which returns true.
    /// </summary>
    private static bool Shown(UiComponent c) => c == null || (c.IsVisible && Shown(c.Parent));
    /// <summary>
    /// Slots are numbered from 1 on disk, so slot 0 maps to worldgen_profile_1.txt. CreateDirectory
    /// makes sure the folder exists before a test deletes or reads the files.
    /// </summary>
    private static string ProfilePath(int slot) =>
        Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(CampaignPaths.Root)).FullName, "worldgen_profile_" + (slot + 1) + ".txt");

    [Fact]
    public void Tab_IsAddedAtIndex3_AndTheEnableToggleShowsAndHidesTheSettings()
    {
        TestHost.ResetSettings();
        // Records the log length so the final check only scans lines written during this test.
        int logged = UnityEngine.Debug.Lines.Count;
        UiComponent tab = Open();

        Tab wg = m_window.Tabs.Tabs[3];
        Assert.Equal("WorldGen", wg.Title.Value);
        Assert.True(File.Exists(wg.Icon.AssetFile), "the tab's icon is found among the mod's files");
        Assert.True(Shown(ToggleBy(tab, "Enable Custom WorldGen")));
        Assert.False(Shown(Slider(tab, "World Size")));

        Player.SetToggle(ToggleBy(tab, "Enable Custom WorldGen"), true);
        Assert.True(S.Enabled);
        Assert.True(Shown(Slider(tab, "World Size")));

        Player.SetToggle(ToggleBy(tab, "Enable Custom WorldGen"), false);
        Assert.False(S.Enabled);
        Assert.False(Shown(Slider(tab, "World Size")));
        Assert.DoesNotContain(UnityEngine.Debug.Lines.Skip(logged), l => l.Contains("EXCEPTION"));
    }

    [Fact]
    public void Preset_SetsEverySetting_AndRefreshesTheControls()
    {
        TestHost.ResetSettings();
        UiComponent tab = Open();

        Assert.True(Player.Click(Button(tab, "Large")));

        Assert.Equal((5000, 110, 12, 26, 6, 14, 12, 50), (S.WorldSize, S.MaxNodes, S.MaxVillages, S.MaxPOI,
            S.CargoShipWrecks, S.TreasureNodes, S.LootMultiplier, S.MaxPirates));
        Assert.Equal("5000", Slider(tab, "World Size").DisplayedValue);
        Assert.Equal("110", Slider(tab, "Max Nodes").DisplayedValue);
        Assert.Equal(26f, Slider(tab, "Mines & Rigs").CurrentValue);
        Assert.Equal("1.2x", Slider(tab, "Loot Multiplier").DisplayedValue);
        // The number of mine-slot dropdowns follows MaxPOI, which the Large preset sets to 26.
        Assert.Equal(26, Slots(tab).Count);
    }

    [Fact]
    public void WorldSizeChange_RebuildsTheNodeRange_AndClampsTheNodeCount()
    {
        TestHost.ResetSettings();
        UiComponent tab = Open();
        Player.Click(Button(tab, "Huge"));
        Assert.Equal(160, S.MaxNodes);

        // A 2048 world allows only 70 to 80 nodes, so the Huge preset's 160 is clamped to 80, and
        // the slider range and the budget label are rebuilt from that.
        Player.Slide(Slider(tab, "World Size"), 2048);

        Assert.Equal(2048, S.WorldSize);
        Assert.Equal(80, S.MaxNodes);
        Slider nodes = Slider(tab, "Max Nodes");
        Assert.Equal((70f, 80f, 80f), (nodes.Min, nodes.Max, nodes.CurrentValue));
        Assert.Equal("80", nodes.DisplayedValue);
        // The entities follow the smaller budget.
        Assert.True(HasLabel(tab, "Available node budget: 79 (from 80 nodes)"));
        // Treasure and pirates are cut down to fit the 79-node budget, and the pirate slider's
        // maximum shrinks with them.
        Assert.Equal((19, 55), (S.TreasureNodes, S.MaxPirates));
        Assert.Equal(55f, Slider(tab, "Max Pirates").Max);
    }

    [Fact]
    public void EntitySliders_StayInTheNodeBudget_WhenNodesShrink()
    {
        TestHost.ResetSettings();
        UiComponent tab = Open();
        Player.Click(Button(tab, "Huge"));

        Player.Slide(Slider(tab, "Max Nodes"), 77);

        // 76 nodes left: pirates beyond the guards go first, then treasure (which frees guards).
        Assert.Equal((16, 36, 8, 16, 52), (S.MaxVillages, S.MaxPOI, S.CargoShipWrecks, S.TreasureNodes, S.MaxPirates));
        Assert.True(HasLabel(tab, "Available node budget: 76 (from 77 nodes)"));
        Slider treasure = Slider(tab, "Treasure Nodes"), pirates = Slider(tab, "Max Pirates"), wrecks = Slider(tab, "Cargo Ship Wrecks");
        Assert.Equal((16f, 16f), (treasure.CurrentValue, treasure.Max));
        Assert.Equal((52f, 52f), (pirates.CurrentValue, pirates.Max));

        // The budget is already full, so a slide to 40 is held at the current 8; moving down to 3
        // is accepted.
        Player.Slide(wrecks, 40);
        Assert.Equal(8, S.CargoShipWrecks);
        Player.Slide(wrecks, 3);
        Assert.Equal(3, S.CargoShipWrecks);
    }

    [Fact]
    public void MineSlots_PickAType_AndFollowTheMinesCount()
    {
        TestHost.ResetSettings();
        UiComponent tab = Open();
        List<Dropdown<int>> slots = Slots(tab);
        // The default Mines & Rigs count gives 18 slots, and each slot is labelled from 1.
        Assert.Equal(18, slots.Count);
        Assert.Equal("Slot 3", slots[2].LabelText);

        Assert.True(Player.Pick(slots[2], 5));

        Assert.Equal(5, S.POISelections[2]);
        Assert.True(HasLabel(slots[2].SelectedView, "Titanium mine"));
        Assert.True(File.Exists(Find<Icon>(slots[2].SelectedView, _ => true).AssetFile));

        Player.Slide(Slider(tab, "Mines & Rigs"), 20);
        Assert.Equal(20, S.POISelections.Length);
        // Frames are run so the dropdown list is rebuilt before it is queried again. The earlier
        // list is stale, which is why the slots are fetched anew.
        TestHost.Main.RunFrames(0.1f);

        slots = Slots(tab);
        Assert.Equal(20, slots.Count);
        Assert.Equal(5, slots[2].SelectedValue);
        // A newly added slot starts on the type at its index modulo the number of POI types, while
        // existing slots keep their choice.
        Assert.Equal(19 % S.POITypeIds.Length, slots[19].SelectedValue);
    }

    [Fact]
    public void Profiles_SaveToDisk_AndLoadInARestartedHost_RefreshingEveryControl()
    {
        TestHost.ResetSettings();
        // Removes slots 1 and 3 from disk so that slot 3 shows "(Empty)" and its Load button is
        // rejected later.
        File.Delete(ProfilePath(0));
        File.Delete(ProfilePath(2));
        UiComponent tab = Open();
        Player.Click(Button(tab, "Large"));
        Player.Slide(Slider(tab, "Max Nodes"), 120);
        Player.Pick(Slots(tab)[0], 6);
        Player.Type(CapField(tab), "5000");

        Player.Click(Button(tab, "Save Profile"));
        Player.Type(Find<TextField>(tab, f => f.PlaceholderText == "Profile name..."), "Big one");
        Assert.True(Player.Click(Button(tab, "Save")));
        Assert.True(HasLabel(tab, "Saved to slot 1"));
        Assert.Contains("name=Big one", File.ReadAllLines(ProfilePath(0)));

        // A restarted host: only what is on disk carries over.
        S.ApplyPreset(1);
        // Clears the fields the load must restore, so the later asserts can only pass if the
        // values come from the file.
        S.ShipyardCargoCapacity = 0;
        S.POISelections = null;
        m_window.Close();
        var restarted = Main.Create(new ModSpec(null, new ModManifest("worldgen-plus-plus", TestHost.ModFolder)),
            new ModSpec(null, new ModManifest("cheat-plus-plus", TestHost.ModFolder)));
        tab = Open(restarted);
        Player.Click(Button(tab, "Load Profile"));
        Assert.True(HasLabel(tab, "Big one"));
        Assert.True(HasLabel(tab, "(Empty)"));
        // The last Load button belongs to the empty slot, so the click is refused.
        Assert.False(Player.Click(All(tab).OfType<ButtonText>().Where(b => b.Text == "Load").Last()));

        Assert.True(Player.Click(Button(tab, "Load")));

        Assert.True(HasLabel(tab, "Loaded slot 1"));
        Assert.Equal((5000, 120, 26, 6, 5000), (S.WorldSize, S.MaxNodes, S.MaxPOI, S.POISelections[0], S.ShipyardCargoCapacity));
        Assert.Equal(5000f, Slider(tab, "World Size").CurrentValue);
        Assert.Equal("120", Slider(tab, "Max Nodes").DisplayedValue);
        Assert.Equal(12f, Slider(tab, "Max Villages").CurrentValue);
        Assert.Equal(6, Slots(tab)[0].SelectedValue);
        Assert.Equal(26, Slots(tab).Count);
        Assert.Equal("5000", CapField(tab).GetText());
        _ = TestHost.Main;
    }

    [Fact]
    public void MapPreview_DrawsOnlyAfterTheSpoilerConfirmation_AndRedrawsOnChanges()
    {
        TestHost.ResetSettings();
        UiComponent tab = Open();
        Player.SetToggle(ToggleBy(tab, "Enable Custom WorldGen"), true);
        // Counts the mesh generations recorded while the action and a short frame run take place.
        // It keeps only those for elements inside this tab, so an empty result means the preview
        // did not redraw.
        List<MeshGenerationContext> Drawn(Action act)
        {
            int n = MeshGenerationContext.History.Count;
            act();
            TestHost.Main.RunFrames(0.05f);
            return MeshGenerationContext.History.Skip(n).Where(c => tab.RootElement.Contains(c.visualElement)).ToList();
        }

        ButtonText confirm = Button(tab, "This will spoil the map! Are you sure?");
        Assert.False(Shown(confirm));
        Assert.Empty(Drawn(() => Player.SetToggle(ToggleBy(tab, "Show Preview"), true)));
        Assert.True(Shown(confirm));

        List<string> ops = Drawn(() => Player.Click(confirm)).Single().painter2D.Operations;

        Assert.False(Shown(confirm));
        // With the default 71 nodes, one arc is drawn per node.
        Assert.Equal(71, ops.Count(o => o.StartsWith("Arc ")));
        Assert.Equal(14 + 71, ops.Count(o => o == "Fill"));
        Assert.Contains("Stroke", ops);
        int home = ops.FindIndex(o => o.StartsWith("Arc "));
        // The first arc is a full circle of radius 6 drawn with a white fill set two operations
        // earlier.
        Assert.Equal(("fillColor RGBA(1, 1, 1, 1)", " 6 0deg 360deg"), (ops[home - 2], ops[home].Substring(ops[home].IndexOf(")") + 1)));

        ops = Drawn(() => Player.Slide(Slider(tab, "Max Nodes"), 100)).Single().painter2D.Operations;
        Assert.Equal(100, ops.Count(o => o.StartsWith("Arc ")));
        ops = Drawn(() => Player.Slide(Slider(tab, "World Size"), 2048)).Single().painter2D.Operations;
        // At size 2048 the node count is clamped to 80, so the redraw has 80 arcs.
        Assert.Equal(80, ops.Count(o => o.StartsWith("Arc ")));

        Player.SetToggle(ToggleBy(tab, "Show Preview"), false);
        // With the preview switched off, a settings change triggers no redraw.
        Assert.Empty(Drawn(() => Player.Slide(Slider(tab, "Max Nodes"), 90)));
    }

    [Fact]
    public void ShipyardField_StoresEdits_OnlyWithTheCompanionModLoaded()
    {
        TestHost.ResetSettings();
        TextField field = CapField(Open());
        Assert.True(field.IsEnabled);

        Player.Type(field, "2500");
        Assert.Equal(2500, S.ShipyardCargoCapacity);
        Player.Type(field, "12000000");
        // Input above 9,999,999 is clamped, and the field text is rewritten to the clamped value.
        Assert.Equal((9_999_999, "9999999"), (S.ShipyardCargoCapacity, field.GetText()));
        Player.Type(field, "-4");
        Player.Type(field, "lots");
        // Negative and non-numeric input is ignored, so the last accepted value stays.
        Assert.Equal(9_999_999, S.ShipyardCargoCapacity);
        // Blank input resets the cap to 0.
        Player.Type(field, " ");
        Assert.Equal(0, S.ShipyardCargoCapacity);
        m_window.Close();

        // This host lacks the cheat-plus-plus mod, so the field is disabled and typing into it
        // stores nothing.
        var without = Main.Create(new ModSpec(null, new ModManifest("worldgen-plus-plus", TestHost.ModFolder)));
        field = CapField(Open(without));
        _ = TestHost.Main;
        Assert.False(field.IsEnabled);
        Player.Type(field, "700");
        Assert.Equal(0, S.ShipyardCargoCapacity);
    }

    [Fact]
    public void Budget_ClampsPiratesFirstAndVillagesLast_AndEachMaxFillsTheBudgetExactly()
    {
        TestHost.ResetSettings();
        // Defaults with 71 nodes: 70 to share, 47 used (7 pirates beyond the 28 guards).
        var max = new[] { "Villages", "POI", "Wrecks", "Treasure", "Pirates" }.Select(S.GetMaxForSetting).ToArray();
        // Each maximum is the value that setting could take while the others stay at their
        // defaults and the budget is filled exactly.
        Assert.Equal(new[] { 31, 48, 27, 40, 58 }, max);

        // 45 nodes leave 44 to share; pirates are cut first and villages last.
        S.MaxNodes = 45;
        S.ClampEntitiesToBudget();
        Assert.Equal((8, 18, 4, 10, 32), (S.MaxVillages, S.MaxPOI, S.CargoShipWrecks, S.TreasureNodes, S.MaxPirates));

        // With 3 nodes every entity except villages drops to 0.
        S.MaxNodes = 3;
        S.ClampEntitiesToBudget();
        Assert.Equal((2, 0, 0, 0, 0), (S.MaxVillages, S.MaxPOI, S.CargoShipWrecks, S.TreasureNodes, S.MaxPirates));

        // With 1 node the budget is 0, yet clamping still leaves one village, while the reported
        // village maximum is 0.
        S.MaxNodes = 1;
        S.ClampEntitiesToBudget();
        Assert.Equal(1, S.MaxVillages);
        Assert.Equal(0, S.GetMaxForSetting("Villages"));
    }

    [Fact]
    public void NodeRange_FollowsTheWorldSize_AndPresetsKeepNodesInIt()
    {
        TestHost.ResetSettings();
        // Up to 4096 the node range starts at 70 and its maximum grows with size, while a 6000
        // world raises the minimum to 77 and the maximum to 300.
        foreach (var (size, min, max) in new[] { (2048, 70, 80), (4096, 70, 140), (6000, 77, 300) })
            Assert.Equal((min, max), (S.GetMinNodesForSize(size), S.GetMaxNodesForSize(size)));

        // Preset 1 puts 70 nodes on a 3072 world, inside that size's node range.
        S.ApplyPreset(1);
        Assert.Equal((3072, 70), (S.WorldSize, S.MaxNodes));
    }
}

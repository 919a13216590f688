/*
 * Tests the campaign feature end to end through a test host, with one group for the user-facing
 * paths and one for the rules. Each test starts or loads games through TestHost and acts through
 * Player clicks, typing, cheats and research. It then checks three things: the manifests written
 * to disk, the choices held in WorldGenSettings, and the running game's state, read from the
 * current main resolver. xUnit makes a new instance for every test, so the constructor resets the
 * settings before each one. A random six-character tag makes game and campaign names differ from
 * run to run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using WorldGenPP.Campaign;
using Xunit;
using S = WorldGenPP.Campaign.CampaignSync;
using Tech = Mafi.Base.Ids.Technology;

namespace WorldGenPP.Tests;

public class CampaignTests
{
    public CampaignTests() => TestHost.ResetSettings();

    /// <summary>
    /// The first six hex digits of a fresh GUID; the "N" format has no hyphens.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 6);
    /// <summary>
    /// Depth-first walk of every descendant, leaving out the root itself; each child comes just
    /// before its own subtree, so a root with child A whose child is B yields A, then B.
    /// </summary>
    private static IEnumerable<UiComponent> All(UiComponent c) => c.AllChildren.SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// Returns the first match in walk order, or null (the default) when nothing matches; a null
    /// match accepts any T.
    /// </summary>
    private static T Find<T>(UiComponent root, Func<T, bool> match = null) where T : UiComponent => All(root).OfType<T>().FirstOrDefault(match ?? (_ => true));
    private static ButtonText Button(UiComponent root, string text) => Find<ButtonText>(root, b => b.Text == text);
    /// <summary>
    /// Matches labels by the start of their text, at any depth below c.
    /// </summary>
    private static bool HasLabel(UiComponent c, string start) => All(c).OfType<Label>().Any(l => l.GetText().Value.StartsWith(start));
    private static void PickCampaign(UiComponent panel, string label)
    {
        var picker = Find<Dropdown<int>>(panel);
        // Any stops at the first option that Player.Pick accepts and whose selected view then
        // shows the label, so that option stays picked; the assert fails if no option matches.
        Assert.True(picker.Options.Any(i => Player.Pick(picker, i) && HasLabel(picker.SelectedView, label)));
    }
    private static UiComponent Panel(out Mafi.Unity.MainMenu.NewGame.NewGameWindow window)
    {
        // The campaign panel is taken as the first child of the tab that the host opens in the New
        // Game window; the window is passed out so a test can fill the game name, launch or close
        // it.
        window = TestHost.OpenNewGame(out UiComponent tab);
        return tab.AllChildren.First();
    }

    /// <summary>
    /// Because this is a property, each use reaches the game TestHost.Main runs now, including one
    /// just loaded or switched to.
    /// </summary>
    private static Mafi.DependencyResolver R => TestHost.Main.Resolver;
    private static void Save(string name) => R.Resolve<SaveManager>().RequestGameSave(name);
    private static SaveFileInfo SaveOf(string game) =>
        R.Resolve<IFileSystemHelper>().GetAllSavesGroupedAndSorted().First(g => g.GameName == game).Saves[0];
    private static int Ticks => R.Resolve<Calendar>().CurrentDate.TotalTicks;
    private static int Unity => R.Resolve<UpointsManager>().Quantity.Value;
    private static bool Researched(Proto.ID id) => R.Resolve<ResearchManager>().TryGetNode(id).Value.State == ResearchNodeState.Done;
    private static string GameName => R.Resolve<SaveManager>().GameName;

    /// <summary>
    /// The mode numbers follow the panel buttons checked in the first test: 0 is standalone, 1 is a
    /// new campaign as Home 1, 2 is joining as Home 2.
    /// </summary>
    private static void StartHome1(string game, string campaignName)
    {
        WorldGenSettings.CampaignMode = 1;
        WorldGenSettings.CampaignDisplayName = campaignName;
        TestHost.NewGame(game);
    }

    private static void Join(string game, string campaignId)
    {
        WorldGenSettings.CampaignMode = 2;
        WorldGenSettings.CampaignIdToJoin = campaignId;
        TestHost.NewGame(game);
    }

    // ---- jobs ------------------------------------------------------------------------------

    [Fact]
    public void Panel_OffersStandalone_ANamedNewCampaign_AndJoiningAnOpenOne_OrANoteWhenNoneIsOpen()
    {
        // The campaign folder is moved aside so the panel starts with no campaigns; the finally
        // block deletes what the test wrote and moves the original folder back.
        string root = CampaignPaths.Root, aside = root + ".aside";
        if (Directory.Exists(root)) Directory.Move(root, aside);
        try
        {
            UiComponent panel = Panel(out var window);
            // A stale id is set first, to show that choosing Join while nothing is open clears it
            // to an empty string.
            WorldGenSettings.CampaignIdToJoin = "gone";
            Player.Click(Button(panel, "Join existing (Home 2)"));
            Assert.Equal((2, ""), (WorldGenSettings.CampaignMode, WorldGenSettings.CampaignIdToJoin));
            Assert.True(HasLabel(panel, "No campaigns are waiting for a Home 2."));
            Assert.Null(Find<Dropdown<int>>(panel));

            Player.Click(Button(panel, "New campaign (Home 1)"));
            Assert.Equal(1, WorldGenSettings.CampaignMode);
            Player.Type(Find<TextField>(panel), "Twin Coast");
            Assert.Equal("Twin Coast", WorldGenSettings.CampaignDisplayName);

            // Of these three, only the two without a Home 2 are offered, hence the two options
            // below.
            new CampaignManifest { CampaignId = "full", DisplayName = "Full", Home1Name = "F1", Home2Name = "F2" }.Save();
            new CampaignManifest { CampaignId = "open-a", DisplayName = "A", Home1Name = "A1" }.Save();
            new CampaignManifest { CampaignId = "open-b", DisplayName = "B", Home1Name = "B1" }.Save();
            Player.Click(Button(panel, "Join existing (Home 2)"));
            Assert.Equal(2, Find<Dropdown<int>>(panel).Options.Count);
            // An option's caption is the display name, two spaces, then the Home 1 name in
            // parentheses.
            PickCampaign(panel, "B  (Home 1: B1)");
            Assert.Equal("open-b", WorldGenSettings.CampaignIdToJoin);

            Player.Click(Button(panel, "Standalone"));
            Assert.Equal(0, WorldGenSettings.CampaignMode);
            Assert.Null(Find<TextField>(panel));
            Assert.Null(Find<Dropdown<int>>(panel));
            window.Close();
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
            if (Directory.Exists(aside)) Directory.Move(aside, root);
            TestHost.ResetSettings();
        }
    }

    [Fact]
    public void NewCampaign_ChosenInThePanel_CreatesTheManifestWithThisSaveAsHome1()
    {
        string game = "C1-" + Tag();
        UiComponent panel = Panel(out var window);
        Player.Click(Button(panel, "New campaign (Home 1)"));
        Player.Type(Find<TextField>(panel), "Twin " + game);
        Player.Type(window.GameNameField, game);
        Player.Click(window.LaunchButton);

        CampaignManifest m = CampaignManifest.Load(CampaignManager.Current.ActiveCampaign.CampaignId);
        // The name typed in the panel becomes the display name, the launched game becomes Home 1,
        // and Home 2 stays empty.
        Assert.Equal(("Twin " + game, game, ""), (m.DisplayName, m.Home1Name, m.Home2Name));
        Assert.Equal(0, WorldGenSettings.CampaignMode);
    }

    [Fact]
    public void JoinExisting_ChosenInThePanel_FillsHome2_AndAFullCampaignOrTheSameSaveIsRefused()
    {
        string tag = Tag(), h1 = "J1-" + tag, h2 = "J2-" + tag;
        StartHome1(h1, "Join " + tag);
        string id = CampaignManager.Current.ActiveCampaign.CampaignId;

        UiComponent panel = Panel(out var window);
        Player.Click(Button(panel, "Join existing (Home 2)"));
        PickCampaign(panel, "Join " + tag);
        Player.Type(window.GameNameField, h2);
        Player.Click(window.LaunchButton);
        Assert.Equal(h2, CampaignManifest.Load(id).Home2Name);
        Assert.Equal(h1, CampaignManager.Current.OtherHomeName);

        // A game that tries to join its own campaign, under the same name as Home 1, is refused
        // and ends up outside any campaign.
        StartHome1("J3-" + tag, "Same " + tag);
        string id2 = CampaignManager.Current.ActiveCampaign.CampaignId;
        Join("J3-" + tag, id2);
        Assert.False(CampaignManager.Current.IsInCampaign);

        // Chosen while open, but another home joined before this one was launched.
        panel = Panel(out window);
        Player.Click(Button(panel, "Join existing (Home 2)"));
        PickCampaign(panel, "Same " + tag);
        // Filling Home2Name on disk after the pick makes the campaign full by launch time; the
        // refused launch must leave that name as written and reset the mode.
        CampaignManifest m = CampaignManifest.Load(id2);
        m.Home2Name = "Elsewhere";
        m.Save();
        Player.Type(window.GameNameField, "J4-" + tag);
        Player.Click(window.LaunchButton);
        Assert.False(CampaignManager.Current.IsInCampaign);
        Assert.Equal("Elsewhere", CampaignManifest.Load(id2).Home2Name);
        Assert.Equal(0, WorldGenSettings.CampaignMode);
    }

    [Fact]
    public void ACampaignSave_FindsItsCampaignAgainWhenLoaded_AndAStandaloneSaveStaysStandalone()
    {
        CampaignManifest m = TestHost.NewCampaign(out string h1, out string h2);
        // Loading Home 1's newest save restores its campaign and names Home 2 as the other home.
        TestHost.Main.LoadGame(SaveOf(h1));
        Assert.Equal(h1, GameName);
        Assert.Equal(m.CampaignId, CampaignManager.Current.ActiveCampaign?.CampaignId);
        Assert.Equal(h2, CampaignManager.Current.OtherHomeName);

        string solo = "Solo-" + Tag();
        TestHost.NewGame(solo);
        // The game is saved so that SaveOf finds it; SaveOf takes the first save of the named
        // game, and First throws when the game has no saves.
        Save(solo);
        // A campaign picked in the New Game window and backed out of is not applied to a loaded save.
        UiComponent panel = Panel(out var window);
        Player.Click(Button(panel, "New campaign (Home 1)"));
        Player.Type(Find<TextField>(panel), "Backed out " + Tag());
        window.Close();
        TestHost.Main.LoadGame(SaveOf(solo));
        Assert.Equal(solo, GameName);
        Assert.False(CampaignManager.Current.IsInCampaign);
    }

    [Fact]
    public void EverySave_WritesCalendarUnityResearchAndStockIntoTheManifest_AndMarksTheWriter()
    {
        CampaignManifest m = TestHost.NewCampaign(out _, out string h2);
        TestHost.Main.RunFrames(1);
        Player.CheatAddUnity(25);
        Player.Research(Tech.OilDrilling);
        Player.Research(Tech.CargoShip, finish: false);
        Player.Research(Tech.ShipRadar, finish: false);
        var parts = R.Resolve<ProtosDb>().GetOrThrow<ProductProto>(Mafi.Base.Ids.Products.ConstructionParts);
        Player.StoreInStorage(parts.WithQuantity(250));
        // The game is saved under another file name, yet the manifest records the game name h2 as
        // the last writer.
        Save(h2 + "-b");

        m = CampaignManifest.Load(m.CampaignId);
        Assert.Equal(h2, m.LastWriterName);
        Assert.True(Ticks >= 60);
        // Calendar ticks appear twice: as a string in the shared bag and as the number
        // LastWriterCalendarTicks.
        Assert.Equal((Ticks.ToString(), Ticks), (m.Shared[S.KEY_CALENDAR_TICKS], m.LastWriterCalendarTicks));
        Assert.Equal("25", m.Shared[S.KEY_UPOINTS_VALUE]);
        // Research is stored as proto id strings: the finished item under the done key, the first
        // unfinished one as current and the second under the queue key.
        Assert.Equal(Tech.OilDrilling.Value, m.Shared[S.KEY_RESEARCH_DONE]);
        Assert.Equal(Tech.CargoShip.Value, m.Shared[S.KEY_RESEARCH_CURRENT]);
        Assert.Equal(Tech.ShipRadar.Value, m.Shared[S.KEY_RESEARCH_QUEUE]);
        // The per-home snapshot is keyed by product id string and equals the game's stock: 1250 is
        // the 250 stored plus what the game already held.
        Assert.Equal(R.Resolve<ProductsManager>().GetStock(parts).Value, S.GetResourceTotalsSnapshot(m, h2)[parts.Id.Value]);
        Assert.Equal(1250, S.GetResourceTotalsSnapshot(m, h2)[parts.Id.Value]);
    }

    [Fact]
    public void LoadingAHome_WhoseManifestTheOtherWroteLast_TakesItsCalendarUnityAndResearch()
    {
        TestHost.NewCampaign(out string h1, out string h2);
        TestHost.Main.RunFrames(2);
        Player.CheatAddUnity(40);
        Player.Research(Tech.OilDrilling);
        // Home 2 saves last, so its values are in the manifest when Home 1 loads; the ticks, the
        // 40 Unity and OilDrilling must carry over.
        Save(h2);
        int ticks = Ticks;

        TestHost.Main.LoadGame(SaveOf(h1));
        Assert.Equal(h1, GameName);
        Assert.Equal((ticks, 40), (Ticks, Unity));
        Assert.True(Researched(Tech.OilDrilling));
    }

    // Waits (at most 10 s) for the mod's background read of the save into the buffer (a new array each time).
    private static byte[] Warmed(string path, byte[] previous)
    {
        // Polls up to 1000 times, 10 ms apart; an array that is the same reference as previous is
        // skipped, so passing the last result waits for a fresh read, while null accepts the first
        // one found.
        for (int i = 0; i < 1000; i++)
        {
            byte[] bytes = SaveBufferCache.TryGet(path);
            if (bytes != null && bytes != previous) return bytes;
            Thread.Sleep(10);
        }
        throw new TimeoutException("The save was not read into the buffer: " + path);
    }

    [Fact]
    public void SwitchWorld_SavesThisHome_AndLandsInTheOthersNewestSave_ReadFromTheWarmedBufferWithoutTheChecksumCheck()
    {
        TestHost.NewCampaign(out string h1, out string h2);
        TestHost.Main.RunFrames(2);
        Player.CheatAddUnity(30);
        Player.Research(Tech.OilDrilling);
        (int ticks, var fs) = (Ticks, R.Resolve<IFileSystemHelper>());
        string h1Save = fs.GetSaveFilePath(h1, h1, false);
        // The first warm read of Home 1's save, kept so the handler below can wait for the next
        // one.
        byte[] warmed = Warmed(h1Save, null);
        // Once the switch's save has read Home 1's save into the buffer again, the file on disk is spoilt (same
        // time stamp): only a load that skips the checksum check and reads the buffer gets Home 1 back. This
        // handler runs after the mod's warming one and before the switch's, which subscribes when it is requested.
        R.Resolve<SaveManager>().OnSaveDone += _ =>
        {
            Warmed(h1Save, warmed);
            DateTime stamp = File.GetLastWriteTimeUtc(h1Save);
            byte[] bytes = File.ReadAllBytes(h1Save);
            // Flipping every bit of the last byte changes the contents, and restoring the old
            // write time afterwards keeps the time stamp unchanged.
            bytes[^1] ^= 0xFF;
            File.WriteAllBytes(h1Save, bytes);
            File.SetLastWriteTimeUtc(h1Save, stamp);
        };
        var errors = new List<string>();
        // The asserts right after expect the switch to be complete when this returns: the other
        // home loaded and no switch in progress.
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);

        Assert.Empty(errors);
        // Before leaving, the switch saves Home 2 under its game name with a "-switch" suffix.
        Assert.True(File.Exists(fs.GetSaveFilePath(h2 + "-switch", h2, false)));
        Assert.Equal(h1, GameName);
        Assert.Equal((ticks, 30), (Ticks, Unity));
        Assert.True(Researched(Tech.OilDrilling));
        Assert.False(CampaignSwitchOrchestrator.InProgress);

        // The second switch goes back to Home 2: Unity must reach 35 (30 + 5) and both research
        // items must be done.
        TestHost.Main.RunFrames(1);
        Player.CheatAddUnity(5);
        Player.Research(Tech.CargoShip);
        ticks = Ticks;
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);
        Assert.Empty(errors);
        Assert.Equal(h2, GameName);
        Assert.Equal((ticks, 35), (Ticks, Unity));
        Assert.True(Researched(Tech.OilDrilling) && Researched(Tech.CargoShip));
    }

    // ---- rules -----------------------------------------------------------------------------

    [Fact]
    public void Manifest_Text_KeepsEscapesAndTheSharedBag_ReadsCrlf_AndTurnsBadNumbersToZero()
    {
        // Values holding newlines, a carriage return, backslashes and '=' must come back
        // unchanged.
        var m = new CampaignManifest { CampaignId = "c", DisplayName = "Two\nlines \\n\r back\\", Home1Name = "a=b", Home2Name = "\\\\" };
        m.Shared["k"] = "v=w\nz\\";
        // A null shared value comes back as an empty string.
        m.Shared["empty"] = null;
        CampaignManifest back = CampaignManifest.Deserialize(m.Serialize());
        Assert.Equal((m.DisplayName, m.Home1Name, m.Home2Name), (back.DisplayName, back.Home1Name, back.Home2Name));
        Assert.Equal(("v=w\nz\\", ""), (back.Shared["k"], back.Shared["empty"]));

        // The lines end in CRLF. The format version "x" and the ticks "9z" read as 0,
        // home1_registered_utc reads as the long 12, and the escape \r in last_writer_name becomes
        // a carriage return. The line without '=' does not stop parsing.
        back = CampaignManifest.Deserialize("format_version=x\r\ncampaign_id=c\r\nhome1_registered_utc=12\r\n" +
            "last_writer_calendar_ticks=9z\r\nlast_writer_name=H\\r\r\nbogus\r\n---shared---\r\nhome1_name=in bag\r\nu=\\q\r\n");
        Assert.Equal((0, "c", 12L, 0, "H\r", ""), (back.FormatVersion, back.CampaignId, back.Home1RegisteredUtc,
            back.LastWriterCalendarTicks, back.LastWriterName, back.Home1Name));
        // After the ---shared--- line, even a key named like a header field goes into the bag, so
        // Home1Name stays empty; an unknown escape such as \q is kept as written.
        Assert.Equal(("in bag", "\\q"), (back.Shared["home1_name"], back.Shared["u"]));
        Assert.Equal("", CampaignManifest.Deserialize("").CampaignId);
    }

    [Fact]
    public void Manifest_OnDisk_RoundTrips_AndFallsBackToTheBakWhenTheDatIsMissing()
    {
        Assert.StartsWith(TestSetup.AppData, CampaignPaths.Root);
        string id = "bak " + Tag();
        var m = new CampaignManifest { CampaignId = id, DisplayName = "first", Home1Name = "H" };
        m.Shared[S.KEY_UPOINTS_VALUE] = "42";
        Assert.True(m.Save());
        Assert.Equal(("first", "H", "42"), (CampaignManifest.Load(id).DisplayName, CampaignManifest.Load(id).Home1Name,
            CampaignManifest.Load(id).Shared[S.KEY_UPOINTS_VALUE]));
        m.DisplayName = "second";
        Assert.True(m.Save());
        Assert.Equal("second", CampaignManifest.Load(id).DisplayName);
        // The second save left the first version in the .bak file: with the .dat gone Load gives
        // "first", and with both files gone it gives null.
        File.Delete(CampaignPaths.ManifestFile(id));
        Assert.Equal("first", CampaignManifest.Load(id).DisplayName);
        File.Delete(CampaignPaths.ManifestBakFile(id));
        Assert.Null(CampaignManifest.Load(id));
    }

    [Fact]
    public void Registry_GivesEachCampaignAUniqueId_AndOffersOnlyCampaignsWithoutAHome2ForJoining()
    {
        string name = "Uniq." + Tag();
        string id1 = CampaignRegistry.GenerateUniqueCampaignId(name);
        // A dot in the name becomes an underscore in the id.
        Assert.Equal(name.Replace('.', '_'), id1);
        new CampaignManifest { CampaignId = id1, Home1Name = "U1" }.Save();
        string id2 = CampaignRegistry.GenerateUniqueCampaignId(name);
        // A taken id gets -2, then -3 and so on; because a manifest with only a Home 2 already
        // holds id1-3, the next id is -4.
        Assert.Equal(id1 + "-2", id2);
        new CampaignManifest { CampaignId = id2, Home1Name = "U2", Home2Name = "U3" }.Save();
        new CampaignManifest { CampaignId = id1 + "-3", Home2Name = "U4" }.Save();
        Assert.Equal(id1 + "-4", CampaignRegistry.GenerateUniqueCampaignId(name));

        // id2 and id1-3 both have a Home 2, so only id1 among these is open for joining.
        var open = CampaignRegistry.FindOpenForJoin().Select(c => c.CampaignId).ToList();
        Assert.Contains(id1, open);
        Assert.DoesNotContain(id2, open);
        Assert.DoesNotContain(id1 + "-3", open);
        // Lookup by game name also matches a campaign's Home 2 name.
        Assert.Equal(id2, CampaignRegistry.FindByGameName("U3").CampaignId);
    }

    [Fact]
    public void ApplyingTheOtherHome_NeverRollsTheCalendarBack_TakesUnityDownToo_AndNeverUndoesResearch()
    {
        CampaignManifest m = TestHost.NewCampaign(out string h1, out string h2);
        TestHost.Main.RunFrames(1);
        Player.CheatAddUnity(50);
        Player.Research(Tech.OilDrilling);
        Save(h2);
        int ticks = Ticks;

        m = CampaignManifest.Load(m.CampaignId);
        // The manifest is rewritten to say Home 1 saved last, with an earlier calendar (5), less
        // Unity (10) and CargoShip done, so loading Home 2 applies it.
        m.LastWriterName = h1;
        (m.Shared[S.KEY_CALENDAR_TICKS], m.Shared[S.KEY_UPOINTS_VALUE], m.Shared[S.KEY_RESEARCH_DONE]) = ("5", "10", Tech.CargoShip.Value);
        Assert.True(m.Save());
        TestHost.Main.LoadGame(SaveOf(h2));
        // The ticks stay at Home 2's own count rather than going back to 5, Unity drops from 50 to
        // 10, and OilDrilling stays researched beside the added CargoShip.
        Assert.Equal((ticks, 10), (Ticks, Unity));
        Assert.True(Researched(Tech.OilDrilling) && Researched(Tech.CargoShip));
    }

    [Fact]
    public void Switch_IsRefused_WithoutACampaign_AnOtherHome_OrItsSave_AndWhileOneIsInProgress()
    {
        var errors = new List<string>();
        string tag = Tag(), r1 = "R1-" + tag, r2 = "R2-" + tag;
        TestHost.NewGame("Solo-" + tag);
        // Each of these requests is refused with a message in errors, checked in order at the end:
        // first a standalone game, then a Home 1 with no Home 2, then a Home 2 whose Home 1 has
        // never saved.
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);
        StartHome1(r1, "Refuse " + tag);
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);
        Join(r2, CampaignManager.Current.ActiveCampaign.CampaignId);
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);
        Assert.Equal(r2, GameName);
        // The refused request left no save for r2.
        Assert.Empty(R.Resolve<IFileSystemHelper>().GetAllSavesGroupedAndSorted().Where(g => g.GameName == r2));

        TestHost.NewCampaign(out string h1, out _);
        // A request made while the switch is saving is refused as already in progress; the first
        // switch still completes and lands in Home 1.
        R.Resolve<SaveManager>().OnSaveStart += () => CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome(errors.Add);
        Assert.Equal(new[] { "No active campaign", "Other home not registered yet", "Other home '" + r1 + "' has no save files",
            "Switch already in progress" }, errors);
        Assert.Equal(h1, GameName);
    }
}

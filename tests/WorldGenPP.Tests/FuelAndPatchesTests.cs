/*
 * Tests ship fuel scaling, the widened world map zoom, an error-log guard around windows closed
 * out of order, and the shipyard cap file written for a companion mod. Every fuel check reads the
 * T1 engine's DistancePerFuel through Dpf and compares it with 26. New games scale it by world
 * size over 4096, and loaded maps scale it by the home's nearest neighbour distance over 195,
 * clamped to 0.5..1.4648. The tests share static WorldGenSettings and on-disk saves and folders,
 * so most of them start with TestHost.ResetSettings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Core.Fleet;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.World;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using WorldGenPP.WorldGen;
using Xunit;

namespace WorldGenPP.Tests;

public class FuelAndPatchesTests
{
    /// <summary>
    /// Converts the engine's DistancePerFuel to double, and the second overload resolves ProtosDb
    /// from the resolver first.
    /// </summary>
    static double Dpf(ProtosDb db) => db.GetOrThrow<FleetEnginePartProto>(Mafi.Base.Ids.Fleet.Engines.EngineT1).DistancePerFuel.ToDouble();
    static double Dpf(DependencyResolver r) => Dpf(r.Resolve<ProtosDb>());

    /// <summary>
    /// Saves the running game and returns the first save of the only group named after it; Single
    /// throws if no group or several groups match.
    /// </summary>
    static SaveFileInfo Save(DependencyResolver r, string game)
    {
        r.Resolve<SaveManager>().RequestGameSave("fuel");
        return r.Resolve<IFileSystemHelper>().GetAllSavesGroupedAndSorted().Single(g => g.GameName == game).Saves[0];
    }

    /// <summary>
    /// Euclidean distance rounded up: (0,0) to (3,4) gives 5, and (0,0) to (1,1) gives ceil(1.414)
    /// = 2.
    /// </summary>
    static double Km(Vector2i a, Vector2i b) => Math.Ceiling(Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2)));

    [Fact]
    public void ShipFuel_ScalesWithTheWorldOnANewGame_AndFollowsTheLoadedMap()
    {
        TestHost.ResetSettings();
        WorldGenSettings.Enabled = true;
        WorldGenSettings.WorldSize = 5000;
        DependencyResolver wg = TestHost.NewGame("Fuel worldgen");
        // World size 5000 gives 26 × 5000 / 4096 ≈ 31.74.
        Assert.Equal(26 * 5000 / 4096.0, Dpf(wg), 2);
        SaveFileInfo wgSave = Save(wg, "Fuel worldgen");

        WorldGenSettings.Enabled = false;
        SaveFileInfo vanillaSave = Save(TestHost.NewGame("Fuel vanilla"), "Fuel vanilla");
        // A game created with world generation disabled is back at 26, so the earlier scaling did
        // not persist into the next game.
        Assert.Equal(26, Dpf(TestHost.Main.Resolver), 3);

        TestHost.Main.LoadGame(wgSave);
        WorldMap map = TestHost.Main.Resolver.Resolve<WorldMapManager>().Map;
        double nearest = map.NeighborsOf(map.HomeLocation).Min(l => Km(l.Position, map.HomeLocation.Position));
        // The expected value is 26 times the home's nearest neighbour distance over 195, clamped;
        // NotEqual proves the load really changed the value from vanilla.
        Assert.Equal(26 * Math.Clamp(nearest / 195, 0.5, 1.4648), Dpf(TestHost.Main.Resolver), 2);
        Assert.NotEqual(26, Dpf(TestHost.Main.Resolver), 2);

        TestHost.Main.LoadGame(vanillaSave);
        Assert.Equal(26, Dpf(TestHost.Main.Resolver), 3);
    }

    /// <summary>
    /// The home is always the first location added. It is connected to Locations[1], the first
    /// other location, only when more than one other location is given, so with a single other
    /// location the home has no neighbour.
    /// </summary>
    static DependencyResolver WithMap(Vector2i home, params Vector2i[] others)
    {
        var map = new WorldMap();
        var h = new WorldMapLocation("home", home);
        map.AddLocation(h, true);
        map.SetHomeLocation(h);
        foreach (var p in others) map.AddLocation(new WorldMapLocation("x", p), false);
        if (others.Length > 1) map.AddConnection(h, map.Locations[1]);
        var r = new DependencyResolver();
        r.RegisterInstance(new WorldMapManager(map));
        return r;
    }

    [Fact]
    public void FuelScale_IsClamped_AndAlwaysStartsFromTheOriginalValue()
    {
        TestHost.ResetSettings();
        // 3072/4096 = 0.75, while 1000/4096 ≈ 0.244 is raised to 0.5 and 9000/4096 ≈ 2.197 is
        // capped at 1.4648.
        foreach (var (size, scale) in new[] { (1000, 0.5f), (3072, 0.75f), (4096, 1f), (9000, 1.4648f) })
            Assert.Equal(scale, VanillaFuelBaseline.ComputeScale(size), 4);

        var db = new ProtosDb();
        new BaseMod().RegisterPrototypes(new ProtoRegistrator(db));
        ShipFuelScalingPatch.ApplyScale(db, 2f);
        ShipFuelScalingPatch.ApplyScale(db, 1.5f);
        // 39 = 26 × 1.5, so the second scale replaces the first instead of compounding to 26 × 2 ×
        // 1.5 = 78.
        Assert.Equal(39, Dpf(db), 3);
        WorldGenSettings.Enabled = false;
        ShipFuelScalingPatch.Apply(db);
        Assert.Equal(26, Dpf(db), 3);

        // Loaded maps: the home's nearest neighbour over 195 km, clamped; the nearest location when home has no neighbour.
        var o = new Vector2i(1000, 1000);
        LoadedMapFuelSync.Reapply(WithMap(o, new Vector2i(1250, 1000), new Vector2i(1000, 1100)), db);
        // The neighbour is 250 east of home, so 250/195 ≈ 1.282 gives about 33.33; the closer
        // unconnected location at 100 is ignored.
        Assert.Equal(26 * 250 / 195.0, Dpf(db), 2);
        LoadedMapFuelSync.Reapply(WithMap(o, new Vector2i(1060, 1000)), db);
        // The home has no neighbour, so the nearest location at 60 is used: 60/195 ≈ 0.31 is
        // clamped to 0.5, giving 13.
        Assert.Equal(13, Dpf(db), 2);
        LoadedMapFuelSync.Reapply(WithMap(o, new Vector2i(1600, 1000), new Vector2i(1000, 1100)), db);
        // 600/195 ≈ 3.08 is clamped to 1.4648, giving about 38.08.
        Assert.Equal(26 * 1.4648, Dpf(db), 2);
        // Home at the vanilla position: vanilla fuel, whatever its neighbours.
        LoadedMapFuelSync.Reapply(WithMap(new Vector2i(1860, 2717), new Vector2i(1900, 2717)), db);
        // A location 40 away would otherwise clamp the value down to 13.
        Assert.Equal(26, Dpf(db), 3);
    }

    [Fact]
    public void WorldMapView_ZoomsOutToATenth()
    {
        TestHost.ResetSettings();
        TestHost.NewGame("Zoom");
        PanAndZoom zoom = TestHost.Main.WorldMapView.PanAndZoom;
        Assert.Equal(0.1f, zoom.MinZoom);
        Assert.Equal(1.5f, zoom.MaxZoom);
        // Only the host's own triple is widened.
        Assert.Equal(0.5f, new PanAndZoom(null, null, 0.5f, 2f, 1f).MinZoom);
    }

    [Fact]
    public void EscapeGuard_SilencesTheOutOfOrderClear_AndOtherErrorsPass()
    {
        var ui = TestHost.Main.UiRoot;
        Window a = new Window(new LocStrFormatted("A")), b = new Window(new LocStrFormatted("B"));
        a.Open(ui);
        b.Open(ui);
        int mark = Log.Lines.Count;
        // a is closed while b, opened later, is still open. Its escape handler must still be
        // removed without logging an error.
        a.Close();
        Assert.DoesNotContain(TestHost.Main.EscapeManager.Handlers, h => h == a);
        Log.Error("Some other failure");
        // Only the ERROR lines logged since the mark are kept, each cut to start at "Some", so
        // exactly one deliberate error may appear.
        Assert.Equal(new[] { "Some other failure" }, Log.Lines.Skip(mark).Where(l => l.Contains("ERROR")).Select(l => l.Substring(l.IndexOf("Some"))));
        b.Close();
    }

    /// <summary>
    /// Reads the private static field by reflection, so renaming the field breaks every cap test.
    /// </summary>
    static string CapRoot => (string)typeof(WorldGenShipyardCapWriter).GetField("CheatSavedSettingsRoot", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void NewGame_WritesTheShipyardCapFile_ForTheCompanionMod()
    {
        TestHost.ResetSettings();
        WorldGenSettings.ShipyardCargoCapacity = 750;
        TestHost.NewGame("Cap game");
        Assert.StartsWith(TestSetup.AppData, CapRoot);
        Assert.EndsWith(Path.Combine("cheat-plus-plus", "Saved Settings"), CapRoot);
        // The file holds only the capacity as plain text, under a folder named after the game.
        Assert.Equal("750", File.ReadAllText(Path.Combine(CapRoot, "Cap game", "shipyard_cap.txt")));
    }

    [Fact]
    public void CapWriter_SanitizesTheFolder_AndSkipsACapacityBelowOne()
    {
        // The name is trimmed and the slash becomes an underscore.
        Assert.Equal("a_b", WorldGenShipyardCapWriter.SanitizeFolderName(" a/b "));
        WorldGenShipyardCapWriter.TryWriteForNewGame("Odd/name ", 5);
        Assert.Equal("5", File.ReadAllText(Path.Combine(CapRoot, "Odd_name", "shipyard_cap.txt")));
        WorldGenShipyardCapWriter.TryWriteForNewGame("Odd/name", 0);
        // A capacity of 0 writes nothing, so the earlier "5" stays.
        Assert.Equal("5", File.ReadAllText(Path.Combine(CapRoot, "Odd_name", "shipyard_cap.txt")));
        TestHost.ResetSettings();
        TestHost.NewGame("No cap");
        // With default settings a new game creates no cap folder.
        Assert.False(Directory.Exists(Path.Combine(CapRoot, "No cap")));
        int before = Directory.Exists(CapRoot) ? Directory.GetDirectories(CapRoot).Length : 0;
        WorldGenShipyardCapWriter.TryWriteForNewGame("   ", 5);
        // A blank name creates no folder; CapRoot already exists here because of the earlier
        // writes.
        Assert.Equal(before, Directory.GetDirectories(CapRoot).Length);
    }
}

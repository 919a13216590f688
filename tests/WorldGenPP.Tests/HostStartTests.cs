/*
 * Checks that loading the mod patched each expected method through Harmony, including a CargoDepot
 * Initialize, and that a new game's ProtosDb holds the five world-gen mine protos and the home
 * shipyard trade proto.
 */
using System.Linq;
using HarmonyLib;
using Mafi.Core.Prototypes;
using Mafi.Core.World.Entities;
using WorldGenPP.Campaign;
using Xunit;

namespace WorldGenPP.Tests;

public class HostStartTests
{
    [Fact]
    public void LoadingTheMod_AppliesEveryPatch_AndANewGameHoldsBothProtoSets()
    {
        Assert.Contains(TestHost.Main.LoadedMods, m => m.Instance is WorldGenPPMod);
        // Keys are the declaring type's name, a dot, then the method name, so constructors appear
        // as "..ctor".
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToHashSet();
        foreach (string name in new[] {
            "Log.Error", "NewGameWindow..ctor", "NewGameWindow.onLaunch", "StaticWorldMap.CreateWorldMap",
            "PanAndZoom..ctor", "SaveLoadFileUtils.ValidateChecksum", "Main.cleanupRootScene",
            "AssetsDb.LoadAllRegisteredAssets", "GameBuilder.BuildLoadedGameTimeSliced",
            "LayoutEntityBlueprintGenerator..ctor", "Shipyard.CanBePrimary", "ShipyardInspector..ctor",
            "Main.SetupGame" })
            Assert.Contains(name, patched);
        // Accepts any patched Initialize whose type name contains CargoDepot.
        Assert.Contains(patched, n => n.EndsWith(".Initialize") && n.Contains("CargoDepot"));

        ProtosDb db = TestHost.NewGame("Start test").Resolve<ProtosDb>();
        foreach (var id in new[] { WorldGenMineData.GoldMineId, WorldGenMineData.IronMineId, WorldGenMineData.CopperMineId,
                     WorldGenMineData.TitaniumMineId, WorldGenMineData.SandMineId })
            Assert.True(db.TryGetProto(id, out WorldMapMineProto _), id.Value);
        Assert.True(db.TryGetProto(HomeShipyardTradeData.HomeShipyardTradeId, out Proto _));
    }
}

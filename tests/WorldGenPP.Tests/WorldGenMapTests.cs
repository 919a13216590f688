/*
 * Checks the generated world map: that a new game uses it only while WorldGen is on, the mine
 * prototypes, a layout built from the vanilla template, fuel reachability from home, where
 * villages, mines, wrecks, treasure and technologies land, the technology backstop and how pirates
 * are counted. Most tests set the process-wide settings, then Generate turns WorldGen on and
 * starts a new game through the host. MapView measures each location's distance from home and
 * converts the vanilla-km bands onto the map's own distance span, so bands can be checked on maps
 * of any size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Base.Prototypes.World;
using Mafi.Core.Prototypes;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using UnityEngine;
using WorldGenPP.WorldGen;
using Xunit;
using T = Mafi.Base.Ids.Technology;

namespace WorldGenPP.Tests;

public class WorldGenMapTests
{
    // The map's km from home and the generator's vanilla-km bands remapped onto the map's own km span.
    sealed class MapView
    {
        public readonly WorldMap Map;
        public IReadOnlyList<WorldMapLocation> L => Map.Locations;
        readonly int m_min, m_max;
        /// <summary>
        /// Skip(1) leaves out home, which is location 0, so m_min is the distance to the nearest
        /// other node and m_max the distance to the farthest.
        /// </summary>
        public MapView(WorldMap map) { Map = map; m_min = L.Skip(1).Min(Km); m_max = L.Max(Km); }
        /// <summary>
        /// Straight-line distance from home, rounded up.
        /// </summary>
        public int Km(WorldMapLocation l) => (int)Math.Ceiling(Math.Sqrt(Math.Pow(l.Position.X - Map.HomeLocation.Position.X, 2) + Math.Pow(l.Position.Y - Map.HomeLocation.Position.Y, 2)));
        /// <summary>
        /// Linear remap with vanilla 195 km at m_min and 195 + 1668 km at m_max. For example, with
        /// m_min 200 and m_max 1868, R(408) = 200 + 213 = 413; results below zero become 0.
        /// </summary>
        public int R(int vanillaKm) => Math.Max(0, (int)Math.Round(m_min + (vanillaKm - 195.0) / 1668.0 * (m_max - m_min)));
        /// <summary>
        /// A half-open band [R(vS), R(vE)); a start of 0 or less counts from home itself.
        /// </summary>
        public bool In(WorldMapLocation l, int vS, int vE) => Km(l) >= (vS <= 0 ? 0 : R(vS)) && Km(l) < R(vE);
        public IEnumerable<WorldMapLocation> With(string entityId) => L.Where(l => l.EntityProto.ValueOrNull?.Id.Value == entityId);
        public static bool Treasure(WorldMapLocation l) => l.Loot.ValueOrNull?.IsTreasure ?? false;
        /// <summary>
        /// A node counts as guarded if it holds a mine or treasure loot.
        /// </summary>
        public static bool Guarded(WorldMapLocation l) => l.EntityProto.ValueOrNull is WorldMapMineProto || Treasure(l);
        /// <summary>
        /// Counts the locations whose loot unlocks the given technology.
        /// </summary>
        public int Unlocking(Proto.ID tech) => L.Count(l => l.Loot.HasValue && l.Loot.Value.ProtosToUnlock.Any(t => t.Id == tech));
    }

    static MapView Generate(string name, int seed = 1)
    {
        // Other settings stay as the test left them; the seed defaults to 1.
        WorldGenSettings.Enabled = true;
        return new MapView(TestHost.NewGame(name, seed).Resolve<WorldMapManager>().Map);
    }

    [Fact]
    public void NewGame_GetsTheGeneratedMapWithWorldGenOn_AndTheHostsOwnWithItOff()
    {
        TestHost.ResetSettings();
        WorldGenSettings.MaxNodes = 90;
        var on = Generate("Map on").Map;
        Assert.Equal(90, on.Locations.Count);
        Assert.Same(on.Locations[0], on.HomeLocation);
        // Home comes first and uses the home island's graphics.
        Assert.Equal(Ids.Islands.HomeIsland, on.HomeLocation.Graphics.Value.Id);

        TestHost.ResetSettings();
        WorldMap off = TestHost.NewGame("Map off").Resolve<WorldMapManager>().Map;
        // With WorldGen off, the map matches the game's static map built with the same seed of 1.
        WorldMap host = new StaticWorldMap(TestHost.Main.Resolver.Resolve<ProtosDb>(), new RandomProvider(1)).CreateWorldMap();
        Assert.Equal(host.Locations.Select(l => l.Position), off.Locations.Select(l => l.Position));
        Assert.NotEqual(90, off.Locations.Count);
    }

    [Fact]
    public void TheFiveMines_AreProtos_AndFillMineSlots()
    {
        TestHost.ResetSettings();
        WorldGenSettings.MaxNodes = 100;
        WorldGenSettings.MaxPOI = 5;
        // Five selections give each of the five mines exactly once.
        WorldGenSettings.POISelections = new[] { 2, 3, 4, 5, 6 };
        var v = Generate("Five mines");
        var mines = new[] { WorldGenMineData.GoldMineId, WorldGenMineData.IronMineId, WorldGenMineData.CopperMineId, WorldGenMineData.TitaniumMineId, WorldGenMineData.SandMineId };
        foreach (var id in mines)
            Assert.IsType<WorldMapMineProto>(Assert.Single(v.With(id.Value)).EntityProto.Value);
        Assert.Equal(Mafi.Base.Ids.Products.GoldOre, ((WorldMapMineProto)v.With(mines[0].Value).First().EntityProto.Value).ProducedProductPerStep.Product.Id);
    }

    /// <summary>
    /// Always returns the lower bound and zero, so the layout has no randomness.
    /// </summary>
    sealed class ZeroRng : WorldGenGenerator.IRng { public int NextInt(int a, int b) => a; public double NextDouble() => 0; }

    [Fact]
    public void Layout_HasTheNodeCount_KeepsHome_AndScalesAndRotatesVanillaAroundIt()
    {
        TestHost.ResetSettings();
        WorldGenSettings.WorldSize = 3072;
        WorldGenSettings.NodeSpacing = 0;
        WorldGenSettings.MaxNodes = 50;
        // A request for 50 nodes still gives 70, the size of the vanilla part checked below.
        Assert.Equal(70, WorldGenGenerator.ComputeLayout(new ZeroRng()).Count);
        WorldGenSettings.MaxNodes = 100;
        // A zero random gives the -8 degree rotation and no jitter.
        var L = WorldGenGenerator.ComputeLayout(new ZeroRng());
        Assert.Equal(100, L.Count);
        Assert.Equal(100, L.Pos.Length);
        Assert.Equal(0, L.Km[0]);
        // The smallest coordinate on either axis is exactly 250.
        Assert.Equal(250, L.Pos.Min(p => Math.Min(p.X, p.Y)));
        // The rotation angle in radians and the scale expected at a world size of 3072.
        double a = -8 * Math.PI / 180, s = 0.75;
        Vector2i h = VanillaWorldMapTemplate.Positions[0];
        // Each vanilla node's offset from home, scaled and rotated, must land within about one
        // unit of its generated position.
        for (int i = 1; i < 70; i++)
        {
            Vector2i p = VanillaWorldMapTemplate.Positions[i];
            double dx = (p.X - h.X) * s, dy = (p.Y - h.Y) * s;
            Assert.InRange(L.Pos[i].X - L.Pos[0].X - (dx * Math.Cos(a) - dy * Math.Sin(a)), -1.01, 1.01);
            Assert.InRange(L.Pos[i].Y - L.Pos[0].Y - (dx * Math.Sin(a) + dy * Math.Cos(a)), -1.01, 1.01);
        }
        // Every vanilla edge is present, stored with the lower index first.
        for (int e = 0; e < VanillaWorldMapTemplate.Edges.GetLength(0); e++)
            Assert.Contains(L.Edges, x => x[0] == Math.Min(VanillaWorldMapTemplate.Edges[e, 0], VanillaWorldMapTemplate.Edges[e, 1])
                && x[1] == Math.Max(VanillaWorldMapTemplate.Edges[e, 0], VanillaWorldMapTemplate.Edges[e, 1]));
        // Every added node links to an earlier one even at density 0.
        for (int i = 70; i < 100; i++) Assert.Contains(L.Edges, x => x[1] == i && x[0] < i);
    }

    [Fact]
    public void Reachability_OneStarterTankDecides_AndTheRepairPicksTheNearestHomeNeighbour()
    {
        var home = new Vector2i(0, 0);
        // Scale 1: 26 km per fuel, 22 fuel of exploration surcharge, 80 in the tank.
        Assert.True(ReachabilityValidator.IsHomeNeighborReachable(home, new Vector2i(754, 0), 1f));
        // Traced with the numbers above: 754 km out and back is 1508 km, exactly 58 fuel at 26 km
        // each, and 58 + 22 fills the 80; at 755 km it goes over.
        Assert.False(ReachabilityValidator.IsHomeNeighborReachable(home, new Vector2i(755, 0), 1f));
        Assert.False(ReachabilityValidator.IsHomeNeighborReachable(home, new Vector2i(300, 0), 0.5f));
        var far = new[] { home, new(900, 0), new(0, 800), new(-1000, 0), new(0, -950), new(2000, 0), new(10, 0) };
        // The nearer nodes at 800 to 2000 km are all out of reach at scale 1.
        Assert.Equal(0, ReachabilityValidator.CountReachableHomeNeighbors(far, 1f));
        // Index 6 is nearer but is not a home neighbour.
        Assert.Equal(2, ReachabilityValidator.NearestHomeNeighbor(far));
        // Moving a neighbour to 700 km brings one into reach.
        far[4] = new(0, 700);
        Assert.Equal(1, ReachabilityValidator.CountReachableHomeNeighbors(far, 1f));
        // A map with only home has no neighbour and gives -1.
        Assert.Equal(-1, ReachabilityValidator.NearestHomeNeighbor(new[] { home }));
    }

    [Fact]
    public void Placements_FollowTheSettings_InTheirRemappedBands()
    {
        TestHost.ResetSettings();
        WorldGenSettings.WorldSize = 6000;
        WorldGenSettings.MaxNodes = 220;
        WorldGenSettings.MaxVillages = 10;
        WorldGenSettings.MaxPOI = 12;
        WorldGenSettings.POISelections = new[] { 2, 2, 2, 3, 3, 3, 3, 6, 6, 6, 6, 6 };
        WorldGenSettings.CargoShipWrecks = 5;
        WorldGenSettings.TreasureNodes = 12;
        WorldGenSettings.LootMultiplier = 20;
        WorldGenSettings.MaxPirates = 0;
        var v = Generate("Placements");
        Assert.Equal(220, v.L.Count);

        // One settlement next to home, then nine from the list of seven, which wraps.
        Assert.Equal(10, v.L.Count(l => l.EntityProto.ValueOrNull is WorldMapVillageProto));
        // The settlement beside home is the first kind.
        Assert.Contains(v.Map.NeighborsOf(v.Map.HomeLocation), l => l.EntityProto.ValueOrNull?.Id == Ids.World.Settlement1);
        Assert.Equal(2, v.With(Ids.World.Settlement2.Value).Count());
        Assert.Equal(2, v.With(Ids.World.SettlementForFuel.Value).Count());

        // Mines: a quarter near, a third mid, the rest far.
        Assert.Equal(3, v.With(WorldGenMineData.GoldMineId.Value).Count(l => v.In(l, 408, 765)));
        Assert.Equal(4, v.With(WorldGenMineData.IronMineId.Value).Count(l => v.In(l, 765, 1245)));
        Assert.Equal(5, v.With(WorldGenMineData.SandMineId.Value).Count(l => v.In(l, 1245, 2125)));

        // Wrecks: one next to home, the first half cheap and near, the rest far; each unlocks the cargo ship.
        var cheap = v.With(Ids.World.CargoShipWreckCost1.Value).ToList();
        // The five wrecks from the settings plus the one beside home make six: three cheap ones,
        // two of them in the near band, and three dearer ones far out.
        Assert.Equal(3, cheap.Count);
        Assert.Equal(2, cheap.Count(l => v.In(l, 402, 765)));
        Assert.Equal(3, v.With(Ids.World.CargoShipWreckCost2.Value).Count(l => v.In(l, 765, 2125)));
        Assert.All(cheap.Concat(v.With(Ids.World.CargoShipWreckCost2.Value)), l => Assert.Contains(l.Loot.Value.ProtosToUnlock, t => t.Id == T.CargoShip));

        // Treasure: a fifth in each of four bands, the rest in the far one.
        int[] bands = { 0, 448, 765, 973, 1245, 2125 };
        // Twelve treasures: a fifth is 2 for each of the first four bands, and the remaining 4 go
        // to the far band.
        Assert.Equal(new[] { 2, 2, 2, 2, 4 }, Enumerable.Range(0, 5).Select(b => v.L.Count(l => MapView.Treasure(l) && v.In(l, bands[b], bands[b + 1]))));

        // Loot of the first band, doubled.
        var loot = v.L.First(l => v.In(l, 1, 448) && l.Loot.HasValue && !l.Loot.Value.Products.IsEmpty).Loot.Value.Products;
        // Iron scrap shows up as 200 with the loot multiplier at 20.
        Assert.Contains(loot.Products, p => p.Product.Id == Mafi.Base.Ids.Products.IronScrap && p.Quantity.Value == 200);

        // Each banded technology once, in its band.
        foreach (var (tech, s, e) in new[] { (T.ShipRadar, 444, 615), (T.WheatSeeds, 350, 447), (T.Microchip, 765, 973), (T.PoppySeeds, 973, 1245) })
            Assert.True(v.In(v.L.Single(l => l.Loot.HasValue && l.Loot.Value.ProtosToUnlock.Any(t => t.Id == tech)), s, e), tech.Value);
        foreach (var tech in new[] { T.ShipRadarT2, T.CornSeeds, T.SoybeansSeeds, T.CanolaSeeds, T.SugarCaneSeeds, T.FruitSeeds })
            Assert.Equal(1, v.Unlocking(tech));
        Assert.Equal(2, v.Unlocking(T.OilDrilling));
        // With no pirates allowed, no node has an enemy.
        Assert.DoesNotContain(v.L, l => l.Enemy.HasValue);
    }

    [Fact]
    public void TechBackstop_PutsEveryTechnologyOnTheMap_WhenItsBandIsFull()
    {
        TestHost.ResetSettings();
        WorldGenSettings.MaxNodes = 70;
        WorldGenSettings.MaxPOI = 40;
        WorldGenSettings.TreasureNodes = 0;
        WorldGenSettings.MaxPirates = 0;
        int mark = Debug.Lines.Count;
        var v = Generate("Backstop");
        // Log lines written during this generation that record a backstop placement.
        var placed = Debug.Lines.Skip(mark).Where(l => l.Contains("backstop placed tech")).ToList();
        Assert.NotEmpty(placed);
        foreach (var tech in new[] { T.ShipRadar, T.ShipRadarT2, T.WheatSeeds, T.CornSeeds, T.SoybeansSeeds, T.Microchip, T.CanolaSeeds, T.SugarCaneSeeds, T.FruitSeeds, T.PoppySeeds })
            Assert.Equal(1, v.Unlocking(tech));
        // A backstopped technology sits on a node without an entity, and none nearer was left free.
        foreach (string line in placed)
        {
            // A line is matched to its technology by the id followed by a space.
            var loc = v.L.Single(l => l.Loot.HasValue && l.Loot.Value.ProtosToUnlock.Any(t => line.Contains(t.Id.Value + " ")));
            Assert.False(loc.EntityProto.HasValue);
            // No non-home node nearer than the backstopped one is left with no entity and no
            // unlocks.
            Assert.DoesNotContain(v.L.Skip(1), l => v.Km(l) < v.Km(loc) && !l.EntityProto.HasValue && !(l.Loot.HasValue && l.Loot.Value.ProtosToUnlock.Length > 0));
        }
    }

    [Fact]
    public void Pirates_AreScaledToWhatMinesAndTreasuresLeave()
    {
        int Pirates(int max, out MapView v)
        {
            // Every call resets the settings and starts a fresh game with the same seed, so only
            // MaxPirates changes between maps.
            TestHost.ResetSettings();
            WorldGenSettings.MaxNodes = 140;
            WorldGenSettings.MaxPirates = max;
            v = Generate("Pirates");
            return v.L.Count(l => l.Enemy.HasValue);
        }
        Assert.Equal(0, Pirates(0, out MapView v0));
        // Guarded nodes at or beyond the remapped 408 km, counted on the map with no pirates.
        int occupied = v0.L.Count(l => v0.Km(l) >= v0.R(408) && MapView.Guarded(l));
        // A pirate limit equal to that count leaves no pirates at all.
        Assert.Equal(0, Pirates(occupied, out _));
        int few = Pirates(occupied + 3, out MapView v1);
        int guards = v1.L.Count(l => l.Enemy.HasValue && MapView.Guarded(l));
        Assert.True(guards > 0);
        // Three over the limit puts pirates on some guarded nodes, and at most 6 land on other
        // nodes.
        Assert.InRange(few - guards, 0, 6);
        int many = Pirates(occupied + 30, out _);
        // Thirty over gives at least 10 more pirates than three over, but never more than the
        // limit.
        Assert.InRange(many, few + 10, occupied + 30);
        Assert.True(Pirates(1000, out _) > many);
        Assert.All(v1.L.Where(l => l.Enemy.HasValue), l => Assert.Equal("Pirates", l.Enemy.Value.Name));
    }
}

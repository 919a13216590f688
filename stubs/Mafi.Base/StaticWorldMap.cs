// Stand-in for the host game (the world map and its generator), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Economy;
using Mafi.Core.Fleet;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using I = Mafi.Base.Ids;

namespace Mafi.Base.Prototypes.World
{
    public static class LocationExtensions
    {
        // Adds the technology to the location's loot unlocks (once).
        public static void AddTechnology(this WorldMapLocation location, ProtosDb protosDb, Proto.ID technology)
        {
            TechnologyProto tech = protosDb.GetOrThrow<TechnologyProto>(technology);
            WorldMapLoot loot = location.Loot.ValueOrNull;
            ImmutableArray<TechnologyProto> unlocks = loot?.ProtosToUnlock ?? ImmutableArray<TechnologyProto>.Empty;
            if (unlocks.Contains(tech)) return;
            location.Loot = new WorldMapLoot(loot?.Products ?? default, unlocks.Add(tech), loot?.IsTreasure ?? false);
        }
    }

    // Rings of locations around the home island, each joined to its ring neighbours and to the nearest location of the ring inside.
    public class StaticWorldMap
    {
        static readonly Vector2i s_home = new(1860, 2717);
        static readonly int[] s_ringRadii = { 195, 430, 720, 1050, 1350 }, s_ringCounts = { 5, 8, 10, 12, 12 };
        readonly ProtosDb m_protosDb;
        readonly RandomProvider m_randomProvider;

        public StaticWorldMap(ProtosDb protosDb, RandomProvider randomProvider) { m_protosDb = protosDb; m_randomProvider = randomProvider; }

        static int km(Vector2i a, Vector2i b) => (int)Math.Ceiling(Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) + (double)(a.Y - b.Y) * (a.Y - b.Y)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorldMap CreateWorldMap()
        {
            SimRandom rng = m_randomProvider.GetSimRandomFor(this, "StaticWorldMap");
            var map = new WorldMap { Size = new Vector2i(4096, 4096) };
            var home = new WorldMapLocation("Home island", s_home);
            map.AddLocation(home, true);
            map.SetHomeLocation(home);
            home.SetGraphics(m_protosDb.GetOrThrow<WorldMapLocationGfxProto>(I.Islands.HomeIsland));
            var kms = new Dict<WorldMapLocation, int> { [home] = 0 };
            var inner = new List<WorldMapLocation> { home };
            for (int r = 0; r < s_ringRadii.Length; r++)
            {
                var ring = new List<WorldMapLocation>();
                for (int i = 0; i < s_ringCounts[r]; i++)
                {
                    double a = 2 * Math.PI * (i + 0.5 * r) / s_ringCounts[r];
                    var pos = new Vector2i(s_home.X + (int)Math.Round(s_ringRadii[r] * Math.Cos(a)), s_home.Y + (int)Math.Round(s_ringRadii[r] * Math.Sin(a)));
                    var loc = new WorldMapLocation("Location " + (map.Locations.Count + 1), pos);
                    map.AddLocation(loc, false);
                    kms.Add(loc, km(s_home, pos));
                    if (i > 0) map.AddConnection(ring[i - 1], loc);
                    map.AddConnection(inner.OrderBy(o => km(o.Position, pos)).First(), loc);
                    ring.Add(loc);
                }
                map.AddConnection(ring[^1], ring[0]);
                inner = ring;
            }

            var g = new Generator(m_protosDb, rng, map, kms);
            g.generateEntityNextTo(I.World.OilRigCost1, home)?.AddTechnology(m_protosDb, I.Technology.OilDrilling);
            g.generateEntityNextTo(I.World.Settlement1, home);
            g.generateEntityNextTo(I.World.CargoShipWreckCost1, home)?.AddTechnology(m_protosDb, I.Technology.CargoShip);
            g.generateEntity(I.World.OilRigCost2, 300, 600)?.AddTechnology(m_protosDb, I.Technology.OilDrilling);
            g.generateEntity(I.World.SettlementForShips, 300, 900)?.AddTechnology(m_protosDb, I.Technology.CargoShip);
            g.generateEntity(I.World.CargoShipWreckCost2, 900, 1500)?.AddTechnology(m_protosDb, I.Technology.CargoShip);
            foreach (var (id, s, e) in new[] { (I.World.Settlement2, 300, 600), (I.World.SettlementForFuel, 600, 900), (I.World.Settlement3, 600, 1200),
                (I.World.Settlement4, 900, 1200), (I.World.Settlement5, 1200, 1500), (I.World.SettlementForUranium, 1200, 1500), (I.World.WaterWell, 600, 1200) })
                g.generateEntity(id, s, e);
            foreach (var (id, s, e) in new[] { (I.Technology.ShipRadar, 300, 600), (I.Technology.WheatSeeds, 300, 600), (I.Technology.CornSeeds, 300, 600),
                (I.Technology.ShipRadarT2, 600, 900), (I.Technology.SoybeansSeeds, 600, 900), (I.Technology.CanolaSeeds, 600, 900),
                (I.Technology.Microchip, 900, 1200), (I.Technology.SugarCaneSeeds, 900, 1200), (I.Technology.FruitSeeds, 900, 1200), (I.Technology.PoppySeeds, 1200, 1500) })
                g.generateProtoUnlock(s, e, id);

            ProductProto p(ProductProto.ID id) => m_protosDb.GetOrThrow<ProductProto>(id);
            g.generateLootForEmptyLocations(0, 600, new[] { new AssetValue(p(I.Products.IronScrap).WithQuantity(100), p(I.Products.Rubber).WithQuantity(40)),
                new AssetValue(p(I.Products.Copper).WithQuantity(60), p(I.Products.VehicleParts).WithQuantity(12)) });
            g.generateLootForEmptyLocations(600, 1500, new[] { new AssetValue(p(I.Products.Electronics2).WithQuantity(60), p(I.Products.Electronics3).WithQuantity(30)) });
            g.upliftEmptyLocationToTreasure(900, 1500, 2);

            BattleFleet pirates(FleetEntityHullProto.ID hull, Proto.ID gun, int guns)
            {
                var fleet = new BattleFleet("Pirates", false);
                fleet.AddEntity(new FleetEntity(m_protosDb.GetOrThrow<FleetEntityHullProto>(hull),
                    Enumerable.Repeat(m_protosDb.GetOrThrow<FleetWeaponProto>(gun), guns).ToImmutableArray(), ImmutableArray<FleetEntityPartProto>.Empty, null, null));
                return fleet;
            }
            g.generateEnemies(300, 600, 0.3f, () => pirates(I.Fleet.Hulls.Scout, I.Fleet.Weapons.Gun0, 1));
            g.generateEnemies(600, 1200, 0.5f, () => pirates(I.Fleet.Hulls.Patrol, I.Fleet.Weapons.Gun1, 2));
            g.generateEnemies(1200, 1500, 0.7f, () => pirates(I.Fleet.Hulls.Cruiser, I.Fleet.Weapons.Gun2, 3));
            return map;
        }

        // Places things on the map's locations by their km from home, drawing from the given random.
        class Generator
        {
            readonly ProtosDb m_protosDb;
            readonly SimRandom m_random;
            readonly WorldMap m_map;
            readonly Dict<WorldMapLocation, int> m_kms;

            public Generator(ProtosDb protosDb, SimRandom random, WorldMap map, Dict<WorldMapLocation, int> kms) { m_protosDb = protosDb; m_random = random; m_map = map; m_kms = kms; }

            // No entity, no enemy, no unlocks; never home.
            bool isFree(WorldMapLocation l) => l != m_map.HomeLocation && !l.EntityProto.HasValue && !l.Enemy.HasValue
                && !(l.Loot.HasValue && l.Loot.Value.ProtosToUnlock.IsNotEmpty);

            bool inBand(WorldMapLocation l, int start, int end) => m_kms.TryGetValue(l, out int k) && k >= start && k < end;

            List<WorldMapLocation> freeIn(int start, int end) => m_map.Locations.Where(l => isFree(l) && inBand(l, start, end)).ToList();

            WorldMapLocation pick(List<WorldMapLocation> from)
            {
                if (from.Count == 0) return null;
                var l = from[m_random.NextInt(0, from.Count)];
                from.Remove(l);
                return l;
            }

            WorldMapLocation place(Proto.ID entity, WorldMapLocation l)
            {
                if (l != null) l.EntityProto = m_protosDb.GetOrThrow<WorldMapEntityProto>(entity);
                return l;
            }

            public WorldMapLocation generateEntity(Proto.ID entity, int start, int end) => place(entity, pick(freeIn(start, end)));

            public WorldMapLocation generateEntityNextTo(Proto.ID entity, WorldMapLocation location) => place(entity, pick(m_map.NeighborsOf(location).Where(isFree).ToList()));

            // Every mine and treasure in the band gets a guarding fleet; other free locations get one with the given probability.
            public void generateEnemies(int start, int end, float probability, Func<BattleFleet> fleet)
            {
                foreach (var l in m_map.Locations.Where(l => l != m_map.HomeLocation && !l.Enemy.HasValue && inBand(l, start, end)).ToList())
                    if (l.EntityProto.ValueOrNull is WorldMapMineProto || (l.Loot.ValueOrNull?.IsTreasure ?? false) || (isFree(l) && m_random.NextFloat() < probability)) l.Enemy = fleet();
            }

            public void generateLootForEmptyLocations(int start, int end, AssetValue[] loot)
            {
                if (loot.Length == 0) return;
                foreach (var l in freeIn(start, end).Where(l => !l.Loot.HasValue))
                    l.Loot = new WorldMapLoot(loot[m_random.NextInt(0, loot.Length)], ImmutableArray<TechnologyProto>.Empty, false);
            }

            public void upliftEmptyLocationToTreasure(int start, int end, int count)
            {
                var free = freeIn(start, end).Where(l => !l.Loot.HasValue || !l.Loot.Value.IsTreasure).ToList();
                for (int i = 0; i < count && pick(free) is { } l; i++)
                    l.Loot = new WorldMapLoot(l.Loot.ValueOrNull?.Products ?? default, ImmutableArray<TechnologyProto>.Empty, true);
            }

            public void generateProtoUnlock(int start, int end, Proto.ID technology) => pick(freeIn(start, end))?.AddTechnology(m_protosDb, technology);
        }
    }
}

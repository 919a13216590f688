// Stand-in for the host game (world map and fleets), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Economy;
using Mafi.Core.Fleet;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.World.Entities;

namespace Mafi.Core.World
{
    public sealed class WorldMapLocationGfxProto : Proto
    {
        public string IconPath { get; }
        public WorldMapLocationGfxProto(ID id, Str strings, string iconPath) : base(id, strings) => IconPath = iconPath;
    }

    public sealed class WorldMapLoot
    {
        public AssetValue Products { get; }
        public ImmutableArray<TechnologyProto> ProtosToUnlock { get; }
        public bool IsTreasure { get; }
        public WorldMapLoot(AssetValue products, ImmutableArray<TechnologyProto> protosToUnlock, bool isTreasure)
        { Products = products; ProtosToUnlock = protosToUnlock; IsTreasure = isTreasure; }
    }

    public sealed class WorldMapLocation
    {
        public string Name { get; }
        public Vector2i Position { get; }
        public bool IsExplored { get; set; }
        public Option<WorldMapEntityProto> EntityProto { get; set; }
        public Option<WorldMapLoot> Loot { get; set; }
        public Option<BattleFleet> Enemy { get; set; }
        public Option<WorldMapLocationGfxProto> Graphics { get; private set; }
        public WorldMapLocation(string name, Vector2i position) { Name = name; Position = position; }
        public void SetGraphics(WorldMapLocationGfxProto graphics) => Graphics = graphics;
        public override string ToString() => Name + " " + Position;
    }

    public sealed record WorldMapConnection(WorldMapLocation Location1, WorldMapLocation Location2);

    public sealed class WorldMap
    {
        public Vector2i Size;
        readonly Lyst<WorldMapLocation> m_locations = new();
        readonly Lyst<WorldMapConnection> m_connections = new();
        public IReadOnlyList<WorldMapLocation> Locations => m_locations;
        public IReadOnlyList<WorldMapConnection> Connections => m_connections;
        public WorldMapLocation HomeLocation { get; private set; }

        public void AddLocation(WorldMapLocation location, bool isExplored)
        {
            location.IsExplored = isExplored;
            m_locations.Add(location);
        }

        public void AddConnection(WorldMapLocation a, WorldMapLocation b)
        {
            if (a == b || NeighborsOf(a).Contains(b)) return;
            m_connections.Add(new WorldMapConnection(a, b));
        }

        public void SetHomeLocation(WorldMapLocation location)
        {
            HomeLocation = location;
            location.IsExplored = true;
        }

        public IEnumerable<WorldMapLocation> NeighborsOf(WorldMapLocation location) => m_connections
            .Where(c => c.Location1 == location || c.Location2 == location)
            .Select(c => c.Location1 == location ? c.Location2 : c.Location1);
    }

    public sealed class WorldMapManager
    {
        public WorldMap Map { get; }
        public WorldMapManager(WorldMap map) => Map = map;
    }
}

namespace Mafi.Core.World.Entities
{
    public class WorldMapEntityProto : EntityProto
    {
        public sealed class Gfx
        {
            public readonly string IconPath, MapIconPath;
            public Gfx(string iconPath, string mapIconPath) { IconPath = iconPath; MapIconPath = mapIconPath; }
        }

        public Gfx Graphics { get; }
        public WorldMapEntityProto(Proto.ID id, Str strings, EntityCosts costs, Gfx graphics) : base(id, strings, costs) => Graphics = graphics;
    }

    public sealed class WorldMapVillageProto : WorldMapEntityProto
    {
        public WorldMapVillageProto(Proto.ID id, Str strings, EntityCosts costs, Gfx graphics) : base(id, strings, costs, graphics) { }
    }

    public sealed class WorldMapMineProto : WorldMapEntityProto
    {
        public ProductQuantity ProducedProductPerStep { get; }
        public Duration ProductionDuration { get; }
        public Upoints UpointsPerStep { get; }
        public UpointsCategoryProto UpointsCategory { get; }
        public Func<int, EntityCosts> UpgradeCostsGetter { get; }
        public int MaxUpgradeLevel { get; }
        public Quantity? Reserve { get; }
        public int PersonsRequired { get; }

        public WorldMapMineProto(Proto.ID id, Str strings, ProductQuantity producedProductPerStep, Duration productionDuration,
            Upoints upointsPerStep, UpointsCategoryProto upointsCategory, EntityCosts costs, Func<int, EntityCosts> upgradeCostsGetter,
            int maxUpgradeLevel, Quantity? reserve, Gfx graphics, int personsRequired) : base(id, strings, costs, graphics)
        {
            ProducedProductPerStep = producedProductPerStep; ProductionDuration = productionDuration; UpointsPerStep = upointsPerStep;
            UpointsCategory = upointsCategory; UpgradeCostsGetter = upgradeCostsGetter; MaxUpgradeLevel = maxUpgradeLevel;
            Reserve = reserve; PersonsRequired = personsRequired;
        }
    }
}

namespace Mafi.Core.Fleet
{
    public class FleetEntityPartProto : Proto
    {
        public FleetEntityPartProto(ID id, Str strings) : base(id, strings) { }
    }

    public sealed class FleetWeaponProto : FleetEntityPartProto
    {
        public FleetWeaponProto(ID id, Str strings) : base(id, strings) { }
    }

    public sealed class FleetEnginePartProto : FleetEntityPartProto
    {
        public Fix32 DistancePerFuel;
        public FleetEnginePartProto(ID id, Str strings, Fix32 distancePerFuel) : base(id, strings) => DistancePerFuel = distancePerFuel;
    }

    public sealed class FleetBridgePartProto : FleetEntityPartProto
    {
        public FleetBridgePartProto(ID id, Str strings) : base(id, strings) { }
    }

    public sealed class FleetEntityHullProto : Proto
    {
        public new readonly record struct ID
        {
            public readonly string Value;
            public ID(string value) => Value = value;
            public static implicit operator Proto.ID(ID id) => new(id.Value);
            public override string ToString() => Value;
        }

        public FleetEntityHullProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public sealed class FleetEntity
    {
        public FleetEntityHullProto Hull { get; }
        public ImmutableArray<FleetWeaponProto> Weapons { get; }
        public ImmutableArray<FleetEntityPartProto> Armor { get; }
        public FleetEnginePartProto Engine { get; }
        public FleetBridgePartProto Bridge { get; }

        public FleetEntity(FleetEntityHullProto hull, ImmutableArray<FleetWeaponProto> weapons, ImmutableArray<FleetEntityPartProto> armor,
            FleetEnginePartProto engine, FleetBridgePartProto bridge)
        { Hull = hull; Weapons = weapons; Armor = armor; Engine = engine; Bridge = bridge; }
    }

    public sealed class BattleFleet
    {
        readonly Lyst<FleetEntity> m_entities = new();
        public string Name { get; }
        public bool IsPlayerFleet { get; }
        public IReadOnlyList<FleetEntity> Entities => m_entities;
        public BattleFleet(string name, bool isPlayerFleet) { Name = name; IsPlayerFleet = isPlayerFleet; }
        public void AddEntity(FleetEntity entity) => m_entities.Add(entity);
    }
}

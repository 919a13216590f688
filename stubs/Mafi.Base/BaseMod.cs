// Stand-in for the host game (the base data), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Economy;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Fleet;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.World;
using Mafi.Core.World.Entities;

namespace Mafi.Base
{
    // Build costs as product amounts, mapped to the registered products.
    public sealed class Costs
    {
        readonly (ProductProto.ID Id, int Quantity)[] m_parts;
        Costs((ProductProto.ID, int)[] parts) => m_parts = parts;
        public static Costs Build => new(Array.Empty<(ProductProto.ID, int)>());
        public Costs CP(int quantity) => With(Ids.Products.ConstructionParts, quantity);
        public Costs Concrete(int quantity) => With(Ids.Products.ConcreteSlab, quantity);
        public Costs With(ProductProto.ID id, int quantity) => new(m_parts.Append((id, quantity)).ToArray());
        public EntityCosts MapToEntityCosts(ProtoRegistrator registrator, int workers = 0) => new(new AssetValue(
            m_parts.Select(p => registrator.PrototypesDb.GetOrThrow<ProductProto>(p.Id).WithQuantity(p.Quantity)).ToArray()), workers);
    }

    public sealed class BaseMod : IMod
    {
        static IEnumerable<(string Name, T Id)> ids<T>(Type group) => group.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(T)).Select(f => (f.Name, (T)f.GetValue(null)));

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            Proto.Str str(Proto.ID id, string name) => Proto.CreateStr(id, name);
            foreach (var (name, id) in ids<ProductProto.ID>(typeof(Ids.Products)))
                db.Add(new ProductProto(id, str(id, name), new ProductProto.Gfx("Assets/Base/Products/Icons/" + name + ".png")));
            foreach (var (name, id) in ids<Proto.ID>(typeof(Ids.Technology))) db.Add(new TechnologyProto(id, str(id, name)));

            EntityCosts cost(int cp) => Costs.Build.CP(cp).MapToEntityCosts(registrator);
            WorldMapEntityProto.Gfx gfx(string name) => new("Assets/Base/WorldMap/" + name + ".png", "Assets/Base/WorldMap/" + name + "_map.png");
            foreach (var (name, id) in ids<EntityProto.ID>(typeof(Ids.World)))
            {
                int cp = name.EndsWith("Cost2") ? 200 : name == "WaterWell" ? 150 : 100;
                db.Add(name.StartsWith("Settlement") ? new WorldMapVillageProto(id, str(id, name), cost(cp), gfx(name))
                    : new WorldMapEntityProto(id, str(id, name), cost(cp), gfx(name)));
            }

            foreach (var (name, id) in ids<FleetEntityHullProto.ID>(typeof(Ids.Fleet.Hulls))) db.Add(new FleetEntityHullProto(id, str(id, name)));
            foreach (var (name, id) in ids<Proto.ID>(typeof(Ids.Fleet.Weapons))) db.Add(new FleetWeaponProto(id, str(id, name)));
            foreach (var (name, id) in ids<Proto.ID>(typeof(Ids.Fleet.Armor))) db.Add(new FleetEntityPartProto(id, str(id, name)));
            db.Add(new FleetEnginePartProto(Ids.Fleet.Engines.EngineT1, str(Ids.Fleet.Engines.EngineT1, "Engine T1"), 26.ToFix32()));

            db.Add(new WorldMapLocationGfxProto(Ids.Islands.HomeIsland, str(Ids.Islands.HomeIsland, "Home island"), "Assets/Base/WorldMap/HomeIsland.png"));
            var stats = Ids.UpointsStatsCategories.WorldMapMines;
            db.Add(new UpointsStatsCategoryProto(stats, str(stats, "World map mines")));
            db.Add(new ToolbarCategoryProto(Ids.ToolbarCategories.Buildings, str(Ids.ToolbarCategories.Buildings, "Buildings")));

            var yard = Ids.Buildings.Shipyard2;
            db.Add(new ShipyardProto(yard, str(yard, "Shipyard"), new EntityLayout("##########", "##########", "##########", "##########"),
                Costs.Build.CP(300).Concrete(400).MapToEntityCosts(registrator), canRepair: true, requiredPower: new Quantity(20_000),
                interfaceRange: 16, arriveDuration: 30.Seconds(), departDuration: 20.Seconds(), dockOffset: new Vector2i(0, -8),
                fleetProto: db.GetOrThrow<FleetEntityHullProto>(Ids.Fleet.Hulls.BattleShip),
                graphics: new LayoutEntityProto.Gfx("Assets/Base/Buildings/Shipyard2.prefab", Vector3.Zero, Option<string>.None, ColorRgba.Empty,
                    false, ImmutableArray<string>.Empty, ImmutableArray<ToolbarEntryData>.Empty), inheritPrefabRotation: false));
            var depot = Ids.Buildings.CargoDepot;
            db.Add(new CargoDepotProto(depot, str(depot, "Cargo depot"), new EntityLayout("######", "######"), cost(100),
                new LayoutEntityProto.Gfx("Assets/Base/Buildings/CargoDepot.prefab", Vector3.Zero, Option<string>.None, ColorRgba.Empty,
                    false, ImmutableArray<string>.Empty, ImmutableArray<ToolbarEntryData>.Empty), moduleSlots: 4));
            var shape = db.Add(new IoPortShapeProto(Ids.Transports.FlatPortShape, str(Ids.Transports.FlatPortShape, "Flat port")));
            var (t1, t2) = (Ids.Transports.FlatConveyor, Ids.Transports.FlatConveyorT2);
            var top = db.Add(new TransportProto(t2, str(t2, "Flat conveyor II"), cost(2), shape, Option<TransportProto>.None));
            db.Add(new TransportProto(t1, str(t1, "Flat conveyor"), cost(1), shape, top));
        }
    }
}

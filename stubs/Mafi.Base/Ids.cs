// Stand-in for the host game (base data ids), written from the mod's call sites.
using Mafi.Core.Entities.Static;
using Mafi.Core.Fleet;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Base.Ids
{
    public class Products
    {
        static ProductProto.ID P(string n) => new ProductProto.ID("Product_" + n);
        public static readonly ProductProto.ID ConstructionParts = P("ConstructionParts"), ConstructionParts3 = P("ConstructionParts3"), ConcreteSlab = P("ConcreteSlab"),
            GoldOre = P("GoldOre"), IronOre = P("IronOre"), CopperOre = P("CopperOre"), TitaniumOre = P("TitaniumOre"), Sand = P("Sand"),
            IronScrap = P("IronScrap"), CopperScrap = P("CopperScrap"), Rubber = P("Rubber"), Copper = P("Copper"), VehicleParts = P("VehicleParts"),
            Electronics2 = P("Electronics2"), Electronics3 = P("Electronics3");
    }
    public class World
    {
        static EntityProto.ID E(string n) => new EntityProto.ID("WorldMap_" + n);
        public static readonly EntityProto.ID OilRigCost1 = E("OilRigCost1"), OilRigCost2 = E("OilRigCost2"), WaterWell = E("WaterWell"),
            CargoShipWreckCost1 = E("CargoShipWreckCost1"), CargoShipWreckCost2 = E("CargoShipWreckCost2"),
            Settlement1 = E("Settlement1"), Settlement2 = E("Settlement2"), Settlement3 = E("Settlement3"), Settlement4 = E("Settlement4"), Settlement5 = E("Settlement5"),
            SettlementForFuel = E("SettlementForFuel"), SettlementForShips = E("SettlementForShips"), SettlementForUranium = E("SettlementForUranium");
    }
    public class Technology
    {
        static Proto.ID T(string n) => new Proto.ID("Tech_" + n);
        public static readonly Proto.ID OilDrilling = T("OilDrilling"), CargoShip = T("CargoShip"), ShipRadar = T("ShipRadar"), ShipRadarT2 = T("ShipRadarT2"),
            WheatSeeds = T("WheatSeeds"), CornSeeds = T("CornSeeds"), SoybeansSeeds = T("SoybeansSeeds"), Microchip = T("Microchip"), CanolaSeeds = T("CanolaSeeds"),
            SugarCaneSeeds = T("SugarCaneSeeds"), FruitSeeds = T("FruitSeeds"), PoppySeeds = T("PoppySeeds");
    }
    public class Fleet
    {
        public class Hulls { static FleetEntityHullProto.ID H(string n) => new FleetEntityHullProto.ID("FleetHull_" + n); public static readonly FleetEntityHullProto.ID Scout = H("Scout"), Patrol = H("Patrol"), Cruiser = H("Cruiser"), BattleShip = H("BattleShip"); }
        public class Weapons { public static readonly Proto.ID Gun0 = new Proto.ID("FleetGun0"), Gun1 = new Proto.ID("FleetGun1"), Gun2 = new Proto.ID("FleetGun2"), Gun3 = new Proto.ID("FleetGun3"); }
        public class Armor { public static readonly Proto.ID ArmorT1 = new Proto.ID("FleetArmorT1"), ArmorT2 = new Proto.ID("FleetArmorT2"); }
        public class Engines { public static readonly Proto.ID EngineT1 = new Proto.ID("FleetEngineT1"); }
    }
    public class Islands { public static readonly Proto.ID HomeIsland = new Proto.ID("Island_Home"); }
    public class Buildings { public static readonly StaticEntityProto.ID Shipyard2 = new StaticEntityProto.ID("Shipyard2"), CargoDepot = new StaticEntityProto.ID("CargoDepot"); }
    public class Transports { public static readonly StaticEntityProto.ID FlatConveyor = new("FlatConveyor"), FlatConveyorT2 = new("FlatConveyorT2"); public static readonly Proto.ID FlatPortShape = new("PortShape_Flat"); }
    public class ToolbarCategories { public static readonly Proto.ID Buildings = new Proto.ID("ToolbarCategory_Buildings"); }
    public class UpointsStatsCategories { public static readonly Proto.ID WorldMapMines = new Proto.ID("UpointsStatsCat_WorldMapMines"); }
}

namespace Mafi
{
    // Same groups as namespace Mafi.Base.Ids; files that import Mafi.Base (types only) find them here through `using Mafi;`.
    public static class Ids
    {
        public class Products : Base.Ids.Products { }
        public class World : Base.Ids.World { }
        public class Technology : Base.Ids.Technology { }
        public class Fleet : Base.Ids.Fleet { }
        public class Islands : Base.Ids.Islands { }
        public class Buildings : Base.Ids.Buildings { }
        public class ToolbarCategories : Base.Ids.ToolbarCategories { }
    }
}

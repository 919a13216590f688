// Stand-in for the host game (shipyards, the player's ship, cargo depots), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Fleet;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Buildings
{
    // A building a ship can dock at; a ship takes ArriveDuration to reach it.
    public interface IDockEntity : IStaticEntity { Duration ArriveDuration { get; } }
}

namespace Mafi.Core.Buildings.Shipyard
{
    public class ShipyardProto : LayoutEntityProto
    {
        public bool CanRepair { get; }
        public Quantity RequiredPower { get; }
        public int InterfaceRange { get; }
        public Duration ArriveDuration { get; }
        public Duration DepartDuration { get; }
        public Vector2i DockOffset { get; }
        public FleetEntityHullProto FleetProto { get; }
        public bool InheritPrefabRotation { get; }

        public ShipyardProto(ID id, Str strings, EntityLayout layout, EntityCosts cost, bool canRepair, Quantity requiredPower, int interfaceRange,
            Duration arriveDuration, Duration departDuration, Vector2i dockOffset, FleetEntityHullProto fleetProto, Gfx graphics, bool inheritPrefabRotation)
            : base(id, strings, layout, cost, graphics)
        {
            CanRepair = canRepair; RequiredPower = requiredPower; InterfaceRange = interfaceRange; ArriveDuration = arriveDuration;
            DepartDuration = departDuration; DockOffset = dockOffset; FleetProto = fleetProto; InheritPrefabRotation = inheritPrefabRotation;
        }

        protected internal override StaticEntity CreateEntity(EntitiesManager manager) => new Shipyard(this, manager.VehicleBuffersRegistry);
    }

    public class Shipyard : StaticEntity, Mafi.Core.Buildings.IDockEntity
    {
        readonly IVehicleBuffersRegistry m_vehicleBuffersRegistry;
        readonly Dictionary<ProductProto, ProductBuffer> m_cargo = new();

        public Shipyard(ShipyardProto prototype, IVehicleBuffersRegistry vehicleBuffersRegistry) : base(prototype)
            => m_vehicleBuffersRegistry = vehicleBuffersRegistry;

        public new ShipyardProto Prototype => (ShipyardProto)base.Prototype;
        public Duration ArriveDuration => Prototype.ArriveDuration;
        public IEnumerable<IProductBuffer> Cargo => m_cargo.Values;

        // Asked before a ship takes this shipyard as its dock.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBePrimary() => !IsDestroyed;

        IProductBuffer getOrCreateCargoBufferFor(ProductProto product)
        {
            if (!m_cargo.TryGetValue(product, out var buffer))
                m_cargo.Add(product, buffer = new ProductBuffer(product, new Quantity(int.MaxValue)));
            return buffer;
        }

        internal IProductBuffer CargoBufferFor(ProductProto product) => getOrCreateCargoBufferFor(product);

        // Returns what did not fit.
        public Quantity StoreProduct(ProductQuantity product) => getOrCreateCargoBufferFor(product.Product).StoreAsMuchAs(product.Quantity);

        protected internal override void OnDestroyed()
        {
            foreach (var buffer in m_cargo.Values) m_vehicleBuffersRegistry?.TryUnregisterInputBuffer(buffer, destroy: true);
        }
    }

    public enum ShipState { Docked, Navigating, AtMapEdge, AtWorld }

    // The player's ship: docked at a shipyard, travelling to one, or out at the world.
    public sealed class BattleShip : DynamicEntity
    {
        public ShipState State { get; private set; } = ShipState.AtMapEdge;
        public Option<Shipyard> AssignedDock { get; private set; }
        public Option<Mafi.Core.Buildings.IDockEntity> DockedAt { get; private set; }
        public Option<Mafi.Core.Buildings.IDockEntity> NavigationTarget { get; private set; }
        public int TicksToArrival { get; private set; }
        public bool IsDocked => State == ShipState.Docked;
        public bool IsAtWorld => State == ShipState.AtWorld;

        public bool AssignToNewShipyard(Shipyard shipyard)
        {
            if (shipyard == null || shipyard.IsDestroyed || !shipyard.CanBePrimary()) return false;
            AssignedDock = shipyard;
            return true;
        }

        // Docks there ArriveDuration ticks later (see SimUpdate).
        public bool NavigateToDock(Mafi.Core.Buildings.IDockEntity dock)
        {
            if (dock == null || dock.IsDestroyed) return false;
            move(ShipState.Navigating, Option<Mafi.Core.Buildings.IDockEntity>.None, Option.Create(dock), Math.Max(1, dock.ArriveDuration.Ticks));
            return true;
        }

        public bool TryLeaveToWorld()
        {
            if (IsAtWorld) return false;
            SetAtWorld();
            return true;
        }

        public void SetAtWorld() => move(ShipState.AtWorld, default, default, 0);
        public void SetAtHomeAtMapEdge(Option<Mafi.Core.Buildings.IDockEntity> dock) => move(ShipState.AtMapEdge, default, default, 0);
        public void SetDockedAt(Mafi.Core.Buildings.IDockEntity dock) => move(ShipState.Docked, Option.Create(dock), default, 0);

        internal void Restore(ShipState state, Option<Shipyard> assigned, Option<Mafi.Core.Buildings.IDockEntity> dockedAt,
            Option<Mafi.Core.Buildings.IDockEntity> target, int ticksToArrival)
        { AssignedDock = assigned; move(state, dockedAt, target, ticksToArrival); }

        void move(ShipState state, Option<Mafi.Core.Buildings.IDockEntity> dockedAt, Option<Mafi.Core.Buildings.IDockEntity> target, int ticks)
        { State = state; DockedAt = dockedAt; NavigationTarget = target; TicksToArrival = ticks; }

        protected internal override void SimUpdate()
        {
            if (State != ShipState.Navigating) return;
            var target = NavigationTarget.ValueOrNull;
            if (target == null || target.IsDestroyed) { SetAtHomeAtMapEdge(default); return; }
            if (--TicksToArrival <= 0) SetDockedAt(target);
        }
    }
}

namespace Mafi.Core.Buildings.Cargo
{
    public class CargoDepotProto : LayoutEntityProto
    {
        public int ModuleSlots { get; }
        public CargoDepotProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics, int moduleSlots)
            : base(id, strings, layout, costs, graphics) => ModuleSlots = moduleSlots;
        protected internal override StaticEntity CreateEntity(EntitiesManager manager) => new CargoDepot(this);
    }

    public class CargoDepot : StaticEntity
    {
        public bool IsLogisticsInputDisabled { get; set; }
        public Option<IStaticEntity>[] Modules { get; }
        public CargoDepot(CargoDepotProto prototype) : base(prototype) => Modules = new Option<IStaticEntity>[prototype.ModuleSlots];
        public new CargoDepotProto Prototype => (CargoDepotProto)base.Prototype;
    }
}

namespace Mafi.Core.Buildings.Cargo.Ships
{
    public sealed class CargoShipV2 : DynamicEntity
    {
        public Option<CargoDepot> AssignedDepot { get; internal set; }
        public CargoShipV2(Option<CargoDepot> assignedDepot) => AssignedDepot = assignedDepot;
    }
}

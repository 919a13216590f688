// Stand-in for the host game (truck logistics, calendar, simulation loop), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;

namespace Mafi.Core.Vehicles
{
    public readonly struct BufferStrategy
    {
        public readonly int Priority;
        public readonly Quantity MaxQuantity;
        public BufferStrategy(int priority, Quantity maxQuantity) { Priority = priority; MaxQuantity = maxQuantity; }
        public static readonly BufferStrategy Ignore = default;
        public bool IsIgnored => !MaxQuantity.IsPositive;
    }

    public interface IInputBufferPriorityProvider { BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity); }

    public sealed record InputBufferRegistration(IStaticEntity Entity, IProductBuffer Buffer, IInputBufferPriorityProvider PriorityProvider,
        bool LockBuffer, bool ExtractFromBuffer, bool MovableFarAway, bool IsInventory);

    public interface IVehicleBuffersRegistry
    {
        bool TryRegisterInputBuffer(IStaticEntity entity, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider,
            bool lockBuffer = false, bool extractFromBuffer = false, bool movableFarAway = false, bool isInventory = false);
        bool TryUnregisterInputBuffer(IProductBuffer buffer, bool destroy = false);
    }

    public sealed class VehicleBuffersRegistry : IVehicleBuffersRegistry
    {
        readonly List<InputBufferRegistration> m_inputBuffers = new();
        public IReadOnlyList<InputBufferRegistration> InputBuffers => m_inputBuffers;

        public bool TryRegisterInputBuffer(IStaticEntity entity, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider,
            bool lockBuffer = false, bool extractFromBuffer = false, bool movableFarAway = false, bool isInventory = false)
        {
            if (buffer == null || priorityProvider == null || m_inputBuffers.Any(r => r.Buffer == buffer)) return false;
            m_inputBuffers.Add(new(entity, buffer, priorityProvider, lockBuffer, extractFromBuffer, movableFarAway, isInventory));
            return true;
        }

        // destroy: also throws away what the buffer holds.
        public bool TryUnregisterInputBuffer(IProductBuffer buffer, bool destroy = false)
        {
            if (m_inputBuffers.RemoveAll(r => r.Buffer == buffer) == 0) return false;
            if (destroy) buffer.RemoveAll();
            return true;
        }

        // Trucks: each input buffer gets from the stock what its priority provider asks for, up to its free capacity.
        public void DeliverFrom(ProductsManager products)
        {
            // Each tick, every input buffer is filled at once from the global stock, as if
            // delivered. In the game, trucks carry products to buildings and take time to drive
            // there.
            foreach (var r in m_inputBuffers.ToArray())
            {
                if (r.Entity?.IsDestroyed == true) continue;
                var strategy = r.PriorityProvider.GetInputPriority(r.Buffer, Quantity.Zero);
                if (strategy.IsIgnored) continue;
                int amount = Math.Min(Math.Min(strategy.MaxQuantity.Value, r.Buffer.Capacity.Value - r.Buffer.Quantity.Value),
                    products.GetStock(r.Buffer.Product).Value);
                if (amount <= 0) continue;
                products.RemoveStock(r.Buffer.Product, new Quantity(amount));
                var rest = r.Buffer.StoreAsMuchAs(new Quantity(amount));
                if (rest.IsPositive) products.AddStock(r.Buffer.Product, rest);
            }
        }
    }
}

namespace Mafi.Core.Simulation
{
    public sealed class Calendar
    {
        public const int TICKS_PER_DAY = 20;
        public GameDate CurrentDate { get; private set; }
        public Duration RealTime { get; private set; }
        public int TicksTillNextDay { get; private set; } = TICKS_PER_DAY;

        public void Tick()
        {
            CurrentDate = new GameDate(CurrentDate.TotalTicks + 1);
            RealTime = new Duration(RealTime.Ticks + 1);
            if (--TicksTillNextDay <= 0) TicksTillNextDay = TICKS_PER_DAY;
        }

        public void RestoreStateForRecoverySave(GameDate currentDate, Duration realTime, int ticksTillNextDay)
        {
            CurrentDate = currentDate;
            RealTime = realTime;
            TicksTillNextDay = ticksTillNextDay;
        }
    }

    // One simulation tick: calendar, trucks, ships.
    public sealed class SimLoop
    {
        readonly Calendar m_calendar;
        readonly EntitiesManager m_entities;
        readonly Mafi.Core.Vehicles.VehicleBuffersRegistry m_vehicleBuffers;
        readonly ProductsManager m_products;

        public SimLoop(Calendar calendar, EntitiesManager entities, Mafi.Core.Vehicles.VehicleBuffersRegistry vehicleBuffers, ProductsManager products)
        { m_calendar = calendar; m_entities = entities; m_vehicleBuffers = vehicleBuffers; m_products = products; }

        public void Step()
        {
            m_calendar.Tick();
            m_vehicleBuffers.DeliverFrom(m_products);
            foreach (var entity in m_entities.GetAllEntitiesOfType<DynamicEntity>()) if (!entity.IsDestroyed) entity.SimUpdate();
        }
    }
}

// Stand-in for the host game (transports, machine product buffers, io ports), written from the mod's call sites.
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Ports.Io
{
    public sealed class IoPortShapeProto : Proto
    {
        public IoPortShapeProto(ID id, Str strings) : base(id, strings) { }
    }
}

namespace Mafi.Core.Factory.Transports
{
    public class TransportProto : StaticEntityProto
    {
        public readonly struct UpgradeData
        {
            public readonly Option<TransportProto> NextTier;
            public UpgradeData(Option<TransportProto> nextTier) => NextTier = nextTier;
        }

        public IoPortShapeProto PortsShape { get; }
        public UpgradeData Upgrade { get; }

        // Tiers are built from the top: a lower tier names the next one.
        public TransportProto(ID id, Str strings, EntityCosts costs, IoPortShapeProto portsShape, Option<TransportProto> nextTier) : base(id, strings, costs)
        { PortsShape = portsShape; Upgrade = new UpgradeData(nextTier); }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public class ProductBuffer : IProductBuffer
    {
        public ProductProto Product { get; }
        public Quantity Quantity { get; private set; }
        public Quantity Capacity { get; }
        public Quantity FreeCapacity => Capacity - Quantity;
        public ProductBuffer(ProductProto product, Quantity capacity) { Product = product; Capacity = capacity; }

        // Returns what did not fit.
        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            var stored = quantity < FreeCapacity ? quantity : FreeCapacity;
            Quantity += stored;
            return quantity - stored;
        }

        public Quantity RemoveAsMuchAs(Quantity quantity)
        {
            var removed = quantity < Quantity ? quantity : Quantity;
            Quantity -= removed;
            return removed;
        }

        public Quantity RemoveAll() => RemoveAsMuchAs(Quantity);
        public override string ToString() => Product?.Id + " " + Quantity + "/" + Capacity;
    }
}

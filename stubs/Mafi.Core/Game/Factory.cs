// Stand-in for the host game (transports, machines, io ports), written from the mod's call sites.
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports.Io;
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
    public class MachineProto : LayoutEntityProto
    {
        public MachineProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }
    }
}

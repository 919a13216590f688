// Stand-in for the host game (entities and the entities manager), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Entities
{
    public readonly record struct EntityId
    {
        public readonly int Value;
        public EntityId(int value) => Value = value;
        public override string ToString() => "#" + Value;
    }

    public interface IEntity { EntityId Id { get; } bool IsDestroyed { get; } }

    public enum EntityRemoveReason { Remove, Destroy }

    public abstract class Entity : IEntity
    {
        public EntityId Id { get; internal set; }
        public bool IsDestroyed { get; internal set; }
        protected internal virtual void OnDestroyed() { }
        public override string ToString() => GetType().Name + " " + Id;
    }

    public interface IEntitiesManager { IEnumerable<T> GetAllEntitiesOfType<T>(); }

    public sealed class EntitiesManager : IEntitiesManager
    {
        readonly List<Entity> m_entities = new();
        int m_nextId = 1;
        public UnlockedProtosDb UnlockedProtos { get; }
        public IVehicleBuffersRegistry VehicleBuffersRegistry { get; }
        public event Action<IEntity> EntityAdded, EntityRemoved;

        public EntitiesManager(UnlockedProtosDb unlockedProtos, IVehicleBuffersRegistry vehicleBuffersRegistry)
        { UnlockedProtos = unlockedProtos; VehicleBuffersRegistry = vehicleBuffersRegistry; }

        public IEnumerable<T> GetAllEntitiesOfType<T>() => m_entities.OfType<T>().ToArray();
        public Option<IEntity> TryGetEntity(EntityId id) => Option.Create<IEntity>(m_entities.FirstOrDefault(e => e.Id == id));

        // The player's build action: refuses a locked proto.
        public bool TryBuild(StaticEntityProto proto, out IEntity entity)
        {
            entity = null;
            if (proto == null || !UnlockedProtos.IsUnlocked(proto)) return false;
            entity = Add(proto.CreateEntity(this));
            return true;
        }

        public T Add<T>(T entity, int id = 0) where T : Entity
        {
            entity.Id = new EntityId(id > 0 ? id : m_nextId);
            m_nextId = Math.Max(m_nextId, entity.Id.Value + 1);
            m_entities.Add(entity);
            EntityAdded?.Invoke(entity);
            return entity;
        }

        public void RemoveAndDestroyEntityNoChecks(IEntity entity, EntityRemoveReason reason)
        {
            if (entity is not Entity e || !m_entities.Remove(e)) return;
            e.IsDestroyed = true;
            e.OnDestroyed();
            EntityRemoved?.Invoke(e);
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public class StaticEntityProto : EntityProto
    {
        public new readonly record struct ID
        {
            public readonly string Value;
            public ID(string value) => Value = value;
            public static implicit operator Proto.ID(ID id) => new(id.Value);
            public static implicit operator EntityProto.ID(ID id) => new(id.Value);
            public override string ToString() => Value;
        }

        public StaticEntityProto(ID id, Str strings, EntityCosts costs) : base(id, strings, costs) { }
        protected internal virtual StaticEntity CreateEntity(EntitiesManager manager) => new(this);
    }

    public interface IStaticEntity : IEntity { StaticEntityProto Prototype { get; } }

    public class StaticEntity : Entity, IStaticEntity
    {
        public StaticEntityProto Prototype { get; }
        public StaticEntity(StaticEntityProto prototype) => Prototype = prototype;
    }

    public interface IProductBuffer
    {
        ProductProto Product { get; }
        Quantity Quantity { get; }
        Quantity Capacity { get; }
        Quantity StoreAsMuchAs(Quantity quantity);
        Quantity RemoveAsMuchAs(Quantity quantity);
        Quantity RemoveAll();
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public sealed class EntityLayout
    {
        public ImmutableArray<string> Rows { get; }
        public EntityLayout(params string[] rows) => Rows = ImmutableArray.Create(rows);
    }

    public class LayoutEntityProto : StaticEntityProto
    {
        public sealed class Gfx
        {
            public readonly string PrefabPath;
            public readonly Vector3 PrefabOrigin;
            public readonly Option<string> CustomIconPath;
            public readonly ColorRgba Color;
            public readonly bool HideBlockedPortsIcon;
            public readonly ImmutableArray<string> VisualizedLayers;
            public readonly ImmutableArray<ToolbarEntryData> ToolbarEntries;

            public Gfx(string prefabPath, Vector3 prefabOrigin, Option<string> customIconPath, ColorRgba color, bool hideBlockedPortsIcon,
                ImmutableArray<string> visualizedLayers, ImmutableArray<ToolbarEntryData> toolbarEntries)
            {
                PrefabPath = prefabPath; PrefabOrigin = prefabOrigin; CustomIconPath = customIconPath; Color = color;
                HideBlockedPortsIcon = hideBlockedPortsIcon; VisualizedLayers = visualizedLayers; ToolbarEntries = toolbarEntries;
            }
        }

        public EntityLayout Layout { get; }
        public Gfx Graphics { get; }
        public LayoutEntityProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, costs)
        { Layout = layout; Graphics = graphics; }
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    // An entity that moves; the simulation steps it every tick.
    public abstract class DynamicEntity : Entity
    {
        protected internal virtual void SimUpdate() { }
    }
}

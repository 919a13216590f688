// Stand-in for the host game (prototypes, products, research, unity points), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Economy;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Mafi.Unity")]

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        public readonly record struct ID
        {
            public readonly string Value;
            public ID(string value) => Value = value;
            public override string ToString() => Value;
        }

        public readonly struct Str
        {
            public readonly LocStr Name, DescShort;
            public Str(LocStr name, LocStr descShort) { Name = name; DescShort = descShort; }
        }

        public ID Id { get; }
        public Str Strings { get; }
        protected Proto(ID id, Str strings) { Id = id; Strings = strings; }

        public static Str CreateStr(ID id, string name, string desc = "") => new(
            LocalizationManager.CreateAlreadyLocalizedStr(id.Value + "__name", name),
            LocalizationManager.CreateAlreadyLocalizedStr(id.Value + "__desc", desc ?? ""));

        public override string ToString() => GetType().Name + " " + Id;
    }

    public sealed class ProtosDb
    {
        // Ids are unique per kind of proto: a mine and its points category may share one id.
        readonly List<Proto> m_all = new();

        public T Add<T>(T proto, bool addValidated = true) where T : Proto
        {
            if (m_all.Exists(p => p.Id == proto.Id && p.GetType() == proto.GetType()))
                throw new InvalidOperationException("Proto '" + proto.Id + "' is already registered.");
            m_all.Add(proto);
            return proto;
        }

        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : class
        {
            proto = m_all.Find(p => p.Id == id && p is T) as T;
            return proto != null;
        }

        public T GetOrThrow<T>(Proto.ID id) where T : class
            => TryGetProto(id, out T proto) ? proto : throw new KeyNotFoundException("No " + typeof(T).Name + " with id '" + id + "'.");

        public IEnumerable<T> All<T>() => m_all.OfType<T>();
    }

    public sealed class UnlockedProtosDb
    {
        readonly HashSet<Proto> m_unlocked = new();
        public IEnumerable<Proto> UnlockedProtos => m_unlocked;
        public void Unlock(Proto proto) => m_unlocked.Add(proto);
        public bool IsUnlocked(Proto proto) => m_unlocked.Contains(proto);
    }

    public sealed class ToolbarCategoryProto : Proto
    {
        public ToolbarCategoryProto(ID id, Str strings) : base(id, strings) { }
    }

    public readonly struct ToolbarEntryData
    {
        public readonly ToolbarCategoryProto Category;
        public readonly bool IsHighlighted;
        public readonly int? Order;
        public ToolbarEntryData(ToolbarCategoryProto category, bool isHighlighted, int? order) { Category = category; IsHighlighted = isHighlighted; Order = order; }
    }

    public sealed class EntityCosts
    {
        public AssetValue Price { get; }
        public int Workers { get; }
        public EntityCosts(AssetValue price, int workers = 0) { Price = price; Workers = workers; }
    }

    public class EntityProto : Proto
    {
        public new readonly record struct ID
        {
            public readonly string Value;
            public ID(string value) => Value = value;
            public static implicit operator Proto.ID(ID id) => new(id.Value);
            public override string ToString() => Value;
        }

        public EntityCosts Costs { get; }
        public EntityProto(Proto.ID id, Str strings, EntityCosts costs) : base(id, strings) => Costs = costs;
    }
}

namespace Mafi.Core.Products
{
    public readonly record struct ProductQuantity(ProductProto Product, Quantity Quantity);

    public class ProductProto : Proto
    {
        public new readonly record struct ID
        {
            public readonly string Value;
            public ID(string value) => Value = value;
            public static implicit operator Proto.ID(ID id) => new(id.Value);
            public override string ToString() => Value;
        }

        public sealed class Gfx
        {
            public readonly string IconPath;
            public Gfx(string iconPath) => IconPath = iconPath;
        }

        public Gfx Graphics { get; }
        public bool IsStorable { get; }
        public ProductProto(ID id, Str strings, Gfx graphics, bool isStorable = true) : base(id, strings) { Graphics = graphics; IsStorable = isStorable; }
        public ProductQuantity WithQuantity(int quantity) => new(this, new Quantity(quantity));
        public ProductQuantity WithQuantity(Quantity quantity) => new(this, quantity);
    }

    public sealed class VirtualProductProto : ProductProto
    {
        public VirtualProductProto(ID id, Str strings, Gfx graphics) : base(id, strings, graphics, isStorable: false) { }
    }

    public sealed class ProductStats
    {
        public ProductProto Product { get; }
        public Quantity StoredAvailableQuantity { get; internal set; }
        public ProductStats(ProductProto product) => Product = product;
    }

    // Stock per product across the game; the host's storages report what they store and hand out.
    public sealed class ProductsManager
    {
        readonly Lyst<Mafi.Core.Products.ProductStats> m_stats = new();
        public ImmutableArray<Mafi.Core.Products.ProductStats> ProductStats => m_stats.ToImmutableArray();

        public Mafi.Core.Products.ProductStats GetStatsFor(ProductProto product)
        {
            var stats = m_stats.FirstOrDefault(s => s.Product == product);
            if (stats == null) m_stats.Add(stats = new Mafi.Core.Products.ProductStats(product));
            return stats;
        }

        public Quantity GetStock(ProductProto product) => GetStatsFor(product).StoredAvailableQuantity;
        public void AddStock(ProductProto product, Quantity quantity) => GetStatsFor(product).StoredAvailableQuantity += quantity;

        public void RemoveStock(ProductProto product, Quantity quantity)
        {
            var stats = GetStatsFor(product);
            if (quantity > stats.StoredAvailableQuantity) throw new InvalidOperationException("Only " + stats.StoredAvailableQuantity + " of " + product.Id + " in stock, asked for " + quantity + ".");
            stats.StoredAvailableQuantity -= quantity;
        }
    }
}

namespace Mafi.Core.Economy
{
    public readonly struct AssetValue
    {
        public readonly ImmutableArray<ProductQuantity> Products;
        public AssetValue(params ProductQuantity[] products) => Products = ImmutableArray.Create(products);
        public bool IsEmpty => Products.IsEmpty;
    }
}

namespace Mafi.Core.Mods
{
    public interface IMod { void RegisterPrototypes(ProtoRegistrator registrator); }
    public interface IModData { void RegisterData(ProtoRegistrator registrator); }

    public sealed class ModManifest
    {
        public string Id { get; }
        public string RootDirPath { get; }
        public ModManifest(string id, string rootDirPath) { Id = id; RootDirPath = rootDirPath; }
    }

    public sealed class ProtoRegistrator
    {
        public ProtosDb PrototypesDb { get; }
        public ProtoRegistrator(ProtosDb db) => PrototypesDb = db;
    }
}

namespace Mafi.Core.Population
{
    public sealed class UpointsStatsCategoryProto : Proto
    {
        public UpointsStatsCategoryProto(ID id, Str strings) : base(id, strings) { }
    }

    public sealed class UpointsCategoryProto : Proto
    {
        public string IconPath { get; }
        public UpointsStatsCategoryProto StatsCategory { get; }
        public bool HasStaticEffect { get; }
        public UpointsCategoryProto(ID id, string iconPath, UpointsStatsCategoryProto statsCategory, bool hasStaticEffect) : base(id, default)
        { IconPath = iconPath; StatsCategory = statsCategory; HasStaticEffect = hasStaticEffect; }
    }

    public sealed class UpointsBuffer
    {
        public Quantity Quantity { get; private set; }
        public void Add(Quantity quantity) => Quantity += quantity;

        public void RemoveExactly(Quantity quantity)
        {
            if (quantity > Quantity) throw new InvalidOperationException("Cannot remove " + quantity + " unity, only " + Quantity + " held.");
            Quantity -= quantity;
        }
    }

    public sealed class UpointsManager
    {
        readonly UpointsBuffer m_buffer = new();
        public UpointsManager(Quantity initial = default) => m_buffer.Add(initial);
        public Quantity Quantity => m_buffer.Quantity;
        internal void Cheat_addUnityOnce(Upoints upoints) => m_buffer.Add(upoints.ToQuantityRounded());
    }
}

namespace Mafi.Core.Research
{
    public sealed class TechnologyProto : Proto
    {
        public TechnologyProto(ID id, Str strings) : base(id, strings) { }
    }

    public enum ResearchNodeState { Available, InProgress, Done }

    public sealed class ResearchNode
    {
        public Proto Proto { get; }
        public ResearchNodeState State { get; internal set; }
        public ResearchNode(Proto proto) => Proto = proto;
        public void SAVE_setResearched() => State = ResearchNodeState.Done;
    }

    public sealed class ResearchManager
    {
        readonly Lyst<ResearchNode> m_queue = new();
        public ImmutableArray<ResearchNode> AllNodes { get; }
        public IEnumerable<ResearchNode> ResearchedNodes => AllNodes.Where(n => n.State == ResearchNodeState.Done);
        public IEnumerable<ResearchNode> ResearchQueue => m_queue;
        public Option<ResearchNode> CurrentResearch { get; private set; }

        public ResearchManager(IEnumerable<ResearchNode> nodes) => AllNodes = nodes.ToImmutableArray();

        public Option<ResearchNode> TryGetNode(Proto.ID id) => Option.Create(AllNodes.FirstOrDefault(n => n.Proto.Id == id));

        // Starts the node when nothing is in progress, queues it otherwise.
        public void Enqueue(ResearchNode node)
        {
            if (node.State == ResearchNodeState.Done || node == CurrentResearch.ValueOrNull || m_queue.Contains(node)) return;
            if (CurrentResearch.HasValue) { m_queue.Add(node); return; }
            node.State = ResearchNodeState.InProgress;
            CurrentResearch = node;
        }

        // Completes the node; the next queued node becomes the current research.
        public void FinishResearch(ResearchNode node)
        {
            node.SAVE_setResearched();
            m_queue.Remove(node);
            if (node != CurrentResearch.ValueOrNull) return;
            CurrentResearch = Option<ResearchNode>.None;
            if (m_queue.Count == 0) return;
            ResearchNode next = m_queue[0];
            m_queue.RemoveAt(0);
            Enqueue(next);
        }
    }
}

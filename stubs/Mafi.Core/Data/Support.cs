// Stand-in for the host game (collections, localization, serialization), written from the mod's call sites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mafi.Collections.ImmutableCollections;
using Mafi.Localization;

namespace Mafi.Collections
{
    public class Lyst<T> : List<T>
    {
        public Lyst() { }
        public Lyst(IEnumerable<T> items) : base(items) { }
        public void AddRepeated(T item, int count) { for (int i = 0; i < count; i++) Add(item); }
        public ImmutableArray<T> ToImmutableArray() => new(ToArray());
    }

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public Dict() { }
        public Dict(IDictionary<TKey, TValue> items) : base(items) { }
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IReadOnlyList<T>
    {
        readonly T[] m_items;
        internal ImmutableArray(T[] items) => m_items = items;
        T[] Items => m_items ?? Array.Empty<T>();
        public static readonly ImmutableArray<T> Empty = new(Array.Empty<T>());
        public int Length => Items.Length;
        public int Count => Items.Length;
        public bool IsEmpty => Items.Length == 0;
        public bool IsNotEmpty => Items.Length > 0;
        public T this[int index] => Items[index];
        public ImmutableArray<T> Add(T item) => new(Items.Append(item).ToArray());
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new((T[])items.Clone());
        public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> items) => new(items.ToArray());
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStr
    {
        public readonly string Id, TranslatedString;
        public LocStr(string id, string translatedString) { Id = id; TranslatedString = translatedString; }
        public LocStrFormatted AsFormatted => new(TranslatedString);
        public override string ToString() => TranslatedString;
    }

    public readonly struct LocStrFormatted
    {
        public readonly string Value;
        public LocStrFormatted(string value) => Value = value;
        public static readonly LocStrFormatted Empty = new("");
        public override string ToString() => Value;
    }

    public static class LocalizationManager
    {
        public static string CurrentLangCode { get; set; } = "en";
        public static LocStr CreateAlreadyLocalizedStr(string key, string text) => new(key, text);
    }
}

namespace Mafi.Core
{
    public static class Tr
    {
        public static readonly LocStr CargoTitle = LocalizationManager.CreateAlreadyLocalizedStr("CargoTitle", "Cargo");
        public static readonly LocStr ShipyardCargo__Tooltip = LocalizationManager.CreateAlreadyLocalizedStr("ShipyardCargo__Tooltip", "Products stored in the shipyard.");
    }
}

namespace Mafi.Serialization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ManuallyWrittenSerializationAttribute : Attribute { }

    // Objects get ids in first-seen order; their data is written (and read back) after the ids, in queue order.
    public sealed class BlobWriter
    {
        readonly BinaryWriter m_writer;
        readonly Dictionary<object, int> m_ids = new(ReferenceEqualityComparer.Instance);
        readonly Queue<(object, Action<object, BlobWriter>)> m_pending = new();
        public BlobWriter(Stream stream) => m_writer = new BinaryWriter(stream, Encoding.UTF8, true);
        public void WriteInt(int v) => m_writer.Write(v);

        public bool TryStartClassSerialization(object value)
        {
            if (value == null) { WriteInt(0); return false; }
            if (m_ids.TryGetValue(value, out int id)) { WriteInt(id); return false; }
            m_ids[value] = id = m_ids.Count + 1;
            WriteInt(id);
            return true;
        }

        public void EnqueueDataSerialization(object value, Action<object, BlobWriter> write) => m_pending.Enqueue((value, write));

        public void Flush()
        {
            while (m_pending.Count > 0) { var (o, write) = m_pending.Dequeue(); write(o, this); }
            m_writer.Flush();
        }
    }

    public sealed class BlobReader
    {
        readonly BinaryReader m_reader;
        readonly Dictionary<int, object> m_objects = new();
        readonly Queue<(object, Action<object, BlobReader>)> m_pending = new();
        public BlobReader(Stream stream) => m_reader = new BinaryReader(stream, Encoding.UTF8, true);
        public int ReadInt() => m_reader.ReadInt32();

        public bool TryStartClassDeserialization<T>(out T value)
        {
            int id = ReadInt();
            if (id == 0) { value = default; return false; }
            if (m_objects.TryGetValue(id, out object o)) { value = (T)o; return false; }
            value = (T)Activator.CreateInstance(typeof(T), true);
            m_objects[id] = value;
            return true;
        }

        public void EnqueueDataDeserialization(object value, Action<object, BlobReader> read) => m_pending.Enqueue((value, read));

        public void FinishLoading()
        {
            while (m_pending.Count > 0) { var (o, read) = m_pending.Dequeue(); read(o, this); }
        }
    }
}

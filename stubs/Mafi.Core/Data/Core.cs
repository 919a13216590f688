// Stand-in for the host game (core values and services), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Mafi
{
    public readonly record struct Vector2i(int X, int Y);

    public readonly record struct Fix32 : IComparable<Fix32>
    {
        public readonly int RawValue;
        Fix32(int raw) => RawValue = raw;
        public static readonly Fix32 Zero = default, One = FromInt(1);
        public static Fix32 FromInt(int v) => new(v << 16);
        public static Fix32 FromDouble(double v) => new((int)Math.Round(v * 65536.0));
        public double ToDouble() => RawValue / 65536.0;
        public float ToFloat() => (float)ToDouble();
        public int ToIntRounded() => (int)Math.Round(ToDouble());
        public int CompareTo(Fix32 o) => RawValue.CompareTo(o.RawValue);
        public static Fix32 operator +(Fix32 a, Fix32 b) => new(a.RawValue + b.RawValue);
        public static Fix32 operator -(Fix32 a, Fix32 b) => new(a.RawValue - b.RawValue);
        public static Fix32 operator *(Fix32 a, Fix32 b) => new((int)(((long)a.RawValue * b.RawValue) >> 16));
        public static Fix32 operator /(Fix32 a, Fix32 b) => new((int)(((long)a.RawValue << 16) / b.RawValue));
        public static bool operator <(Fix32 a, Fix32 b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix32 a, Fix32 b) => a.RawValue > b.RawValue;
        public override string ToString() => ToDouble().ToString(CultureInfo.InvariantCulture);
    }

    public readonly record struct Percent
    {
        readonly float m_fraction;
        Percent(float fraction) => m_fraction = fraction;
        public static Percent FromFloat(float fraction) => new(fraction);
        public float ToFloat() => m_fraction;
        public override string ToString() => (m_fraction * 100f).ToString(CultureInfo.InvariantCulture) + "%";
    }

    public readonly record struct ColorRgba
    {
        public readonly byte R, G, B, A;
        public ColorRgba(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public static readonly ColorRgba Empty = default;
    }

    public readonly record struct Quantity : IComparable<Quantity>
    {
        public readonly int Value;
        public Quantity(int value) => Value = value;
        public static readonly Quantity Zero = default;
        public static Quantity FromInt(int v) => new(v);
        public bool IsPositive => Value > 0;
        public int CompareTo(Quantity o) => Value.CompareTo(o.Value);
        public static Quantity operator +(Quantity a, Quantity b) => new(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new(a.Value - b.Value);
        public static bool operator <(Quantity a, Quantity b) => a.Value < b.Value;
        public static bool operator >(Quantity a, Quantity b) => a.Value > b.Value;
        public static bool operator <=(Quantity a, Quantity b) => a.Value <= b.Value;
        public static bool operator >=(Quantity a, Quantity b) => a.Value >= b.Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public readonly record struct Upoints
    {
        public readonly Fix32 Value;
        public Upoints(Fix32 value) => Value = value;
        public static Upoints FromInt(int v) => new(Fix32.FromInt(v));
        public Quantity ToQuantityRounded() => new(Value.ToIntRounded());
        public override string ToString() => Value.ToString();
    }

    public readonly record struct Duration
    {
        public const int TicksPerSecond = 10;
        public readonly int Ticks;
        public Duration(int ticks) => Ticks = ticks;
        public static Duration FromTicks(int ticks) => new(ticks);
        public float Seconds => Ticks / (float)TicksPerSecond;
        public static Duration operator +(Duration a, Duration b) => new(a.Ticks + b.Ticks);
        public static Duration operator -(Duration a, Duration b) => new(a.Ticks - b.Ticks);
        public override string ToString() => Ticks + " ticks";
    }

    public readonly record struct GameDate
    {
        public int TotalTicks { get; }
        public GameDate(int totalTicks) => TotalTicks = totalTicks;
        public static GameDate operator +(GameDate d, Duration x) => new(d.TotalTicks + x.Ticks);
        public override string ToString() => "tick " + TotalTicks;
    }

    public static class ValueExtensions
    {
        public static Quantity Quantity(this int v) => new(v);
        public static Percent Percent(this int v) => Mafi.Percent.FromFloat(v / 100f);
        public static Duration Seconds(this int v) => new(v * Duration.TicksPerSecond);
        public static Upoints Upoints(this double v) => new(v.ToFix32());
        public static Fix32 ToFix32(this double v) => Fix32.FromDouble(v);
        public static Fix32 ToFix32(this int v) => Fix32.FromInt(v);
    }

    public readonly struct Option<T>
    {
        readonly T m_value;
        public bool HasValue { get; }
        public bool IsNone => !HasValue;
        Option(T value) { m_value = value; HasValue = true; }
        public static readonly Option<T> None = default;
        public T Value => HasValue ? m_value : throw new InvalidOperationException("Option<" + typeof(T).Name + "> has no value.");
        public T ValueOrNull => m_value;
        public static Option<T> Some(T value) => value == null ? throw new ArgumentNullException(nameof(value)) : new(value);
        public static Option<T> Create(T value) => value == null ? None : new(value);
        public static implicit operator Option<T>(T value) => Create(value);
        public static bool operator ==(Option<T> a, Option<T> b) => a.HasValue == b.HasValue && (!a.HasValue || EqualityComparer<T>.Default.Equals(a.m_value, b.m_value));
        public static bool operator !=(Option<T> a, Option<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is Option<T> o && this == o;
        public override int GetHashCode() => HasValue ? m_value.GetHashCode() : 0;
        public override string ToString() => HasValue ? m_value.ToString() : "None";
    }

    public static class Option
    {
        public static Option<T> Some<T>(T value) => Option<T>.Some(value);
        public static Option<T> Create<T>(T value) => Option<T>.Create(value);
    }

    public static class Log
    {
        public static readonly List<string> Lines = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message) => write("ERROR", message);
        public static void Warning(string message) => write("WARNING", message);
        static void write(string level, string message)
        {
            string line = "[" + level + "] " + message;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public sealed class DependencyResolver
    {
        readonly Dictionary<Type, object> m_instances = new();

        public void RegisterInstance(object instance)
        {
            for (Type t = instance.GetType(); t != null && t != typeof(object); t = t.BaseType) m_instances[t] = instance;
            foreach (Type i in instance.GetType().GetInterfaces()) m_instances[i] = instance;
        }

        public bool TryResolve<T>(out T instance)
        {
            bool found = m_instances.TryGetValue(typeof(T), out object o);
            instance = found ? (T)o : default;
            return found;
        }

        public T Resolve<T>() => TryResolve(out T instance) ? instance : throw new InvalidOperationException("Nothing registered for " + typeof(T).FullName + ".");
    }

    public sealed class RandomProvider
    {
        public int Seed { get; }
        public RandomProvider(int seed) => Seed = seed;

        public SimRandom GetSimRandomFor(object owner, string key)
        {
            int h = Seed;
            foreach (char c in key ?? "") h = unchecked(h * 31 + c);
            return new SimRandom(h);
        }
    }

    public sealed class SimRandom
    {
        readonly Random m_random;
        public SimRandom(int seed) => m_random = new Random(seed);
        public int NextInt(int minIncl, int maxExcl) => m_random.Next(minIncl, maxExcl);
        public float NextFloat() => (float)m_random.NextDouble();
    }
}

// Stand-in for the game engine (log, math, colors, time), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(message?.ToString() ?? "Null");
        static void Write(string s) { lock (Lines) Lines.Add(s); Console.WriteLine(s); }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({F(x)}, {F(y)})";
        /// <summary>
        /// Formats up to three decimals with trailing zeros dropped, so 1.5f gives "1.5", unlike
        /// Unity, whose Vector2, Color and Rect strings always show a fixed count of decimals.
        /// </summary>
        internal static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({Vector2.F(r)}, {Vector2.F(g)}, {Vector2.F(b)}, {Vector2.F(a)})";
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"(x:{Vector2.F(x)}, y:{Vector2.F(y)}, width:{Vector2.F(width)}, height:{Vector2.F(height)})";
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}

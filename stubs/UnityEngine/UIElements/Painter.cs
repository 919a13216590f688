// Stand-in for the game engine (vector drawing; records calls, renders nothing), written from the mod's call sites.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public sealed class MeshGenerationContext
    {
        public static readonly List<MeshGenerationContext> History = new List<MeshGenerationContext>();
        internal MeshGenerationContext(VisualElement element) => visualElement = element;
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public struct Angle
    {
        float m_degrees;
        public static Angle Degrees(float value) => new Angle { m_degrees = value };
        public override string ToString() => Vector2.F(m_degrees) + "deg";
    }

    /// <summary>
    /// Unlike Unity's Painter2D, which tessellates paths into the element's mesh, this stub only
    /// records each call as text in Operations and draws nothing.
    /// </summary>
    public sealed class Painter2D
    {
        public readonly List<string> Operations = new List<string>();
        Color m_fill, m_stroke;
        float m_lineWidth;
        public Color fillColor { get => m_fill; set { m_fill = value; Operations.Add("fillColor " + value); } }
        public Color strokeColor { get => m_stroke; set { m_stroke = value; Operations.Add("strokeColor " + value); } }
        public float lineWidth { get => m_lineWidth; set { m_lineWidth = value; Operations.Add("lineWidth " + Vector2.F(value)); } }
        public void BeginPath() => Operations.Add("BeginPath");
        public void MoveTo(Vector2 pos) => Operations.Add("MoveTo " + pos);
        public void LineTo(Vector2 pos) => Operations.Add("LineTo " + pos);
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) =>
            Operations.Add($"Arc {center} {Vector2.F(radius)} {startAngle} {endAngle}");
        public void ClosePath() => Operations.Add("ClosePath");
        public void Fill() => Operations.Add("Fill");
        public void Stroke() => Operations.Add("Stroke");
    }
}

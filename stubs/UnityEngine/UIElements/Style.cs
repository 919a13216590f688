// Stand-in for the game engine (UI styles), written from the mod's call sites.
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Visible, Hidden }
    public enum Position { Relative, Absolute }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public override string ToString() => Vector2.F(value) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword; internal bool has;
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; has = true; }
        /// <summary>
        /// A keyword leaves has false, so this stub's layout treats Auto, None and Initial all as
        /// unset. Unity gives each keyword its own meaning.
        /// </summary>
        public StyleLength(StyleKeyword k) { value = default; keyword = k; has = false; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public override string ToString() => has ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword; internal bool has;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; has = true; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; has = false; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public override string ToString() => has ? Vector2.F(value) : keyword.ToString();
    }

    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword; internal bool has;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; has = true; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; has = false; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public override string ToString() => has ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value; public StyleKeyword keyword; internal bool has;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; has = true; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; has = false; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public override string ToString() => has ? value.ToString() : keyword.ToString();
    }

    // The inline style of one element (what `element.style` returns).
    public sealed class ElementStyle
    {
        public StyleLength width, height, minWidth, minHeight, maxWidth, maxHeight, left, top, right, bottom, fontSize,
            marginLeft, marginTop, marginRight, marginBottom, paddingLeft, paddingTop, paddingRight, paddingBottom,
            borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleFloat flexGrow, flexShrink, opacity, borderLeftWidth, borderTopWidth, borderRightWidth, borderBottomWidth;
        public StyleColor color, backgroundColor, borderLeftColor, borderTopColor, borderRightColor, borderBottomColor;
        public StyleEnum<Align> alignSelf, alignItems;
        public StyleEnum<Justify> justifyContent;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Visibility> visibility;
        public StyleEnum<Overflow> overflow;
        public StyleEnum<Position> position;
        public StyleEnum<FontStyle> unityFontStyleAndWeight;
    }
}

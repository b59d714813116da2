/*
 * Bit flags for placing something inside an area: one horizontal and one vertical choice are OR-ed
 * together, and the named pairs such as TopLeft or Center are exactly those combinations.
 */
using System;

namespace PerformanceUtility.GameDebugTools
{
    [Flags()]
    public enum Alignment
    {
        None = 0x0,
        Left = 0x1,
        Right = 0x2,
        HorizontalCenter = 0x4,
        Top = 0x8,
        Bottom = 0x10,
        VerticalCenter = 0x20,

        TopLeft = Top | Left,
        TopRight = Top | Right,
        TopCenter = Top | HorizontalCenter,
        BottomLeft = Bottom | Left,
        BottomRight = Bottom | Right,
        BottomCenter = Bottom | HorizontalCenter,
        CenterLeft = VerticalCenter | Left,
        CenterRight = VerticalCenter | Right,
        Center = VerticalCenter | HorizontalCenter,
    }
}

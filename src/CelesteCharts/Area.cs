/*
 * Axis-aligned pixel rectangle with hit testing, containment, intersection, insetting and moving.
 * Results that would have negative size are clamped to zero width or height, which IsEmpty
 * reports.
 */
using System;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>A rectangle in pixels: top left at (X, Y), size Width x Height.</summary>
    internal record struct Area(float X, float Y, float Width, float Height)
    {
        public float Right => X + Width;
        public float Bottom => Y + Height;

        public bool IsEmpty => Width <= 0 || Height <= 0;

        /// <summary>
        /// Half-open: the right and bottom edges fall outside, so a point on a shared edge belongs
        /// to only one of two adjacent areas.
        /// </summary>
        public bool Contains(float x, float y) =>
            x >= X && x < Right && y >= Y && y < Bottom;

        public bool Holds(Area other) =>
            other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

        public Area Intersect(Area other)
        {
            float left = Math.Max(X, other.X), top = Math.Max(Y, other.Y);
            float right = Math.Min(Right, other.Right), bottom = Math.Min(Bottom, other.Bottom);

            // Disjoint areas give a zero size placed at the larger left and top.
            return new Area(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Only the size is clamped: Area(0,0,10,10).Inset(6) moves to (6,6) with zero width and
        /// height.
        /// </summary>
        public Area Inset(float left, float top, float right, float bottom) =>
            new(X + left, Y + top, Math.Max(0, Width - left - right),
                Math.Max(0, Height - top - bottom));

        public Area Inset(float all) => Inset(all, all, all, all);

        public Area Offset(float dx, float dy) => this with { X = X + dx, Y = Y + dy };
    }
}

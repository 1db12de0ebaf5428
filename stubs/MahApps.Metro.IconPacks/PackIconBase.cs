// Stand-in for the MahApps.Metro.IconPacks package: the common part of the icon controls. An icon is
// drawn from a glyph of plain WPF geometry in a 24 x 24 box, scaled to the control's size and painted
// with its Foreground.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks
{
    /// <summary>
    /// Icons here are drawn in OnRender, with lines stroked by a round-capped pen 2 units wide and
    /// areas filled, all in the Foreground; the MahApps.Metro.IconPacks controls instead fill the
    /// icon set's own path data through a control template.
    /// </summary>
    public abstract class PackIconBase : Control
    {
        private const double GlyphBox = 24.0;
        private const double DefaultSize = 16.0;

        static PackIconBase()
        {
            FocusableProperty.OverrideMetadata(typeof(PackIconBase), new FrameworkPropertyMetadata(false));
            ForegroundProperty.OverrideMetadata(typeof(PackIconBase),
                new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                    FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
        }

        internal abstract Glyph CurrentGlyph { get; }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(Math.Min(DefaultSize, constraint.Width), Math.Min(DefaultSize, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            // A transparent background keeps the whole square hit-testable.
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(0, 0, width, height));

            var glyph = CurrentGlyph;
            var side = Math.Min(width, height);
            if (glyph == null || side <= 0)
            {
                return;
            }

            var scale = side / GlyphBox;
            drawingContext.PushTransform(new TranslateTransform((width - side) / 2, (height - side) / 2));
            drawingContext.PushTransform(new ScaleTransform(scale, scale));
            if (glyph.Outline != null)
            {
                var pen = new Pen(Foreground, 2)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                drawingContext.DrawGeometry(null, pen, glyph.Outline);
            }
            if (glyph.Solid != null)
            {
                drawingContext.DrawGeometry(Foreground, null, glyph.Solid);
            }
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// One icon: lines drawn with the pen (Outline) and areas filled (Solid), both in a 24 x 24 box.
    /// </summary>
    internal sealed class Glyph
    {
        public Glyph(string outline, string solid)
        {
            Outline = Parse(outline);
            Solid = Parse(solid);
        }

        public Geometry Outline { get; }
        public Geometry Solid { get; }

        private static Geometry Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            var geometry = Geometry.Parse(data);
            geometry.Freeze();
            return geometry;
        }

        internal static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        internal static Glyph Find<TKind>(IDictionary<TKind, Glyph> glyphs, TKind kind)
        {
            return glyphs.TryGetValue(kind, out var glyph) ? glyph : null;
        }
    }
}

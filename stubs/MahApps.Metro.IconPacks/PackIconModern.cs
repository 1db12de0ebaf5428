// Stand-in for the MahApps.Metro.IconPacks package: PackIconModernKind and the PackIconModern control
// that shows one of these kinds.
using System.Collections.Generic;
using System.Windows;

namespace MahApps.Metro.IconPacks
{
    public enum PackIconModernKind
    {
        Delete,
        Eye,
        EyeHide,
        Warning,
        // The program names this kind by its number for the "system disconnected" notification.
        Disconnect = 319
    }

    public class PackIconModern : PackIconBase
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconModernKind), typeof(PackIconModern),
                new FrameworkPropertyMetadata(default(PackIconModernKind), FrameworkPropertyMetadataOptions.AffectsRender));

        private const string EyeOutline = "M2,12 C6,5 18,5 22,12 C18,19 6,19 2,12 Z";
        private const string EyePupil = "M9,12 A3,3 0 1 1 15,12 A3,3 0 1 1 9,12 Z";

        /// <summary>
        /// These shapes are simple sketches, not the Modern icon set's art that the package draws
        /// for the same kinds.
        /// </summary>
        private static readonly Dictionary<PackIconModernKind, Glyph> Glyphs = new Dictionary<PackIconModernKind, Glyph>
        {
            { PackIconModernKind.Delete, new Glyph("M6,6 L18,18 M18,6 L6,18", null) },
            { PackIconModernKind.Eye, new Glyph(EyeOutline, EyePupil) },
            { PackIconModernKind.EyeHide, new Glyph(EyeOutline + " M4,21 L20,3", EyePupil) },
            { PackIconModernKind.Warning, new Glyph("M12,3 L22,20 H2 Z M12,9 V14", "M11,16 H13 V18 H11 Z") },
            { PackIconModernKind.Disconnect, new Glyph("M2,12 H7 M22,12 H17 M7,7 V17 M17,7 V17 M10,19 L14,5", null) }
        };

        public PackIconModernKind Kind
        {
            get => (PackIconModernKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        internal override Glyph CurrentGlyph => Glyph.Find(Glyphs, Kind);
    }
}

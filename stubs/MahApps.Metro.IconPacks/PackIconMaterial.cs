// Stand-in for the MahApps.Metro.IconPacks package: PackIconMaterialKind and the PackIconMaterial
// control that shows one of these kinds (battery states and the notification icons).
using System.Collections.Generic;
using System.Windows;

namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        Battery,
        Battery10,
        Battery20,
        Battery30,
        Battery40,
        Battery50,
        Battery60,
        Battery70,
        Battery80,
        Battery90,
        BatteryCharging100,
        BatteryOffOutline,
        SatelliteUplink,
        SatelliteVariant,
        Speedometer
    }

    public class PackIconMaterial : PackIconBase
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
                new FrameworkPropertyMetadata(default(PackIconMaterialKind), FrameworkPropertyMetadataOptions.AffectsRender));

        private const string BatteryBody = "M8,4 H16 V22 H8 Z";
        private const string BatteryTerminal = "M10,2 H14 V4 H10 Z";

        /// <summary>
        /// These drawings are rough sketches, not the Material Design Icons art the package shows
        /// for these kinds. Each battery level is a bar filled from the bottom, so Battery30 fills
        /// up to height 20 - 14 × 0.3 = 15.8.
        /// </summary>
        private static readonly Dictionary<PackIconMaterialKind, Glyph> Glyphs = new Dictionary<PackIconMaterialKind, Glyph>
        {
            { PackIconMaterialKind.Battery10, Battery(0.1) },
            { PackIconMaterialKind.Battery20, Battery(0.2) },
            { PackIconMaterialKind.Battery30, Battery(0.3) },
            { PackIconMaterialKind.Battery40, Battery(0.4) },
            { PackIconMaterialKind.Battery50, Battery(0.5) },
            { PackIconMaterialKind.Battery60, Battery(0.6) },
            { PackIconMaterialKind.Battery70, Battery(0.7) },
            { PackIconMaterialKind.Battery80, Battery(0.8) },
            { PackIconMaterialKind.Battery90, Battery(0.9) },
            { PackIconMaterialKind.Battery, Battery(1.0) },
            { PackIconMaterialKind.BatteryCharging100, new Glyph(BatteryBody, BatteryTerminal + " M13,7 L9.5,14 H12 L11,19 L14.5,12 H12 Z") },
            { PackIconMaterialKind.BatteryOffOutline, new Glyph(BatteryBody + " M4,21 L20,3", BatteryTerminal) },
            { PackIconMaterialKind.SatelliteUplink, new Glyph("M6,14 A6,6 0 0 0 18,14 Z M12,14 V20 M8,22 H16 M9,9 A4,4 0 0 1 15,9 M6,6 A8,8 0 0 1 18,6", null) },
            { PackIconMaterialKind.SatelliteVariant, new Glyph("M12,9 L15,12 L12,15 L9,12 Z M3,6 L6,3 L9,6 L6,9 Z M15,18 L18,15 L21,18 L18,21 Z M7.5,7.5 L10.5,10.5 M13.5,13.5 L16.5,16.5 M4,16 A6,6 0 0 0 8,20", null) },
            { PackIconMaterialKind.Speedometer, new Glyph("M4,18 A9,9 0 1 1 20,18 M12,15 L16.5,9", "M10.5,15 A1.5,1.5 0 1 1 13.5,15 A1.5,1.5 0 1 1 10.5,15 Z") }
        };

        public PackIconMaterialKind Kind
        {
            get => (PackIconMaterialKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        internal override Glyph CurrentGlyph => Glyph.Find(Glyphs, Kind);

        /// <summary>
        /// A battery filled from the bottom to the given share (0 to 1) of its inside.
        /// </summary>
        private static Glyph Battery(double level)
        {
            return new Glyph(BatteryBody, BatteryTerminal + Glyph.Format(" M10,20 H14 V{0} H10 Z", 20 - 14 * level));
        }
    }
}

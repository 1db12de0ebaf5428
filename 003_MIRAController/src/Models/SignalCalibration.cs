/*
 * Per-channel calibration, a clipped sample count and a delay value, marked to be stored as XML in
 * application settings.
 */
using System.Configuration;

namespace MIRAController.Models
{
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class SignalCalibration
    {
        public int Channel { get; set; }

        public int ClippedSamples { get; set; }

        public int DelayValue { get; set; }
    }
}

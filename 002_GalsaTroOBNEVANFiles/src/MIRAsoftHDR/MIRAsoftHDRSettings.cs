using System.Collections.Generic;
using GalsaTro.OBNEVAN.Files.Settings;
using YamlDotNet.Serialization;

namespace GalsaTro.OBNEVAN.Files.MIRAsoftHDR
{
    /// <summary>
    /// Swath settings file (&lt;project&gt;_NNN.yml) as YAML; keys not read here are ignored.
    /// </summary>
    public class MIRAsoftHDRSettings : IMIRAsoftHDRSettings, ISettingsFile
    {
        /// <summary>
        /// The path the file was read by, as the caller gave it.
        /// </summary>
        [YamlIgnore]
        public string FilePath { get; set; }

        /// <summary>
        /// Sampling frequency in MHz.
        /// </summary>
        [YamlMember(Alias = "SAMPLING FREQUENCY")]
        public double SamplingFrequency { get; set; }

        [YamlMember(Alias = "SAMPLES")]
        public int Samples { get; set; }

        /// <summary>
        /// Channels recorded, named "T&lt;transmitter&gt;:R&lt;receiver&gt;"; one profile each.
        /// </summary>
        [YamlMember(Alias = "SELECTED CHANNELS")]
        public IList<string> SelectedChannels { get; set; } = new List<string>();

        [YamlMember(Alias = "TRANSMITTERS")]
        public IList<Geometry> Transmitters { get; set; } = new List<Geometry>();

        [YamlMember(Alias = "RECIVERS")]
        public IList<Geometry> Receivers { get; set; } = new List<Geometry>();

        /// <summary>
        /// Position of the GNSS antenna on the array.
        /// </summary>
        [YamlMember(Alias = "GPS X OFFSET")]
        public double GpsXOffset { get; set; }

        [YamlMember(Alias = "GPS Y OFFSET")]
        public double GpsYOffset { get; set; }

        /// <summary>
        /// The offset of each selected channel: the midpoint between its transmitter and receiver.
        /// Transmitters and receivers are numbered from 1 in list order, and the channels get Ids
        /// 1, 2, ... in the order receivers then transmitters, the profile numbers of the swath's
        /// _NNN.rad files. With relativeToGps the GNSS antenna offset is subtracted, giving the
        /// channel's place relative to the recorded positions.
        /// </summary>
        public IEnumerable<Geometry> GetChannelOffsets(bool relativeToGps)
        {
            var offsets = new List<Geometry>();
            int id = 1;
            for (int r = 0; r < Receivers.Count; r++)
            {
                for (int t = 0; t < Transmitters.Count; t++)
                {
                    if (!SelectedChannels.Contains($"T{t + 1}:R{r + 1}")) continue;

                    offsets.Add(new Geometry
                    {
                        Id = id++,
                        XPos = (Transmitters[t].XPos + Receivers[r].XPos) / 2 - (relativeToGps ? GpsXOffset : 0),
                        YPos = (Transmitters[t].YPos + Receivers[r].YPos) / 2 - (relativeToGps ? GpsYOffset : 0)
                    });
                }
            }

            return offsets;
        }
    }
}

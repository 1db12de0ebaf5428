/*
 * Pairs one transmitter with one receiver as a numbered channel and builds that channel's
 * acquisition record. The constructor copies both ids and builds a T:R name. Setup later replaces
 * the record passed to the constructor with one derived from project settings and antenna
 * positions, and SaveConfiguration writes whichever record is current to a YAML file.
 */
namespace MIRAController.Models
{
    using MIRAController.Models.MiraData;
    using MIRAController.Models.Settings;
    using MIRAController.Models.Triggers;

    public class VirtualChannel
    {
        public int ChannelId { get; set; }

        public int DisplayId { get; set; }

        public int T0 { get; set; }

        public int ReceiverId { get; set; }

        public int TransmitterId { get; set; }

        public Transmitter Transmitter { get; set; }

        public Receiver Receiver { get; set; }

        public string Name { get; set; }

        public bool ChannelSelected { get; set; }

        public int TimeZero { get; set; }

        public Trace LastTrace { get; set; }

        public IChannelSettings ChannelSettings { get; set; }

        public Geometry ChannelOffset { get; set; }

        public VirtualChannel(Transmitter transmitter, Receiver receiver, int channelId, IChannelSettings channelSettings)
        {
            ChannelId = channelId;
            Transmitter = transmitter;
            Receiver = receiver;
            // Reads the ids from the arguments, so a null transmitter or receiver throws here;
            // e.g. transmitter 2 and receiver 5 give the name T2:R5.
            ReceiverId = Receiver.Id;
            TransmitterId = Transmitter.Id;
            Name = "T" + string.Format("{0}", Transmitter.Id) + ":R" + string.Format("{0}", Receiver.Id);
            ChannelSettings = channelSettings;
        }

        public void Setup(ProjectSettings projectSettings)
        {
            // Missing wheel settings give a calibration of 0 instead of throwing.
            var rdWheelCal = projectSettings.RdWheel?.Calibration ?? 0;

            // Antenna separation is the straight-line distance between the two positions, e.g.
            // offsets of 0.3 and 0.4 give 0.5.
            float xDistance = System.Math.Abs(Receiver.ReceiverGeometry.XPos - Transmitter.TransmitterGeometry.XPos);
            float yDistance = System.Math.Abs(Receiver.ReceiverGeometry.YPos - Transmitter.TransmitterGeometry.YPos);

            double antennaSeparationM = System.Math.Sqrt(xDistance * xDistance + yDistance * yDistance);

            // Builds a new record on each call. Only Wheel sets DistanceFlag, and only Timer (or
            // NotSet, which reads as Timer) sets TimeFlag; Command leaves both at 0. TimeWindow is
            // samples over frequency times 1000, e.g. 500 samples at 5 give 100000. StackingTime
            // is runs times stacks times 3.2, e.g. 2 runs of 4 stacks give 25.6. SystemCalibration
            // is 1 over frequency, and LastTrace falls back to 0 when there is no trace.
            ChannelSettings = new ChannelSettings
            {
                Samples = projectSettings.Samples,
                Frequency = projectSettings.SamplingFrequency,
                FrequencySteps = 1,
                SignalPosition = 0,

                DistanceFlag = projectSettings.TriggerProperty.Source == TriggerProperty.TSource.Wheel ? 1 : 0,
                TimeFlag = projectSettings.TriggerProperty.Source == TriggerProperty.TSource.Timer ? 1 : 0,
                ProgramFlag = 0,
                ExternalFlag = 0,
                TimeInterval = projectSettings.TimeInterval,
                DistanceInterval = projectSettings.DistanceInterval,
                Operator = "\t",
                Customer = "\t",
                Site = "\t",
                Antennas = "500 Mhz shielded",
                AntennaOrientation = "NOT VALID FIELD",
                AntennaSeparation = antennaSeparationM,
                Comment = projectSettings.Comments,
                TimeWindow = projectSettings.Samples / projectSettings.SamplingFrequency * 1000,
                Stacks = projectSettings.Stacks,
                StackExponent = 0,
                StackingTime = projectSettings.Runs * projectSettings.Stacks * 0.0032 * 1000,
                LastTrace = LastTrace?.TraceNumber ?? 0,
                StopPosition = 0,
                SystemCalibration = 1 / projectSettings.SamplingFrequency,
                StartPosition = 0,
                ShortFlag = 1,
                IntermediateFlag = 0,
                LongFlag = 0,
                PreProcessing = 0,
                High = 0,
                Low = 0,
                FixedIncrement = 0,
                FixedMovesUp = 0,
                FixedMovesDown = 1,
                FixedPosition = 0,
                WheelCalibration = rdWheelCal,
                PositiveDirection = 1,
                Channels = -1,
                ChannelConfiguration = string.Format("T{0}:R{1}", TransmitterId, ReceiverId),
            };
        }

        public void SaveConfiguration(string configFile)
        {
            using (var writer = new System.IO.StreamWriter(configFile))
            {
                var serializer = new YamlDotNet.Serialization.SerializerBuilder()
                                 .Build();
                // Serializes by the runtime type of ChannelSettings, so a ChannelSettings instance
                // is written under its upper-case aliases; any existing file at configFile is
                // replaced.
                serializer.Serialize(writer, ChannelSettings);
            }
        }
    }
}

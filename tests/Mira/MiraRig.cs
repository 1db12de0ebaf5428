using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Services;
using MIRAController.Utils;
using static MIRAController.Services.MiraComLib;

namespace MIRAController.Tests.Mira
{
    /// <summary>
    /// The program's pieces around the MIRA unit joined as ViewModelLocator joins them: an event
    /// aggregator, the address service in SimpleIoc and a connector (DemoMiraConnector in demo mode,
    /// MiraConnector otherwise) talking to the unit stand-in (stubs/miracomlib) through MiraComLib.
    /// ConnectAndConfigureAsync takes the steps of MainWindowViewModel's set-up automation.
    /// </summary>
    internal sealed class MiraRig : IDisposable
    {
        public const ushort Samples = 256;
        public const ushort Stacks = 2;
        public const ushort SubscriptionRate = 100;

        /// <summary>Sent as MainWindowViewModel.SetupSubscriptionsAsync sends it.</summary>
        public const uint SubscriptionBits = (uint)(MiraClassIdentifier.CDATA_LOG_PACK | MiraClassIdentifier.CDATA_LOG_ELEMENT |
            MiraClassIdentifier.CDATA_LOG_DIR_DEG | MiraClassIdentifier.CDATA_GPS_POSITION | MiraClassIdentifier.CDATA_GPS_NMEA |
            MiraClassIdentifier.CMIRA_MASTER) | 8192 | 16384 | 262144;

        public MiraRig(bool demo, IAddressService address = null)
        {
            SetAddressService(address ?? (demo ? DemoInstance<IAddressService>("DemoAddressService") : new UnitAddress("127.0.0.1")));
            Project = new TestProject();
            Connector = demo ? new DemoMiraConnector(Project, Events) : new MiraConnector(Project, Events);
        }

        public EventAggregator Events { get; } = new EventAggregator();

        public TestProject Project { get; }

        public MiraConnector Connector { get; }

        /// <summary>A program class that only demo mode registers (internal to the program).</summary>
        public static T DemoInstance<T>(string typeName, params object[] args)
        {
            var type = typeof(MiraConnector).Assembly.GetType("MIRAController.Services." + typeName, true);
            return (T)Activator.CreateInstance(type, args);
        }

        public static void SetAddressService(IAddressService address)
        {
            if (SimpleIoc.Default.IsRegistered<IAddressService>())
            {
                SimpleIoc.Default.Unregister<IAddressService>();
            }

            SimpleIoc.Default.Register(() => address);
        }

        /// <summary>The first event of the kind that passes the filter, within the time.</summary>
        public Task<T> Next<T>(Func<T, bool> filter = null, int milliseconds = 5000)
        {
            return First(Events.GetEvent<T>().Where(filter ?? (_ => true)), milliseconds);
        }

        /// <summary>
        /// The first item within the time. The test goes on on the thread pool, not on the
        /// publishing thread (the connector's data consumer), which it must not hold up.
        /// </summary>
        public static Task<T> First<T>(IObservable<T> source, int milliseconds = 10000)
        {
            var first = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            source.FirstAsync().Timeout(TimeSpan.FromMilliseconds(milliseconds)).Subscribe(first.SetResult, first.SetException);
            return first.Task;
        }

        /// <summary>Connect, consume, receivers, subscription, receiver settings, trigger, shooting table.</summary>
        public async Task ConnectAndConfigureAsync(uint timerMilliseconds = 50, IList<ReceiverUnit> receivers = null)
        {
            await Connector.MiraMasterConnectAsync();
            Connector.SetConnected(true);
            await Connector.StopAsync(false);
            await Connector.StartConsumingAsync();

            Project.RxModules = receivers ?? await Connector.GetReceiversAsync();

            await Connector.SetSubscriptionAsync(new CSubscriptionProperty
            {
                op = (byte)UpdateOp.SUBSCRIPTION_SET,
                rate = SubscriptionRate,
                bitVector = SubscriptionBits
            });

            var settings = new CTraceProperty { nRuns = 32, nStacks = Stacks, nSamples = Samples };
            await Connector.SetReceiverSettingsAsync(Project.RxModules[0].IpAddress, settings);
            foreach (var channel in Project.VirtualChannels)
            {
                var rx = channel.Receiver;
                rx.RxUnit = Project.RxModules.FirstOrDefault(x => x.Id == (rx.Id + 1) / 2 && !(x.NumberOfChannels < rx.Index));
            }

            await Connector.SetTriggerPropertyAsync(new CTriggerProperty
            {
                triggerSource = (byte)TriggerProperty.TSource.Timer,
                triggerCond = timerMilliseconds,
                mode = (byte)TriggerProperty.TMode.Unidirectional,
                dir = 1
            });

            var table = Project.ShootingTable(out var transmitters, out var rows);
            await Connector.SendShootingTableAsync(transmitters, rows, table);
            await Connector.FinalizeSettingsAsync();
        }

        public void Dispose()
        {
            Connector.SetConnected(false);
            Connector.CleanupMiraComAsync().Wait();
            Events.Dispose();
            Project.Dispose();
        }
    }

    /// <summary>The unit's address, as AddressService gives it from the application settings.</summary>
    internal sealed class UnitAddress : IAddressService
    {
        private readonly string _address;

        public UnitAddress(string address)
        {
            _address = address;
        }

        public IPAddress[] GetLocalIPs() => new[] { IPAddress.Loopback };

        public bool SetMiraControllerIpAddressIfValid(IPAddress[] iPAddresses) => true;

        public uint GetHostIPAddress() => 0x7F000001;

        public string GetAntennaSystemIpAddress() => _address;

        public ushort GetPort() => 1365;
    }

    /// <summary>
    /// An open project in a temporary folder: two transmitters, four receivers (two receiver units
    /// of two channels) and the channels T1:R1, T2:R2, T1:R3 and T2:R4 selected (display ids 1 to 4).
    /// Channels and selection are set up as RdSettings does it (RdSettings itself needs WPF).
    /// </summary>
    internal sealed class TestProject : IRdSettings, IDisposable
    {
        private ProjectSettings _projectSettings;

        public TestProject()
        {
            WorkingProjectDirectory = Path.Combine(Path.GetTempPath(), "mira-project-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkingProjectDirectory);
            WorkingProjectName = "Field";
            ProjectSettings = new ProjectSettings
            {
                Samples = MiraRig.Samples,
                Stacks = MiraRig.Stacks,
                Runs = 32,
                SamplingFrequency = 6400,
                Frequency = 200,
                TimeInterval = 50,
                TriggerProperty = new TriggerProperty { Source = TriggerProperty.TSource.Timer, Value = 50, Mode = TriggerProperty.TMode.Unidirectional },
                Transmitters = new List<TransmitterGeometry> { new TransmitterGeometry { XPos = -0.1f }, new TransmitterGeometry { XPos = 0.1f } },
                Receivers = new List<ReceiverGeometry>
                {
                    new ReceiverGeometry { XPos = -0.3f, YPos = 0.2f }, new ReceiverGeometry { XPos = -0.1f, YPos = 0.2f },
                    new ReceiverGeometry { XPos = 0.1f, YPos = 0.2f }, new ReceiverGeometry { XPos = 0.3f, YPos = 0.2f }
                },
                SelectedChannels = new List<string> { "T1:R1", "T2:R2", "T1:R3", "T2:R4" }
            };
        }

        public string Version { get; set; } = "test";
        public string WorkingProjectDirectory { get; set; }
        public string WorkingProjectName { get; set; }
        public SortedList<int, Swath> Swaths { get; set; } = new SortedList<int, Swath>();
        public Swath CurrentSwath { get; set; }
        public IList<TriggerType> Triggers { get; set; }
        public IList<RdWheel> RdWheels { get; set; }
        public IList<VirtualChannel> VirtualChannels { get; set; }
        public IList<ReceiverUnit> RxModules { get; set; }
        public HashSet<int> TopViewChannels { get; set; }
        public int DisplayWidth { get; set; }
        public int DisplayHeight { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsSetup { get; set; } = true;
        public IList<Tuple<string, int, string>> Projections { get; set; }
        public DateTime EndOfLife { get; } = DateTime.MaxValue;

        public ProjectSettings ProjectSettings
        {
            get => _projectSettings;
            set
            {
                _projectSettings = value;
                VirtualChannels = UtilityMethods.SetupChannels(_projectSettings);
                TopViewChannels = UtilityMethods.SetChannelSelection(_projectSettings.SelectedChannels, VirtualChannels);
            }
        }

        public void SaveSettings()
        {
            SaveSettings(Path.Combine(WorkingProjectDirectory, WorkingProjectName + ".yml"));
        }

        public void SaveSettings(string path)
        {
            ProjectSettings.SaveSettings(path, ProjectSettings);
        }

        public void LoadSettings(string path) => throw new NotSupportedException();

        public bool DeleteSwath(int swathId) => throw new NotSupportedException();

        /// <summary>A new swath with its settings snapshot, named as RdSettings.AddSwath names it.</summary>
        public bool AddSwath()
        {
            var id = Swaths.Count + 1;
            UtilityMethods.GetGeometries(VirtualChannels.Where(x => x.ChannelSelected).ToList(), out var left, out var right);
            var stem = Path.Combine(WorkingProjectDirectory, WorkingProjectName + "_" + id.ToString().PadLeft(3, '0'));
            ProjectSettings.SaveSettings(stem + ".yml", ProjectSettings);
            CurrentSwath = new Swath(id, left, right, stem + ".yml", stem + ".mpos", stem + ".mcor", stem + ".mtts");
            Swaths.Add(id, CurrentSwath);
            return true;
        }

        /// <summary>
        /// The shooting table as MainWindowViewModel.UpdateShootingTableAsync builds it: a row per
        /// receiver with a selected channel (unit address, unit channel, a cell per transmitter).
        /// </summary>
        public uint[] ShootingTable(out uint transmitters, out uint rows)
        {
            transmitters = (uint)VirtualChannels.Select(vc => vc.TransmitterId).Distinct().Count();
            var tableRows = new ShootingtableRow[ProjectSettings.Receivers.Count];
            foreach (var channel in VirtualChannels.Where(x => x.ChannelSelected && x.Receiver.RxUnit != null))
            {
                if (tableRows[channel.ReceiverId - 1].Cells == null)
                {
                    tableRows[channel.ReceiverId - 1].Cells = new uint[transmitters];
                    tableRows[channel.ReceiverId - 1].UnitIp = channel.Receiver.RxUnit.IpAddress;
                    tableRows[channel.ReceiverId - 1].ChannelId = channel.Receiver.Index;
                }

                tableRows[channel.ReceiverId - 1].Cells[channel.TransmitterId - 1] = (uint)channel.DisplayId;
            }

            var used = tableRows.Where(row => row.Cells != null).ToList();
            rows = (uint)used.Count;
            return used.SelectMany(row => row.GetRow()).ToArray();
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(WorkingProjectDirectory, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

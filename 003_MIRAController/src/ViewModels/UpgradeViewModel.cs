/*
 * Drives the firmware upgrade page. Setup refreshes the grid by reading each receiver's and the
 * Block Master's versions through the connector, recording in _receivers which receiver each row
 * stands for. The upgrade command walks the selected rows, calls the connector's master or
 * receiver upgrade for each chosen target, adds one UpgradeStatus per unit and refreshes the grid
 * again. UpgradeActive gates both file choosers and the upgrade command, and keeps Setup from
 * rebuilding the grid and _receivers during a run. Connection state comes from
 * MiraConnectedNotification messages, registered in the constructor and dropped in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using NLog;
using Ookii.Dialogs.Wpf;
using static MIRAController.Models.Firmware;

namespace MIRAController.ViewModels
{
    /// <summary>
    /// Firmware upgrade page. It lists the Block Master and every receiver with the versions they
    /// run now, and writes a chosen MCU and/or FPGA file to the units selected for each, receivers
    /// first and the Block Master last. Each unit's outcome is added to UpgradeStatuses.
    /// </summary>
    public class UpgradeViewModel : ViewModelBase, IPageViewModel
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IRdSettings _rdSettings;
        private readonly IMiraConnector _miraConnector;
        private readonly IAddressService _addressService;

        /// <summary>The receiver behind each row; null for the Block Master's row.</summary>
        private readonly Dictionary<UpgradeGridUnitInfo, ReceiverUnit> _receivers = new Dictionary<UpgradeGridUnitInfo, ReceiverUnit>();

        private bool _selected;
        /// <summary>
        /// Set only through MiraConnected, which the messenger registration in the constructor
        /// updates.
        /// </summary>
        private bool _miraConnected;
        /// <summary>
        /// True from the start of UpgradeSelectedUnitsAsync until just before its final refresh.
        /// </summary>
        private bool _upgradeActive;
        private string _mcuFile;
        private string _fpgaFile;
        private string _statusText = "";
        private ObservableCollection<UpgradeGridUnitInfo> _gridUnits = new ObservableCollection<UpgradeGridUnitInfo>();

        public UpgradeViewModel(IRdSettings rdSettings, IMiraConnector miraConnector, IAddressService addressService)
        {
            Name = "Upgrade";
            IsEnabled = true;
            _rdSettings = rdSettings;
            _miraConnector = miraConnector;
            _addressService = addressService;

            // Cancelling the dialog makes ChooseFile return null, so the ?? keeps the file chosen
            // before.
            SelectMcuFileCommand = new RelayCommand(() => McuFile = ChooseFile() ?? McuFile, () => !UpgradeActive);
            SelectFpgaFileCommand = new RelayCommand(() => FpgaFile = ChooseFile() ?? FpgaFile, () => !UpgradeActive);
            // Exceptions from each connector upgrade call are caught in UpgradeAsync, so one
            // failing unit does not end the run or escape this async lambda.
            UpgradeCommand = new RelayCommand(async () => await UpgradeSelectedUnitsAsync(), CanUpgrade);

            Messenger.Default.Register<MiraConnectedNotification>(this, notification => MiraConnected = notification.IsConnected);
        }

        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// The setter ignores its value, so the page always reports itself selectable.
        /// </summary>
        public bool IsSelectable { get { return true; } set { } }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }

        public bool MiraConnected
        {
            get { return _miraConnected; }
            set
            {
                _miraConnected = value;
                RaisePropertyChanged(nameof(MiraConnected));
            }
        }

        /// <summary>The Block Master and the receivers, with their current versions.</summary>
        public ObservableCollection<UpgradeGridUnitInfo> GridUnits
        {
            get { return _gridUnits; }
            set
            {
                _gridUnits = value;
                RaisePropertyChanged(nameof(GridUnits));
            }
        }

        /// <summary>One entry per unit upgraded, in the order they were done.</summary>
        public ObservableCollection<UpgradeStatus> UpgradeStatuses { get; } = new ObservableCollection<UpgradeStatus>();

        /// <summary>The MCU firmware file written to the units whose SelectedCFUnits is set.</summary>
        public string McuFile
        {
            get { return _mcuFile; }
            set
            {
                _mcuFile = value;
                RaisePropertyChanged(nameof(McuFile));
            }
        }

        /// <summary>The FPGA file written to the units whose SelectedFPGAUnits is set.</summary>
        public string FpgaFile
        {
            get { return _fpgaFile; }
            set
            {
                _fpgaFile = value;
                RaisePropertyChanged(nameof(FpgaFile));
            }
        }

        public bool UpgradeActive
        {
            get { return _upgradeActive; }
            set
            {
                _upgradeActive = value;
                RaisePropertyChanged(nameof(UpgradeActive));
                // Re-evaluates CanUpgrade so the upgrade button is disabled while a run is in
                // progress and enabled again after it.
                UpgradeCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>What the page is doing, or how the last upgrade ended.</summary>
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        public RelayCommand SelectMcuFileCommand { get; }

        public RelayCommand SelectFpgaFileCommand { get; }

        public RelayCommand UpgradeCommand { get; }

        /// <summary>
        /// Skipped during a run because RefreshUnitsAsync clears _receivers, which UpgradeAsync
        /// uses to look up each row it is upgrading.
        /// </summary>
        public async void Setup()
        {
            if (!UpgradeActive)
            {
                await RefreshUnitsAsync();
            }
        }

        public void TearDown()
        {
        }

        public override void Cleanup()
        {
            // Drops the MiraConnectedNotification registration made in the constructor.
            Messenger.Default.Unregister(this);
            base.Cleanup();
        }

        private bool CanUpgrade()
        {
            // && binds tighter than ||, so an upgrade needs a file together with at least one unit
            // ticked for that same target; an MCU file with only FPGA boxes ticked and no FPGA
            // file gives false.
            return !UpgradeActive && MiraConnected
                   && (McuFile != null && GridUnits.Any(u => u.SelectedCFUnits)
                       || FpgaFile != null && GridUnits.Any(u => u.SelectedFPGAUnits));
        }

        private static string ChooseFile()
        {
            var dialog = new VistaOpenFileDialog { Multiselect = false, Filter = "Firmware files (*.*)|*.*" };
            // FirstOrDefault returns null if the dialog reports no names, which callers treat like
            // a cancel.
            return dialog.ShowDialog() == true ? dialog.FileNames.FirstOrDefault() : null;
        }

        /// <summary>
        /// Reads the versions of the Block Master and of every receiver. A value that cannot be
        /// read shows as "Couldn't read".
        /// </summary>
        private async Task RefreshUnitsAsync()
        {
            // Rows are built into a new collection and published only at the end, so the page
            // keeps showing the old rows until every read has finished.
            var units = new ObservableCollection<UpgradeGridUnitInfo>();
            _receivers.Clear();
            // When not connected, the grid is emptied and no version reads are attempted.
            if (!MiraConnected)
            {
                StatusText = "Not connected to any system";
                GridUnits = units;
                return;
            }

            // A null RxModules list is treated as no receivers.
            foreach (var rxModule in _rdSettings.RxModules ?? new List<ReceiverUnit>())
            {
                var unit = new UpgradeGridUnitInfo
                {
                    UnitName = "Receiver  " + rxModule.Id,
                    UnitIPAdress = new IPAddress(rxModule.IpAddress.ReverseBytes()),
                    CurrentSystemRevision = await ReadAsync(() => _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 4), "D"),
                    CurrentCFVersion = await ReadAsync(() => _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 0), "X"),
                    CurrentFPGAVersion = await ReadAsync(() => _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 1), "X")
                };
                // Records which receiver this row stands for, so UpgradeAsync can find its
                // ReceiverHandle.
                _receivers[unit] = rxModule;
                units.Add(unit);
            }

            var master = new UpgradeGridUnitInfo
            {
                UnitName = "Block Master",
                UnitIPAdress = _addressService.GetAntennaSystemIpAddress(),
                CurrentSystemRevision = await ReadAsync(() => _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.AntennaSystem), "D"),
                CurrentCFVersion = await ReadAsync(() => _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.Firmware), "X"),
                CurrentFPGAVersion = await ReadAsync(() => _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.FPGA), "X")
            };
            // The null value marks the Block Master's row; UpgradeAsync and the run's ordering
            // both test for it.
            _receivers[master] = null;
            units.Add(master);

            foreach (var unit in units)
            {
                // Ticking a row's boxes raises PropertyChanged on it, which makes the upgrade
                // command re-check CanUpgrade.
                unit.PropertyChanged += (sender, e) => UpgradeCommand.RaiseCanExecuteChanged();
            }
            GridUnits = units;
            // The new rows and their selections can change whether an upgrade is possible.
            UpgradeCommand.RaiseCanExecuteChanged();
        }

        private async Task<string> ReadAsync(Func<Task<uint>> read, string format)
        {
            try
            {
                var value = await read();
                // With "X", 255 gives "0xFF"; any other format gives plain decimal, "255".
                return format == "X" ? $"0x{value:X}" : $"{value:D}";
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to read a version for the upgrade page");
                // One unreadable value is logged and shown in place of the version, so the refresh
                // still lists every unit.
                return "Couldn't read";
            }
        }

        private async Task UpgradeSelectedUnitsAsync()
        {
            UpgradeActive = true;
            // The list shows only the outcome of the latest run.
            UpgradeStatuses.Clear();
            var failures = 0;
            // The files are taken once here, so every unit in this run gets the same MCU and FPGA
            // file.
            var mcuFile = McuFile;
            var fpgaFile = FpgaFile;

            // Receivers first: the Block Master may restart after its own upgrade.
            foreach (var unit in GridUnits.OrderBy(u => _receivers[u] == null).ToList())
            {
                // The loop orders rows by whether their _receivers entry is null: false for
                // receivers, true for the Block Master, and false sorts first, so the master comes
                // last while receivers keep their grid order; ToList fixes the sequence before any
                // await.
                var upgradeMcu = unit.SelectedCFUnits && mcuFile != null;
                var upgradeFpga = unit.SelectedFPGAUnits && fpgaFile != null;
                // A ticked box without a file, or a file without a ticked box, leaves the unit
                // out, and it gets no UpgradeStatus.
                if (!upgradeMcu && !upgradeFpga)
                {
                    continue;
                }

                var status = new UpgradeStatus { UnitName = unit.UnitName, UnitIPAdress = unit.UnitIPAdress };
                if (upgradeMcu)
                {
                    status.MCUFile = mcuFile;
                    (status.MCUStatus, status.MCUInfo) = await UpgradeAsync(unit, mcuFile, UpgradeTarget.Mcu);
                }
                if (upgradeFpga)
                {
                    status.FPGAFile = fpgaFile;
                    (status.FPGAStatus, status.FPGAInfo) = await UpgradeAsync(unit, fpgaFile, UpgradeTarget.Fpga);
                }
                // A unit counts once however many of its targets failed: MCU 0 and FPGA 3 add one
                // failure.
                if (status.MCUStatus != 0 || status.FPGAStatus != 0)
                {
                    failures++;
                }
                UpgradeStatuses.Add(status);
            }

            StatusText = failures == 0
                ? "Upgrade finished. Restart the MIRA system to run the new firmware."
                : $"Upgrade failed on {failures} unit(s).";
            // Cleared before the refresh so the commands are enabled again; if the connection
            // dropped, the refresh replaces StatusText with the not-connected message.
            UpgradeActive = false;
            // Reloads the versions so the grid shows what the units now report.
            await RefreshUnitsAsync();
        }

        /// <summary>
        /// Writes one file to one unit. The status is the connector's result (0 on success), the
        /// error code of a ComstackException, or -1 when the call threw otherwise.
        /// </summary>
        private async Task<(int Status, string Info)> UpgradeAsync(UpgradeGridUnitInfo unit, string file, UpgradeTarget target)
        {
            // With UpgradeTarget.Mcu and the master's row this shows "Upgrading Mcu of Block
            // Master...", which stays until the next unit or the final result overwrites it.
            StatusText = $"Upgrading {target} of {unit.UnitName}...";
            try
            {
                // A row missing from _receivers throws here and is reported through the general
                // catch with status -1.
                var receiver = _receivers[unit];
                // The master upgrade call takes no handle; receivers are addressed by their
                // ReceiverHandle.
                var result = receiver == null
                    ? await _miraConnector.UpgradeMiraMasterAsync(file, target)
                    : await _miraConnector.UpgradeMiraReceiverAsync(receiver.ReceiverHandle, file, target);
                if (result != 0)
                {
                    _logger.Error($"Upgrade of {target} of {unit.UnitName} failed with error {result}");
                }
                // A result of 5 gives (5, "Failed with error 5"); 0 gives (0, "Upgraded").
                return (result, result == 0 ? "Upgraded" : $"Failed with error {result}");
            }
            catch (ComstackException e)
            {
                // The exception's error code becomes the status, so it is logged and counted like
                // a nonzero connector result.
                _logger.Error($"Upgrade of {target} of {unit.UnitName} failed with error {e.ErrorCode}");
                return (e.ErrorCode, $"Failed with error {e.ErrorCode}");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Upgrade of {target} of {unit.UnitName} failed");
                // -1 marks a failure that came with no error code, and the exception message
                // becomes the info text.
                return (-1, "Failed: " + e.Message);
            }
        }
    }
}
